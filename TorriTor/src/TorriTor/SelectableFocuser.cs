/*
 * Groups a description and tooltip with a default FocuserType and its list of subtypes. The list
 * is stored by reference, so changes the caller makes to it later show up here.
 */
using System.Collections.Generic;

namespace TorriTor
{
	public class SelectableFocuser
	{
		public string Description { get; internal set; }
		public FocuserType Default { get; private set; }
		public List<FocuserType> SubTypes { get; private set; }
		public string ToolTip { get; internal set; }

		public SelectableFocuser(string _description, FocuserType _default, List<FocuserType> _types, string _tooltip)
		{
			this.Description = _description;
			this.Default = _default;
			this.SubTypes = _types;
			this.ToolTip = _tooltip;
		}
	}
}
