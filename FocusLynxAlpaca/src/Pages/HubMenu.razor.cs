/*
 * Navigation menu entry for one hub: a list item holding a NavLink to that hub's page, with a cog
 * icon and the Text parameter as its label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace FocusLynx.Alpaca.Pages
{
    public class HubMenu : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "li");
            builder.AddAttribute(1, "class", "nav-item px-3");
            builder.AddMarkupContent(2, "\r\n    ");
            builder.OpenComponent<NavLink>(3);
            builder.AddAttribute(4, "class", "nav-link");
            builder.AddAttribute(5, "href", Link);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(7, "\r\n        <span class=\"oi oi-cog\" aria-hidden=\"true\"></span> ");
                content.AddContent(8, Text);
                content.AddMarkupContent(9, "\r\n    ");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(10, "\r\n");
            builder.CloseElement();
        }

        [Parameter]
        public int HubID { get; set; }

        /// <summary>
        /// One-based hub number, e.g. HubID 0 gives 1.
        /// </summary>
        public int HubIDHuman => HubID + 1;

        [Parameter]
        public string Text { get; set; }
        /// <summary>
        /// A relative link with no leading slash, e.g. HubID 2 gives focuslynxhub/2, which matches
        /// the numbered route of FocusLynxHub.
        /// </summary>
        public string Link => "focuslynxhub/" + HubID.ToString();
    }
}
