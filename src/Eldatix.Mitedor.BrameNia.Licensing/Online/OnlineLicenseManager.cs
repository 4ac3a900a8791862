/*
 * Fetches a signed license for a serial number from an online license server, checks its ECDSA
 * signature, and keeps the last verified response for each serial number in a local folder to fall
 * back on. A request runs in a fixed order. GetOnlineLicenseAsync gets a client-credentials access
 * token through GetLicenseServerTokenAsync, which reads the login server's discovery document
 * first. It then calls the token-based GetLicenseAsync overload, deserializes the reply, verifies
 * it with VerifySignature and writes the raw JSON to the folder. GetLicenseAsync(serialNumber)
 * wraps that path and reads and re-verifies the cached file when the online path does not succeed.
 * Addresses and keys are mutable properties read at each call.
 */
using Duende.IdentityModel.Client;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Licensing.Sep;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Eldatix.Mitedor.BrameNia.Licensing.Online
{
    /// <summary>
    /// Credentials and the folder are fixed at construction, while the serial number is passed per
    /// call, so one instance can serve any number of serial numbers against the same account.
    /// </summary>
    public class OnlineLicenseManager
    {
        /// <summary>
        /// Folder holding one cached license response per serial number, each stored under the
        /// serial number as its file name; it is also where the constructors write their probe
        /// file.
        /// </summary>
        private readonly string _licenseFolder;
        /// <summary>
        /// These four identity values stay null when the folder-only constructor is used, which
        /// makes GetOnlineLicenseAsync stop before any network call.
        /// </summary>
        private readonly string _customerNumber;
        private readonly string _salesAreaId;
        private readonly string _appMaterialId;
        private readonly string _clientId;
        /// <summary>
        /// Sent to the token endpoint but never logged: the constructor leaves it out, and request
        /// bodies have it masked before tracing.
        /// </summary>
        private readonly string _clientSecret;

        /// <summary>
        /// Both addresses are read at request time, not at construction, so changing them (or
        /// calling SetTestDefaults) affects only later requests.
        /// </summary>
        public string LoginServerAddress { get; set; } = OnlineLicenseManagerDefaults.ProductionLoginServerAddress;
        public string LicenseServerAddress { get; set; } = OnlineLicenseManagerDefaults.ProductionLicenseServerAddress;
        /// <summary>
        /// PEM text of the EC public key tried first when a signature is checked.
        /// </summary>
        public string VerificationPublicKey { get; set; } = OnlineLicenseManagerDefaults.ProductionPublicKey;
        /// <summary>
        /// Second PEM key, consulted only when the primary key rejects a signature; while it is
        /// null, only the primary key can validate a license.
        /// </summary>
        public string SctVerificationPublicKey { get; set; }

        /// <summary>
        /// Sets only the folder, so every credential field is null; with this instance
        /// GetOnlineLicenseAsync returns InvalidClientCredentials at once, and
        /// GetLicenseAsync(serialNumber) can only serve cached files.
        /// </summary>
        public OnlineLicenseManager(string licenseFolder)
        {
            // The probe write runs before the field is assigned; if the folder cannot be written,
            // the exception leaves the constructor and no instance is created.
            HasWriteAccess(licenseFolder);
            _licenseFolder = licenseFolder;
        }

        /// <summary>
        /// The parameters are stored as given without validation; blank values are only caught
        /// later, by the check at the start of GetOnlineLicenseAsync.
        /// </summary>
        public OnlineLicenseManager(string customerNumber, string salesAreaId, string AppMaterialId, string ClientId, string ClientSecret, string licenseFolder)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Creating {0} with parameters (omitting {1}):", nameof(OnlineLicenseManager), nameof(ClientSecret));
                Log.Write(LogLevel.Information, "\t- {0}: {1}", nameof(customerNumber), customerNumber);
                Log.Write(LogLevel.Information, "\t- {0}: {1}", nameof(salesAreaId), salesAreaId);
                Log.Write(LogLevel.Information, "\t- {0}: {1}", nameof(AppMaterialId), AppMaterialId);
                Log.Write(LogLevel.Information, "\t- {0}: {1}", nameof(ClientId), ClientId);
                // Property initializers have already run but an object initializer has not, so
                // these lines always show the production defaults, even if the caller overrides
                // them right after construction.
                Log.Write(LogLevel.Information, "{0}: {1}", nameof(LoginServerAddress), LoginServerAddress);
                Log.Write(LogLevel.Information, "{0}: {1}", nameof(LicenseServerAddress), LicenseServerAddress);
                Log.Write(LogLevel.Information, "{0}:{1}{2}", nameof(VerificationPublicKey), Environment.NewLine, VerificationPublicKey);
            }

            _customerNumber = customerNumber;
            _salesAreaId = salesAreaId;
            _appMaterialId = AppMaterialId;
            _clientId = ClientId;
            _clientSecret = ClientSecret;

            // Same probe as in the other constructor: a folder that cannot be written makes
            // construction throw after the credential fields were already set.
            HasWriteAccess(licenseFolder);
            _licenseFolder = licenseFolder;
        }

        /// <summary>
        /// Switches both addresses and the primary key to test values together, so a test token is
        /// never checked against the production key; SctVerificationPublicKey is left as it is.
        /// </summary>
        public void SetTestDefaults()
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "----------------------------------- Start {0}", nameof(SetTestDefaults));
            }

            LoginServerAddress = OnlineLicenseManagerDefaults.TestLoginServerAddress;
            LicenseServerAddress = OnlineLicenseManagerDefaults.TestLicenseServerAddress;
            VerificationPublicKey = OnlineLicenseManagerDefaults.TestPublicKey;

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "--!--!--!--!--!--!--!--!--!--!--!-- End {0}", nameof(SetTestDefaults));
            }
        }

        /// <summary>
        /// Writes a probe file into the folder and deletes it again. A failed write throws to the
        /// caller, so reaching the end means the write succeeded and the result is always true.
        /// </summary>
        private bool HasWriteAccess(string folder)
        {
            var path = Path.Combine(folder, "testfile.txt");
            // An existing file of the same name is overwritten.
            File.WriteAllText(path, "Write Access Test");

            try
            {
                // Errors while deleting are swallowed, so a probe file left behind does not stop
                // construction.
                File.Delete(path);
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Verifies a server response: the License part is re-serialized with default
        /// System.Text.Json options to UTF-8, and those bytes are the message checked against the
        /// Base64-decoded signature. The check passes only if the license serializes to exactly the
        /// bytes that were signed.
        /// </summary>
        public bool VerifySignature(SepLicenseResponseModel licenseResponseModel)
        {
            var encodedMessage = JsonSerializer.SerializeToUtf8Bytes(licenseResponseModel.License);
            // Convert.FromBase64String throws FormatException on malformed text; this method does
            // not catch it.
            var encodedSignature = Convert.FromBase64String(licenseResponseModel.Signature);

            // The primary key is tried first; the second key is tried only after a rejection, and
            // only when it has been set.
            if (VerifySignature(encodedMessage, encodedSignature, VerificationPublicKey))
            {
                return true;
            }

            return SctVerificationPublicKey != null && VerifySignature(encodedMessage, encodedSignature, SctVerificationPublicKey);
        }

        /// <summary>
        /// Parses the PEM key and runs a SHA-256 ECDSA check over the message bytes; false means
        /// the signature does not match this key.
        /// </summary>
        private bool VerifySignature(byte[] msgBytes, byte[] sigBytes, string pemKey)
        {
            using Stream reader = new MemoryStream(Encoding.UTF8.GetBytes(pemKey));
            using var streamReader = new StreamReader(reader);
            // PemReader yields whatever object the PEM holds; anything other than an EC public key
            // makes this cast throw InvalidCastException instead of returning false.
            var publicKey = (Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters) new PemReader(streamReader).ReadObject();

            var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            // false selects verification mode, which needs only the public key.
            signer.Init(false, publicKey);
            signer.BlockUpdate(msgBytes, 0, msgBytes.Length);

            return signer.VerifySignature(sigBytes);
        }

        /// <summary>
        /// Gets an access token through the OAuth client-credentials grant. It reads the discovery
        /// document at LoginServerAddress to find the token endpoint, then requests a token with
        /// scope license:read. Failures are not thrown but returned inside the TokenResponse, so
        /// callers must check AccessToken or IsError.
        /// </summary>
        public async Task<TokenResponse> GetLicenseServerTokenAsync()
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "----------------------------------- Start {0}", nameof(GetLicenseServerTokenAsync));
            }

            var httpClient = new HttpClient();
            // Discovery has to come first, because the token endpoint used below is taken from the
            // document it returns.
            var discovery = await httpClient.GetDiscoveryDocumentAsync(LoginServerAddress).ConfigureAwait(false);

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "{0} using {1}: {2}", nameof(HttpClientDiscoveryExtensions.GetDiscoveryDocumentAsync), nameof(LoginServerAddress), LoginServerAddress);
            }

            // Trace output dumps the whole discovery result, including the raw HTTP request and
            // response, for diagnosing connection problems.
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "{0}:", nameof(httpClient));
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(httpClient.BaseAddress), httpClient.BaseAddress);
                Log.Write(LogLevel.Trace, "\t- {0}:", nameof(httpClient.DefaultRequestHeaders));

                foreach (var requestHeader in httpClient.DefaultRequestHeaders)
                {
                    Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", requestHeader.Key, string.Concat(requestHeader.Value.Select(v => v + ", ")));
                }

                Log.Write(LogLevel.Trace, "{0}:", nameof(discovery));
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.AuthorizeEndpoint), discovery.AuthorizeEndpoint);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.CheckSessionIframe), discovery.CheckSessionIframe);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.ClaimsSupported), string.Concat(discovery.ClaimsSupported.Select(v => v + ", ")));
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.CodeChallengeMethodsSupported), string.Concat(discovery.CodeChallengeMethodsSupported.Select(v => v + ", ")));
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.DeviceAuthorizationEndpoint), discovery.DeviceAuthorizationEndpoint);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.EndSessionEndpoint), discovery.EndSessionEndpoint);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.Error), discovery.Error);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.ErrorType), discovery.ErrorType);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.Exception), discovery.Exception);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.FrontChannelLogoutSessionSupported), discovery.FrontChannelLogoutSessionSupported);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.FrontChannelLogoutSupported), discovery.FrontChannelLogoutSupported);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.GrantTypesSupported), string.Concat(discovery.GrantTypesSupported.Select(v => v + ", ")));
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.HttpErrorReason), discovery.HttpErrorReason);
                Log.Write(LogLevel.Trace, "\t- {0}:", nameof(discovery.HttpResponse));
                Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", nameof(discovery.HttpResponse.StatusCode), discovery.HttpResponse.StatusCode);
                Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", nameof(discovery.HttpResponse.Version), discovery.HttpResponse.Version);
                Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", nameof(discovery.HttpResponse.ReasonPhrase), discovery.HttpResponse.ReasonPhrase);
                Log.Write(LogLevel.Trace, "\t\t- {0}:", nameof(discovery.HttpResponse.Headers));

                foreach (var responseHeader in discovery.HttpResponse.Headers)
                {
                    Log.Write(LogLevel.Trace, "\t\t\t- {0}: {1}", responseHeader.Key, string.Concat(responseHeader.Value.Select(v => v + ", ")));
                }

                // Reads the discovery response body as text only for logging, and only at Trace
                // level.
                Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", nameof(discovery.HttpResponse.Content), await discovery.HttpResponse.Content.ReadAsStringAsync());
                Log.Write(LogLevel.Trace, "\t\t- {0}:", nameof(discovery.HttpResponse.RequestMessage));
                Log.Write(LogLevel.Trace, "\t\t\t- {0}: {1}", nameof(discovery.HttpResponse.RequestMessage.RequestUri), discovery.HttpResponse.RequestMessage.RequestUri);
                Log.Write(LogLevel.Trace, "\t\t\t- {0}: {1}", nameof(discovery.HttpResponse.RequestMessage.Method), discovery.HttpResponse.RequestMessage.Method);
                Log.Write(LogLevel.Trace, "\t\t\t- {0}: {1}", nameof(discovery.HttpResponse.RequestMessage.Version), discovery.HttpResponse.RequestMessage.Version);
                Log.Write(LogLevel.Trace, "\t\t\t- {0}: {1}", nameof(discovery.HttpResponse.RequestMessage.Content), discovery.HttpResponse.RequestMessage.Content == null ? "" : await discovery.HttpResponse.RequestMessage.Content.ReadAsStringAsync());
                Log.Write(LogLevel.Trace, "\t\t\t- {0}:", nameof(discovery.HttpResponse.RequestMessage.Headers));

                foreach (var requestHeader in discovery.HttpResponse.RequestMessage.Headers)
                {
                    Log.Write(LogLevel.Trace, "\t\t\t\t- {0}: {1}", requestHeader.Key, string.Concat(requestHeader.Value.Select(v => v + ", ")));
                }

                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.HttpStatusCode), discovery.HttpStatusCode);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.IntrospectionEndpoint), discovery.IntrospectionEndpoint);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.IsError), discovery.IsError);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.Issuer), discovery.Issuer);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.Json), discovery.Json);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.Raw), discovery.Raw);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.JwksUri), discovery.JwksUri);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.KeySet), discovery.KeySet);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.MtlsEndpointAliases), discovery.MtlsEndpointAliases);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.Policy), discovery.Policy);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.RegistrationEndpoint), discovery.RegistrationEndpoint);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.ResponseModesSupported), string.Concat(discovery.ResponseModesSupported.Select(v => v + ", ")));
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.ResponseTypesSupported), string.Concat(discovery.ResponseTypesSupported.Select(v => v + ", ")));
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.RevocationEndpoint), discovery.RevocationEndpoint);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.ScopesSupported), string.Concat(discovery.ScopesSupported.Select(v => v + ", ")));
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.SubjectTypesSupported), string.Concat(discovery.SubjectTypesSupported.Select(v => v + ", ")));
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.TokenEndpoint), discovery.TokenEndpoint);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.TokenEndpointAuthenticationMethodsSupported), string.Concat(discovery.TokenEndpointAuthenticationMethodsSupported.Select(v => v + ", ")));
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(discovery.UserInfoEndpoint), discovery.UserInfoEndpoint);
            }

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                // On a discovery failure, IsError is true and TokenEndpoint is normally empty, and
                // the token request below then fails on that address.
                Log.Write(LogLevel.Information, "{0} returns with: IsError: {1}, TokenEndpoint: {2}", nameof(HttpClientDiscoveryExtensions.GetDiscoveryDocumentAsync), discovery.IsError, discovery.TokenEndpoint);
            }

            // The client id and secret are sent to the endpoint found by discovery; the requested
            // scope is fixed to license:read.
            var response = await httpClient.RequestClientCredentialsTokenAsync(new ClientCredentialsTokenRequest
            {
                Address = discovery.TokenEndpoint,
                ClientId = _clientId,
                ClientSecret = _clientSecret,
                Scope = "license:read"
            }).ConfigureAwait(false);

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "{0} with: ClientId: {1}, TokenEndpoint: {2}", nameof(HttpClientTokenRequestExtensions.RequestClientCredentialsTokenAsync), _clientId, discovery.TokenEndpoint);
            }

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "{0}:", "token");
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(response.Error), response.Error);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(response.ErrorType), response.ErrorType);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(response.Exception), response.Exception);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(response.HttpErrorReason), response.HttpErrorReason);
                Log.Write(LogLevel.Trace, "\t- {0}:", nameof(response.HttpResponse));
                Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", nameof(response.HttpResponse.StatusCode), response.HttpResponse.StatusCode);
                Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", nameof(response.HttpResponse.Version), response.HttpResponse.Version);
                Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", nameof(response.HttpResponse.ReasonPhrase), response.HttpResponse.ReasonPhrase);
                Log.Write(LogLevel.Trace, "\t\t- {0}:", nameof(response.HttpResponse.Headers));

                foreach (var responseHeader in response.HttpResponse.Headers)
                {
                    Log.Write(LogLevel.Trace, "\t\t\t- {0}: {1}", responseHeader.Key, string.Concat(responseHeader.Value.Select(v => v + ", ")));
                }

                Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", nameof(response.HttpResponse.Content), await response.HttpResponse.Content.ReadAsStringAsync());
                Log.Write(LogLevel.Trace, "\t\t- {0}:", nameof(response.HttpResponse.RequestMessage));
                Log.Write(LogLevel.Trace, "\t\t\t- {0}: {1}", nameof(response.HttpResponse.RequestMessage.RequestUri), response.HttpResponse.RequestMessage.RequestUri);
                Log.Write(LogLevel.Trace, "\t\t\t- {0}: {1}", nameof(response.HttpResponse.RequestMessage.Method), response.HttpResponse.RequestMessage.Method);
                Log.Write(LogLevel.Trace, "\t\t\t- {0}: {1}", nameof(response.HttpResponse.RequestMessage.Version), response.HttpResponse.RequestMessage.Version);
                // The form body carries the secret in clear, so it is masked first. The pattern
                // swallows characters up to the next ampersand, so
                // client_id=a&client_secret=xyz&scope=s is logged as
                // client_id=a&client_secret=*****&scope=s.
                Log.Write(LogLevel.Trace, "\t\t\t- {0}: {1}", nameof(response.HttpResponse.RequestMessage.Content), Regex.Replace(await response.HttpResponse.RequestMessage.Content.ReadAsStringAsync(), "client_secret=([^&]*)", "client_secret=*****"));
                Log.Write(LogLevel.Trace, "\t\t\t- {0}:", nameof(response.HttpResponse.RequestMessage.Headers));

                foreach (var requestHeader in response.HttpResponse.RequestMessage.Headers)
                {
                    Log.Write(LogLevel.Trace, "\t\t\t\t- {0}: {1}", requestHeader.Key, string.Concat(requestHeader.Value.Select(v => v + ", ")));
                }

                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(response.HttpStatusCode), response.HttpStatusCode);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(response.IsError), response.IsError);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(response.Json), response.Json);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(response.Raw), response.Raw);
            }

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "--!--!--!--!--!--!--!--!--!--!--!-- End {0}", nameof(GetLicenseServerTokenAsync));
            }

            // The response is returned whether or not it holds a token; GetOnlineLicenseAsync
            // decides what a missing token means.
            return response;
        }

        /// <summary>
        /// Sends the license GET for one serial number through a new HttpClient built around the
        /// token. The response is returned unread and unchecked, so the caller must test the status
        /// code and read the body.
        /// </summary>
        public async Task<HttpResponseMessage> GetLicenseAsync(TokenResponse token, string serialNumber)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "----------------------------------- Start {0}({1}, {2})", nameof(GetLicenseAsync), nameof(token), nameof(serialNumber));
            }

            // The token reaches the request only through DelegatingHandlerToken; the client adds
            // no authorization header itself. The ten-minute timeout applies to the whole request.
            var client = new HttpClient(new DelegatingHandlerToken(token))
            {
                BaseAddress = new Uri(LicenseServerAddress),
                Timeout = TimeSpan.FromMinutes(10)
            };

            // Asks the server for JSON, which is what GetOnlineLicenseAsync deserializes.
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Created a new {0} with the retrieved token:", nameof(HttpClient));
                Log.Write(LogLevel.Debug, "\t-{0}: {1}", nameof(client.BaseAddress), client.BaseAddress);
                Log.Write(LogLevel.Debug, "\t-{0}: {1}", nameof(client.Timeout), client.Timeout);

                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "\t- {0}:", nameof(client.DefaultRequestHeaders));

                    foreach (var defaultRequestHeader in client.DefaultRequestHeaders)
                    {
                        Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", defaultRequestHeader.Key, string.Concat(defaultRequestHeader.Value.Select(v => v + ", ")));
                    }
                }
            }

            // Each segment is URL-encoded on its own so that reserved characters cannot change the
            // path. For example, sales area 0001, customer 12345 and serial SN 7/2 give
            // activatedfeatures/salesorgs/0001/customers/12345/activations/SN+7%2F2. The path is
            // relative and is resolved against BaseAddress by URI rules, so a base without a
            // trailing slash loses its last segment.
            var query = $"activatedfeatures/salesorgs/{WebUtility.UrlEncode(_salesAreaId)}/customers/{WebUtility.UrlEncode(_customerNumber)}/activations/{WebUtility.UrlEncode(serialNumber)}";

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Url: {0}", query);
            }

            // With the default completion option, GetAsync buffers the body, so the trace below
            // can read it and the caller can still read it afterwards. Transport errors and
            // timeouts are thrown, not turned into a status code.
            var response = await client.GetAsync(query, CancellationToken.None).ConfigureAwait(false);

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "{0}:", nameof(response));
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(response.StatusCode), response.StatusCode);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(response.Version), response.Version);
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(response.ReasonPhrase), response.ReasonPhrase);
                Log.Write(LogLevel.Trace, "\t- {0}:", nameof(response.Headers));

                foreach (var responseHeader in response.Headers)
                {
                    Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", responseHeader.Key, string.Concat(responseHeader.Value.Select(v => v + ", ")));
                }

                // Logs the full license body at Trace level, which includes the signed license.
                Log.Write(LogLevel.Trace, "\t- {0}: {1}", nameof(response.Content), await response.Content.ReadAsStringAsync());
                Log.Write(LogLevel.Trace, "\t- {0}:", nameof(response.RequestMessage));
                Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", nameof(response.RequestMessage.RequestUri), response.RequestMessage.RequestUri);
                Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", nameof(response.RequestMessage.Method), response.RequestMessage.Method);
                Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", nameof(response.RequestMessage.Version), response.RequestMessage.Version);
                Log.Write(LogLevel.Trace, "\t\t- {0}: {1}", nameof(response.RequestMessage.Content), response.RequestMessage.Content == null ? "" : await response.RequestMessage.Content.ReadAsStringAsync());
                Log.Write(LogLevel.Trace, "\t\t- {0}:", nameof(response.RequestMessage.Headers));

                foreach (var requestHeader in response.RequestMessage.Headers)
                {
                    Log.Write(LogLevel.Trace, "\t\t\t- {0}: {1}", requestHeader.Key, string.Concat(requestHeader.Value.Select(v => v + ", ")));
                }
            }

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "{0}.{1} returns with StatusCode: {2}", nameof(HttpClient), nameof(client.GetAsync), response.StatusCode);
            }

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "--!--!--!--!--!--!--!--!--!--!--!-- End {0}({1}, {2})", nameof(GetLicenseAsync), nameof(token), nameof(serialNumber));
            }

            // Disposing the response is left to the caller, who still has to read its content.
            return response;
        }

        /// <summary>
        /// Tries the server first and returns that result only on Success. For any other status,
        /// the online result, including its reason, is dropped and the cached file for this serial
        /// number decides the outcome. A cached license returns without the raw content that the
        /// online path also supplies.
        /// </summary>
        public async Task<OnlineLicenseResponse> GetLicenseAsync(string serialNumber)
        {
            // Exceptions thrown on the online path, such as a timeout of the license request, are
            // not caught here, so they propagate and the cache is never consulted.
            var onlineResponse = await GetOnlineLicenseAsync(serialNumber);

            if (onlineResponse.Status == OnlineLicenseResponseStatus.Success)
            {
                return onlineResponse;
            }

            // The serial number is used directly as the file name, the same way
            // GetOnlineLicenseAsync names the file when it stores a verified response.
            var path = Path.Combine(_licenseFolder, serialNumber);

            SepLicenseResponseModel responseModel;

            try
            {
                responseModel = JsonSerializer.Deserialize<SepLicenseResponseModel>(File.ReadAllText(path));
            }
            catch (Exception)
            {
                // A missing, unreadable or non-JSON cache file is reported as ServerError, the
                // same status used for failures on the server side.
                return new OnlineLicenseResponse(OnlineLicenseResponseStatus.ServerError);
            }

            // The cached copy is verified again with the current keys, so editing the file, or
            // switching keys with SetTestDefaults, makes the cache unusable.
            if (VerifySignature(responseModel))
            {
                return new OnlineLicenseResponse(OnlineLicenseResponseStatus.Success, responseModel.License);
            }

            return new OnlineLicenseResponse(OnlineLicenseResponseStatus.ServerError);
        }

        /// <summary>
        /// Runs the online path only: credential check, token, license request, deserialization and
        /// signature check. The raw JSON is cached only when its signature is valid. Every failure
        /// maps to an OnlineLicenseResponse status, except exceptions from the network, the JSON
        /// signature check or the file write.
        /// </summary>
        public async Task<OnlineLicenseResponse> GetOnlineLicenseAsync(string serialNumber)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                // The start and end markers log the name GetLicenseAsync, not this method's own
                // name.
                Log.Write(LogLevel.Information, "----------------------------------- Start {0}({1})", nameof(GetLicenseAsync), nameof(serialNumber));
            }

            // Blank or whitespace values in customer number, sales area, client id or secret stop
            // the call before any network traffic; the app material id is not part of this check.
            if (new List<string>() { _customerNumber, _salesAreaId, _clientId, _clientSecret }
                          .Any(s => string.IsNullOrWhiteSpace(s)))
            {
                return new OnlineLicenseResponse(OnlineLicenseResponseStatus.InvalidClientCredentials);
            }

            // The token request always goes through discovery first, so every call makes two
            // login-server round trips before the license request.
            var token = await GetLicenseServerTokenAsync();

            // A missing access token is the only failure test here; the cases below sort it by the
            // error the token response carries.
            if (token.AccessToken == null)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "AccessToken is null");
                    Log.Write(LogLevel.Information, "{0}: {1}", nameof(token.IsError), token.IsError);
                    Log.Write(LogLevel.Information, "{0}: {1}", nameof(token.Error), token.Error);
                    Log.Write(LogLevel.Information, "{0}: {1}", nameof(token.ErrorDescription), token.ErrorDescription);
                    Log.Write(LogLevel.Information, "{0}: {1}", nameof(token.ErrorType), token.ErrorType);
                    Log.Write(LogLevel.Information, "{0}: {1}", nameof(token.Exception), token.Exception);
                    Log.Write(LogLevel.Information, "{0}: {1} ({2})", nameof(token.HttpStatusCode), token.HttpStatusCode, (int)token.HttpStatusCode);
                    Log.Write(LogLevel.Information, "{0}: {1}", nameof(token.HttpErrorReason), token.HttpErrorReason);
                    Log.Write(LogLevel.Information, "{0}:", nameof(token.HttpResponse));
                    Log.Write(LogLevel.Information, "\t- {0}: {1}", nameof(token.HttpResponse.StatusCode), token.HttpResponse.StatusCode);
                    Log.Write(LogLevel.Information, "\t- {0}: {1}", nameof(token.HttpResponse.Version), token.HttpResponse.Version);
                    Log.Write(LogLevel.Information, "\t- {0}: {1}", nameof(token.HttpResponse.ReasonPhrase), token.HttpResponse.ReasonPhrase);
                    Log.Write(LogLevel.Information, "\t- {0}:", nameof(token.HttpResponse.Headers));

                    foreach (var responseHeader in token.HttpResponse.Headers)
                    {
                        Log.Write(LogLevel.Information, "\t\t\t- {0}: {1}", responseHeader.Key, string.Concat(responseHeader.Value.Select(v => v + ", ")));
                    }

                    Log.Write(LogLevel.Information, "\t- {0}: {1}", nameof(token.HttpResponse.Content), await token.HttpResponse.Content.ReadAsStringAsync());
                    Log.Write(LogLevel.Information, "\t- {0}:", nameof(token.HttpResponse.RequestMessage));
                    Log.Write(LogLevel.Information, "\t\t- {0}: {1}", nameof(token.HttpResponse.RequestMessage.RequestUri), token.HttpResponse.RequestMessage.RequestUri);
                    Log.Write(LogLevel.Information, "\t\t- {0}: {1}", nameof(token.HttpResponse.RequestMessage.Method), token.HttpResponse.RequestMessage.Method);
                    Log.Write(LogLevel.Information, "\t\t- {0}: {1}", nameof(token.HttpResponse.RequestMessage.Version), token.HttpResponse.RequestMessage.Version);
                    Log.Write(LogLevel.Information, "\t\t- {0}: {1}", nameof(token.HttpResponse.RequestMessage.Content), Regex.Replace(await token.HttpResponse.RequestMessage.Content.ReadAsStringAsync(), "client_secret=([^&]*)", "client_secret=*****"));
                    Log.Write(LogLevel.Information, "\t\t- {0}:", nameof(token.HttpResponse.RequestMessage.Headers));

                    foreach (var requestHeader in token.HttpResponse.RequestMessage.Headers)
                    {
                        Log.Write(LogLevel.Information, "\t\t\t- {0}: {1}", requestHeader.Key, string.Concat(requestHeader.Value.Select(v => v + ", ")));
                    }

                    Log.Write(LogLevel.Information, "{0}: {1}", nameof(token.TokenType), token.TokenType);
                    Log.Write(LogLevel.Information, "{0}: {1}", nameof(token.IdentityToken), token.IdentityToken);
                    Log.Write(LogLevel.Information, "{0}: {1}", nameof(token.Scope), token.Scope);
                    Log.Write(LogLevel.Information, "{0}: {1}", nameof(token.AccessToken), token.AccessToken);
                    Log.Write(LogLevel.Information, "{0}: {1}", nameof(token.ExpiresIn), token.ExpiresIn);
                }

                // The token endpoint answers invalid_client with a 400 Bad Request when the client
                // id or secret is not accepted; this check comes first, so that case is reported
                // as InvalidClientCredentials.
                if (token.Error == "invalid_client" && token.HttpErrorReason == "Bad Request")
                {
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "--!--!--!--!--!--!--!--!--!--!--!-- End {0}({1})", nameof(GetLicenseAsync), nameof(serialNumber));
                    }
                    return new OnlineLicenseResponse(OnlineLicenseResponseStatus.InvalidClientCredentials, token.ErrorDescription);
                }

                // The text matched here begins the message HttpClient gives when a request URI is
                // neither absolute nor backed by a BaseAddress, so a malformed LoginServerAddress
                // ends up as InvalidLoginRequestURI.
                if (token.Error.StartsWith("An invalid request URI was provided."))
                {
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "--!--!--!--!--!--!--!--!--!--!--!-- End {0}({1})", nameof(GetLicenseAsync), nameof(serialNumber));
                    }

                    return new OnlineLicenseResponse(OnlineLicenseResponseStatus.InvalidLoginRequestURI, token.ErrorDescription);
                }

                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "--!--!--!--!--!--!--!--!--!--!--!-- End {0}({1})", nameof(GetLicenseAsync), nameof(serialNumber));
                }
                // Every other token failure is reported as a general server error, with the
                // server's error description passed along.
                return new OnlineLicenseResponse(OnlineLicenseResponseStatus.ServerError, token.ErrorDescription);
            }

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Got access token successfully");
            }

            // The C# compiler picks the overload by its arguments, so this call reaches the
            // token-based overload that returns the raw HTTP response.
            var response = await GetLicenseAsync(token, serialNumber);

            // A non-success status ends the call before the body is parsed. The message joins the
            // enum name and the reason phrase; a 404 gives NotFound: Not Found.
            if (!response.IsSuccessStatusCode)
            {
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "--!--!--!--!--!--!--!--!--!--!--!-- End {0}({1})", nameof(GetLicenseAsync), nameof(serialNumber));
                }
                return new OnlineLicenseResponse(OnlineLicenseResponseStatus.ServerError, response.StatusCode.ToString() + ": " + response.ReasonPhrase);
            }

            // The raw text is kept for three uses: parsing, the cache file and the returned
            // response.
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            SepLicenseResponseModel licenseResponseModel;

            try
            {
                // Deserialization errors are caught below, and the unparsed body is then returned,
                // so the caller can see what the server sent.
                licenseResponseModel = JsonSerializer.Deserialize<SepLicenseResponseModel>(content);

                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Successfully deserialized license response model.");
                }
            }
            catch (Exception)
            {
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "--!--!--!--!--!--!--!--!--!--!--!-- End {0}({1})", nameof(GetLicenseAsync), nameof(serialNumber));
                }
                return new OnlineLicenseResponse(OnlineLicenseResponseStatus.ServerError, content);
            }

            // Only a response whose signature passes is cached and returned as Success. A failed
            // check returns ServerError with the content, and any earlier cache entry is left
            // unchanged.
            if (VerifySignature(licenseResponseModel))
            {
                // The server's original text is stored, not a re-serialization, so the fallback
                // re-verifies the same bytes. This overwrites the previous entry for this serial
                // number, and a write error propagates out of the method.
                File.WriteAllText(Path.Combine(_licenseFolder, serialNumber), content);

                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Successfully verified signature.");
                }

                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Retireve license success!");
                }

                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "--!--!--!--!--!--!--!--!--!--!--!-- End {0}({1})", nameof(GetLicenseAsync), nameof(serialNumber));
                }

                // The success result carries the license object and the raw JSON, while the cache
                // fallback supplies only the license.
                return new OnlineLicenseResponse(OnlineLicenseResponseStatus.Success, licenseResponseModel.License, content);
            }

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "--!--!--!--!--!--!--!--!--!--!--!-- End {0}({1})", nameof(GetLicenseAsync), nameof(serialNumber));
            }
            // The body is passed back so the caller can inspect a response whose signature failed.
            return new OnlineLicenseResponse(OnlineLicenseResponseStatus.ServerError, content);
        }
    }
}
