/*
 * Renders the help page at the /help route as a fixed tree of headings, fieldsets and paragraphs,
 * built by hand rather than from markup. BuildRenderTree mixes literal text with three read-only
 * string properties, so the name, family and contact address each come from one place. A single
 * counter supplies the sequence number for each frame. The method has no branches or loops, so
 * each call gets the same number on every render, which Blazor's diffing relies on.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace FocusLynx.Alpaca.Pages
{
    [Route("/help")]
    public class Help : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Starts at zero and is bumped after each frame. Inserting a call shifts every later
            // number, which does no harm here because the order of calls never varies between
            // renders.
            int seq = 0;

            builder.OpenElement(seq++, "h1");
            builder.AddContent(seq++, Platform);
            builder.AddContent(seq++, " ");
            builder.AddContent(seq++, Family);
            builder.AddContent(seq++, " Alpaca Help");
            builder.CloseElement();
            // AddMarkupContent writes its string as raw HTML, while AddContent HTML-encodes its
            // text. The link, legend and line breaks are therefore passed as markup strings.
            builder.AddMarkupContent(seq++, "\r\n\r\n");
            builder.AddMarkupContent(seq++, "<fieldset><legend>Local Documentation</legend>\r\n    <a href=\"/docs/index.html\" target=\"_blank\">View Local Documentation</a></fieldset>\r\n\r\n");

            // This fieldset stays open across the three paragraphs and is closed by the final
            // CloseElement. Every OpenElement needs a matching close, or the render tree is
            // malformed.
            builder.OpenElement(seq++, "fieldset");
            builder.AddMarkupContent(seq++, "<legend>Help</legend>\r\n    ");

            builder.OpenElement(seq++, "p");
            builder.AddContent(seq++, "This is the beta for the cross platform Alpaca driver for the ");
            builder.AddContent(seq++, Platform);
            builder.AddContent(seq++, " ");
            builder.AddContent(seq++, Family);
            builder.AddContent(seq++, " Family. Currently ");
            builder.AddContent(seq++, Platform);
            builder.AddContent(seq++, " is providing builds for: Windows (7+ 32 or 64 bit), Linux  (x64, armhf (armv7 which is found in the Raspberry Pi Model 2 and above) and aarch64) as well as macOS 10.12+.");
            builder.CloseElement();
            builder.AddMarkupContent(seq++, "\r\n    ");

            builder.OpenElement(seq++, "p");
            builder.AddContent(seq++, "Log files are automatically created and stored for 30 days. On Windows the log files are found in Documents/");
            builder.AddContent(seq++, Platform);
            builder.AddContent(seq++, "/Logs/");
            builder.AddContent(seq++, Family);
            builder.AddContent(seq++, " and on Linux the are found in HOME/");
            builder.AddContent(seq++, Platform);
            builder.AddContent(seq++, "/Logs/");
            builder.AddContent(seq++, Family);
            builder.AddContent(seq++, ".");
            builder.CloseElement();
            builder.AddMarkupContent(seq++, "\r\n    ");

            builder.OpenElement(seq++, "p");
            builder.AddContent(seq++, "If you run into issues please contact ");
            builder.AddContent(seq++, Platform);
            builder.AddContent(seq++, " at ");
            builder.AddContent(seq++, Email);
            builder.AddContent(seq++, ". Please include the OS and version you are on (and hardware if you are on a Raspberry Pi or similar board), the log file(s) showing the issue and the model of your focuser.");
            builder.CloseElement();

            // Closes the fieldset opened before the paragraphs.
            builder.CloseElement();
        }

        #region Properties


        /// <summary>
        /// Fixed literals, read on each render. Changing one here updates every place the page
        /// shows it.
        /// </summary>
        string Platform { get { return ("Jalrobex"); } }
        string Family { get { return ("FocusLynx"); } }
        string Email { get { return ("support@devices.example"); } }

        #endregion
    }
}
