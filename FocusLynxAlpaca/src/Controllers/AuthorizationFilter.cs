/*
 * Gates each controller action that carries this filter. It returns early when authentication is
 * off or the action allows anonymous access. Otherwise it accepts only a Basic Authorization
 * header whose decoded text equals the configured username and password, and answers anything else
 * with 401 and a Basic challenge.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Linq;
using System.Text;

namespace FocusLynx.Alpaca.Controllers
{
    /// <summary>
    /// With RequireAuth on, asks for HTTP Basic credentials matching the settings' Username and
    /// Password. Actions marked [AllowAnonymous] always pass.
    /// </summary>
    public class AuthorizationFilter : IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (!ServerSettings.Default.RequireAuth || context.ActionDescriptor.EndpointMetadata.OfType<IAllowAnonymous>().Any())
            {
                return;
            }

            string header = context.HttpContext.Request.Headers.Authorization.ToString();
            // The scheme check is case-sensitive, so a header starting "basic " is refused. The
            // six characters of "Basic " are cut off before decoding.
            if (header.StartsWith("Basic "))
            {
                try
                {
                    string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
                    if (credentials == ServerSettings.Default.Username + ":" + ServerSettings.Default.Password)
                    {
                        return;
                    }
                }
                catch (FormatException)
                {
                }
            }

            context.HttpContext.Response.Headers.WWWAuthenticate = "Basic realm=\"FocusLynx\"";
            context.Result = new UnauthorizedResult();
        }
    }
}
