/*
 * Attaches a fixed bearer access token to outgoing HTTP requests, except requests whose query
 * string already carries shared access signature parameters; those are forwarded unchanged so the
 * signature alone authorizes them.
 */
using Duende.IdentityModel.Client;
using Microsoft.Extensions.Primitives;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Eldatix.Mitedor.BrameNia.Licensing.Online
{
    public class DelegatingHandlerToken : DelegatingHandler
    {
        public DelegatingHandlerToken(TokenResponse token)
        {
            // The handler owns its own HttpClientHandler, so it can be handed straight to an
            // HttpClient; the token is copied once here and never refreshed.
            this.InnerHandler = new HttpClientHandler();
            this.AccessToken = token.AccessToken;
        }

        public string AccessToken
        {
            get;
            private set;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Don't add access token if we got url with sasToken
            if (IsSasTokenUrl(request))
            {
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }

            request.SetBearerToken(AccessToken);
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        private static bool IsSasTokenUrl(HttpRequestMessage request)
        {
            var queryParams = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(request.RequestUri.Query);

            // These are the minimum parameters needed to identify a SAS token URL
            return queryParams.ContainsKey("sv") &&
                   queryParams.ContainsKey("sr") &&
                   queryParams.ContainsKey("sig") &&
                   queryParams.ContainsKey("se") &&
                   queryParams.ContainsKey("sp");
        }
    }
}
