// Stand-in for the licence server and its login server, which 005's LicenseManager and OnlineLicenseManager call: it answers
// each of their requests with the refusal that the client reads as such, and never grants a licence.
using System.Text.Json;

namespace LicenseServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateApp(args).Run();
        }

        /// <summary>
        /// Builds the stand-in's host. It listens at http://127.0.0.1:5099, the LicenseManager:ApiBaseAddress of
        /// 004_Pages/appsettings.json, unless --urls names another address.
        /// </summary>
        public static WebApplication CreateApp(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] == null)
            {
                builder.WebHost.UseUrls("http://127.0.0.1:5099");
            }
            var app = builder.Build();

            // LicenseManager: GET {ApiBaseAddress}/api/v2/capabilities?SerialNumber=…[&LicenseID=…]. A success that holds no
            // capability is the client's "valid response, no licence".
            app.MapGet("/api/v2/capabilities", () => Results.Json(new
            {
                Capability = (object?)null,
                StatusCode = StatusCodes.Status404NotFound,
                StatusMessage = "No licence for this serial number",
                CurrentDateTime = DateTime.UtcNow
            }, JsonSerializerOptions.Default));

            // OnlineLicenseManager's login server: the discovery document names the token endpoint, which refuses the client's
            // credentials as the client reads it (400, invalid_client).
            app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
            {
                var issuer = $"{request.Scheme}://{request.Host}";
                return Results.Json(new Dictionary<string, object>
                {
                    ["issuer"] = issuer,
                    ["token_endpoint"] = issuer + "/connect/token",
                    ["jwks_uri"] = issuer + "/.well-known/openid-configuration/jwks"
                });
            });
            app.MapGet("/.well-known/openid-configuration/jwks", () => Results.Json(new { keys = Array.Empty<object>() }));
            app.MapPost("/connect/token", () => Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status400BadRequest));

            // OnlineLicenseManager's licence server (the OnlineLicenseManager:LicenseServerAddress of 004's settings): the
            // activation of a serial number is forbidden.
            app.MapGet("/licensemanagement/api/activatedfeatures/salesorgs/{salesOrg}/customers/{customer}/activations/{serialNumber}",
                () => Results.StatusCode(StatusCodes.Status403Forbidden));

            return app;
        }
    }
}
