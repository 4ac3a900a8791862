/*
 * Sets the UI culture on request: if a culture name is given, it is stored in the localization
 * cookie for later requests and applied to the current request, then the browser is redirected to
 * a local URL.
 */
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers
{
    [Route("[controller]/[action]")]
    public class CultureController : Controller
    {
        private readonly IOptions<RequestLocalizationOptions> _locOptions;

        public CultureController
        (
            IOptions<RequestLocalizationOptions> LocOptions
        )
        {
            _locOptions = LocOptions;
        }

        // GET: /<controller>
        public IActionResult SetCulture(string? culture, string redirectUri)
        {
            if (culture != null)
            {
				HttpContext.Response.Cookies.Append
                (
                    CookieRequestCultureProvider.DefaultCookieName,
					CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(culture))
				);

				// The cookie only affects later requests, so setting the culture feature lets this
				// request use the new culture too.
				HttpContext.Features.Set<IRequestCultureFeature>(new RequestCultureFeature(new RequestCulture(culture), null));
            }

            return LocalRedirect(redirectUri);
        }
    }
}
