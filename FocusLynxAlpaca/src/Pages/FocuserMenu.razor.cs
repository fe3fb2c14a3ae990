/*
 * Renders one navigation menu entry for a focuser: a list item wrapping a Blazor NavLink to that
 * focuser's page. The label falls back to a generated name when no text is supplied.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace FocusLynx.Alpaca.Pages
{
    public class FocuserMenu : ComponentBase
    {
        [Parameter]
        public int FocuserID { get; set; }
        [Parameter]
        public int FocuserHubNumber { get; set; }
        [Parameter]
        public string? Text { get; set; }
        /// <summary>
        /// Null or empty Text falls back to a generated name; for example, hub number 2 gives "New
        /// Focuser 2", while 1 or less gives plain "New Focuser".
        /// </summary>
        public string DisplayText => Text != null && Text != string.Empty ? Text : FocuserHubNumber > 1 ? $"New Focuser {FocuserHubNumber}" : "New Focuser";
        public string Link => $"focuser/{FocuserID}";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so Blazor's diffing can match frames between
            // renders.
            builder.OpenElement(0, "li");
            builder.AddAttribute(1, "class", "nav-item px-3");
            builder.OpenComponent<NavLink>(2);
            builder.AddAttribute(3, "class", "nav-link");
            builder.AddAttribute(4, "href", Link);
            // The fragment supplies the icon and label that NavLink renders inside its anchor.
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(6, "<span class=\"oi oi-elevator\" aria-hidden=\"true\"></span>");
                content.AddContent(7, DisplayText);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
