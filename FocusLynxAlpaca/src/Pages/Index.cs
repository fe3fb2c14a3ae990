/*
 * Renders the landing page at the site root: a heading and a welcome fieldset written as fixed
 * markup, with no bindings or event handlers.
 */
using Blazored.Toast.Services; 
using FocusLynx.Alpaca.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Jalrobex.FocusLynx;
using System;
using System.Reflection;

namespace FocusLynx.Alpaca.Pages
{
    [Route("/")]
    public class Index : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h1>FocusLynx Alpaca</h1>\r\n\r\n");
            builder.AddMarkupContent(1, "<fieldset>\r\n    <legend>Welcome</legend>\r\n    Welcome to the FocusLynx Alpaca driver. This allows you to control multiple FocusLynx, ThirdLynx and TCF-S LSI devices from Windows, Linux or Mac. You can fully configure your focuser(s) from the settings and control them directly. You can also connect and run the focuser(s) from any ASCOM (6.5 or above) or Alpaca Client.\r\n</fieldset>");
        }

        private string ServerVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
    }
}
