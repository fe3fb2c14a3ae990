/*
 * Describes one focuser model: a designator, short and long descriptions, a step size, a support
 * level and a power mode. SupportLevelString turns the support level into display text.
 */
namespace TorriTor
{
	public class FocuserType
	{
		public FocuserType()
		{

		}
		public FocuserType(string _designator, string _description, double _stepSize, string _longDescription, MadeBy _level = MadeBy.None, Mode _mode = Mode.None)
		{
			this.Designator = _designator;
			this.Description = _description;
			this.StepSize = _stepSize;
			this.LongDescription = _longDescription;
			this.Support = _level;
			this.PowerMode = _mode;
		}
		public string Designator { get; set; }
		public string Description { get; set; }
		public double StepSize { get; set; }
		public string LongDescription { get; set; }
		public MadeBy Support { get; set; }
		/// <summary>
		/// Only the constructors can set this, so it stays Mode.None when the parameterless
		/// constructor is used.
		/// </summary>
		public Mode PowerMode { get; private set; }

		public string SupportLevelString
		{
			get
			{
				// Each listed MadeBy value maps to a fixed label, and None or any unlisted value
				// gives "None".
				switch (this.Support)
				{
					case MadeBy.Jalrobex:
						return "Jalrobex, Inc.";
					case MadeBy.Starlight:
						return "Starlight Instruments";
					case MadeBy.HubOnly:
						return "Jalrobex, Hub Only";
					case MadeBy.None:
					default:
						return "None";
				}
			}
		}
	}
}
