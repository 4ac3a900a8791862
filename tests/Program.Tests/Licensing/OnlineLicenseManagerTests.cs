/*
 * Exercises OnlineLicenseManager in two ways: reading a stored licence whose signature was made
 * with the wrong key, and building the activation request for the licence server. The second test
 * runs an HttpListener on a free loopback port. It records the single request the manager sends
 * and answers 403, so no token endpoint or real server is involved.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Duende.IdentityModel.Client;
using Eldatix.Mitedor.BrameNia.Licensing.Online;
using Eldatix.Mitedor.BrameNia.Licensing.Sep;

namespace Program.Tests.Licensing;

public class OnlineLicenseManagerTests
{
    private static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "licensing-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public async Task StoredLicenseWhoseSignatureDoesNotVerifyIsRefused()
    {
        var folder = NewFolder();
        var license = new SepLicenseModel
        {
            ActivationID = "A1",
            CurrentDateTime = DateTime.UtcNow,
            Entitlements = [new EntitlementModel { ValidTo = DateTime.UtcNow.AddYears(1), Features = [new FeatureModel { FeatureID = "4" }] }]
        };
        // Signed, but by a key made here, not by the licence server's key that the manager verifies with.
        using var testKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature covers the JSON bytes of the licence, SHA-256 hashed and DER-encoded. It
        // is stored base64 next to the licence in a file named after the serial number requested
        // below.
        var signature = testKey.SignData(JsonSerializer.SerializeToUtf8Bytes(license), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        File.WriteAllText(Path.Combine(folder, "SN1"),
            JsonSerializer.Serialize(new SepLicenseResponseModel { Signature = Convert.ToBase64String(signature), License = license }));

        var response = await new OnlineLicenseManager(folder).GetLicenseAsync("SN1");

        Assert.NotEqual(OnlineLicenseResponseStatus.Success, response.Status);
        Assert.Null(response.License);
    }

    [Fact]
    public async Task ActivationRequestIsBuiltFromCustomerSalesAreaAndSerialNumber()
    {
        var port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // The listener task serves exactly one request. It captures the raw URL and the
        // Authorization and Accept headers before replying, and awaiting it later yields what the
        // manager sent.
        var received = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var request = (context.Request.RawUrl, context.Request.Headers["Authorization"], context.Request.Headers["Accept"]);
            context.Response.StatusCode = 403; // this stand-in for the licence server refuses
            context.Response.Close();
            return request;
        });
        var manager = new OnlineLicenseManager("123 45", "SE01", "", "client", "secret", NewFolder())
        {
            LicenseServerAddress = $"http://127.0.0.1:{port}/licensemanagement/api/"
        };
        // The token is parsed from a canned HTTP 200 response carrying access_token T0, so no
        // token endpoint is contacted.
        var token = await ProtocolResponse.FromHttpResponseAsync<TokenResponse>(
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"access_token\":\"T0\"}") });

        using var response = await manager.GetLicenseAsync(token, "SN 7/1");
        var (url, authorization, accept) = await received;

        // The spaces in customer 123 45 and serial SN 7/1 become '+' and the slash becomes %2F, so
        // the serial number stays a single path segment.
        Assert.Equal("/licensemanagement/api/activatedfeatures/salesorgs/SE01/customers/123+45/activations/SN+7%2F1", url);
        Assert.Equal("Bearer T0", authorization);
        Assert.Equal("application/json", accept);
        Assert.False(response.IsSuccessStatusCode);
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port, which is read back and released for the
    /// HttpListener to take.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
