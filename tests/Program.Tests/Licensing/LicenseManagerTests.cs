/*
 * Checks how LicenseManager grades a licence response by product expiry date. NewManager gives
 * each manager its own temp folder and the public point of a freshly made P-521 key. Info builds a
 * response whose one product grants LiveView with a 10-day grace period.
 */
using System.Security.Cryptography;
using Duende.IdentityModel.Jwk;
using Eldatix.Mitedor.BrameNia.Licensing;
using RALBETO.LicenseManagement.Mitedor.Core.Model;

namespace Program.Tests.Licensing;

public class LicenseManagerTests
{
    private static LicenseManager NewManager(ECDsa serverKey)
    {
        var folder = Path.Combine(Path.GetTempPath(), "license-manager-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // ExportParameters(false) exports only the public point Q, and its X and Y coordinates are
        // passed base64-encoded as the manager's verification key.
        var point = serverKey.ExportParameters(false).Q;
        var publicKey = new JsonWebKey { X = Convert.ToBase64String(point.X!), Y = Convert.ToBase64String(point.Y!) };
        // No licence server: the address points at this machine and is never called by these tests.
        return new LicenseManager(folder, "client-1", "http://127.0.0.1:9/", "no-key", publicKey);
    }

    private static LicenseResponseInfo Info(string expirationDate) => new()
    {
        CurrentDateTime = DateTime.UtcNow.AddMinutes(-1),
        Capability = new Capability
        {
            SerialNumber = "SN1",
            LicenseId = "L1",
            GracePeriod = 10,
            Products = [new Product { ProductId = "P", ExpirationDate = expirationDate, Features = [new Feature { FeatureName = "LiveView" }] }]
        }
    };

    [Fact]
    public void LicenceExpiredBeyondItsGracePeriodIsRefusedWithoutFeatures()
    {
        using var serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP521);
        var manager = NewManager(serverKey);

        // Expiry 11 days ago lies beyond the 10-day GracePeriod set in Info, while 3 days ago lies
        // inside it, so one response should come back Expired with no features and the other
        // GracePeriod with LiveView.
        var expired = manager.GetLicenseInformation(new Eldatix.Mitedor.BrameNia.Licensing.V2.LicenseResponse { Info = Info(DateTime.Today.AddDays(-11).ToString("yyyy-MM-dd")) });
        var inGrace = manager.GetLicenseInformation(new Eldatix.Mitedor.BrameNia.Licensing.V2.LicenseResponse { Info = Info(DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd")) });

        Assert.Equal(LicenseStatus.Expired, expired.Status);
        Assert.Empty(expired.LicensedFeatures);
        Assert.Equal(LicenseStatus.GracePeriod, inGrace.Status);
        Assert.Contains("LiveView", inGrace.LicensedFeatures);
    }
}
