/*
 * Supplies one fixed culture, taken from the settable Culture property, for every request. The
 * request itself is not inspected.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Primitives;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers
{
    public class UserCustomRequestCultureProvider : RequestCultureProvider
    {
        public string Culture { get; set; }

        public override Task<ProviderCultureResult?> DetermineProviderCultureResult(HttpContext httpContext)
        {
            if (httpContext == null)
            {
                throw new ArgumentNullException(nameof(httpContext));
            }

            // Returning null tells the localization middleware this provider has no culture, so
            // the next provider is tried.
            if (string.IsNullOrEmpty(Culture))
            {
				return Task.FromResult<ProviderCultureResult?>(null);
            }
            else
            {
				return Task.FromResult<ProviderCultureResult?>(new ProviderCultureResult(Culture));
			}
        }
    }
}
