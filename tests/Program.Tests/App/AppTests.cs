using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock;
using Eldatix.Mitedor.BrameNia.Licensing;
using Eldatix.Mitedor.BrameNia.Licensing.Online;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.AcceptSlaa;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus;
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Communication.Mock;
using RALBETO.LicenseManagement.Mitedor.Core.Model;
using static Program.Tests.App.TheProgram;

namespace Program.Tests.App;

// The program's services share static state (LiteDB's mapper, the licence request database): one test at a time.
[Collection("The program")]
public class AppTests
{
    /// <summary>
    /// Wraps one watcher that the test fills itself, so the connect page sees only the devices the
    /// test adds.
    /// </summary>
    private class TestDeviceWatcherProvider(DeviceWatcher watcher) : DeviceWatcherProviderBase(watcher);

    [Fact]
    public async Task TheStartBuildsEveryRegisteredService()
    {
        // In Development the provider checks every registration and its lifetime as it is built
        await using var app = CreateApp(Directory.CreateTempSubdirectory().FullName, "Development");
        // The keyed "Scoped" notification service is resolved from a scope. Getting a different
        // instance from the root one shows that the keyed registration is not the singleton.
        using var scope = app.Services.CreateScope();

        Assert.NotSame(app.Services.GetRequiredService<INotificationService>(), scope.ServiceProvider.GetRequiredKeyedService<INotificationService>("Scoped"));
        Assert.NotEmpty(app.Services.GetRequiredService<IBrameNiaBackendProvider>().BrameNiaBackends);
    }

    [Fact]
    public async Task RootShowsTheAgreementUntilItIsAcceptedThenThePages()
    {
        await using var app = CreateApp(Directory.CreateTempSubdirectory().FullName);
        using var client = StartClient(app);
        var agreement = await client.GetStringAsync("/");
        Assert.Contains(">Accept</button>", agreement);
        Assert.Contains("Software licence agreement", agreement);

        // The component runs on the app's own services, so clicking Accept here clears
        // UserMustAcceptSlaa on the same AppState that the later HTTP requests read.
        using (var context = CreateContext(app))
        {
            var page = context.Render<AcceptSlaa>();
            page.FindAll("button").Single(b => b.TextContent == "Accept").Click();
        }

        Assert.False(app.Services.GetRequiredService<AppState>().UserMustAcceptSlaa);
        // Each route must answer with success and show neither the agreement's Accept button nor
        // the not-found text. A route that has no page therefore fails too.
        foreach (var route in new[] { "/", "/settings/application", "/connect", "/machine", "/liveview_innerdiameter", "/liveview_outerdiameter", "/help", "/help/termsAndConditionsViewerPage" })
        {
            var response = await client.GetAsync(route);
            Assert.True(response.IsSuccessStatusCode, route);
            var body = await response.Content.ReadAsStringAsync();
            Assert.DoesNotContain(">Accept</button>", body);
            Assert.DoesNotContain("Content not found", body);
        }
    }

    [Fact]
    public async Task QuitOnTheAgreementStopsTheHost()
    {
        await using var app = CreateApp(Directory.CreateTempSubdirectory().FullName);
        using var context = CreateContext(app);

        // Checked right after the click, so Quit must request the stop on the host's lifetime
        // while it handles the click.
        context.Render<AcceptSlaa>().FindAll("button").Single(b => b.TextContent == "Quit").Click();

        Assert.True(app.Lifetime.ApplicationStopping.IsCancellationRequested);
    }

    [Fact]
    public async Task SettingsPageSavesTheLengthUnitThroughTheSettingsManager()
    {
        // The same folder is used twice. The app writes its settings there, and after it is
        // disposed a fresh SettingsManager reads them back. This proves the unit was stored, not
        // only held in UnitHelper's static value.
        var storagePath = Directory.CreateTempSubdirectory().FullName;
        await using (var app = CreateApp(storagePath))
        {
            using var context = CreateContext(app);
            var page = context.Render<SetApplicationSettings>();
            var modal = page.FindComponents<ModalGeneric>().Single(m => m.Instance.TextTitle == "Application settings");
            // The modal must be activated before the radio group renders, so the test waits for
            // that component instead of finding it at once.
            await page.InvokeAsync(modal.Instance.Activate);
            var lengthUnits = page.WaitForComponent<FormRadioEnum<LengthUnit>>();
            await page.InvokeAsync(() => lengthUnits.Instance.SelectionChanged.InvokeAsync(LengthUnit.inch));
            // Closing the modal with true is the path on which the page saves. The next assert
            // checks the unit that took effect in the running app.
            await page.InvokeAsync(() => modal.Instance.ExitEvent.InvokeAsync(true));
            Assert.Equal(LengthUnit.inch, UnitHelper.CurrentLengthUnit);
        }

        using var settings = new SettingsManager(new MockStoragePathProvider(storagePath), new MockSystemInfoService());
        Assert.Equal(LengthUnit.inch, settings.GetSettings<UserPreferences>().LengthUnit);
    }

    [Fact]
    public async Task ConnectPageListsTheToolsTheDeviceWatchersFind()
    {
        var watcher = new MockDeviceWatcher();
        await using var app = CreateApp(Directory.CreateTempSubdirectory().FullName,
            configureServices: services => services.AddSingleton<IDeviceWatcherProvider>(new TestDeviceWatcherProvider(watcher)));
        using var client = StartClient(app);
        // Devices are added after the agreement is accepted and before the page is fetched, so the
        // list reflects the watcher at request time.
        AcceptAgreement(app);

        watcher.AddDevice(new MockConnectableDevice(new MockIdentifier("tool-1", "SilentTools 4711")));
        watcher.AddDevice(new MockConnectableDevice(new MockIdentifier("other-1", "Headset")));

        var page = await client.GetStringAsync("/connect");
        Assert.Contains("SilentTools 4711", page);
        // The watcher finds both devices, but only the one whose name begins with "SilentTools" is
        // listed. The page therefore shows the tools a backend claims, not every device found.
        Assert.DoesNotContain("Headset", page);
    }

    [Fact]
    public async Task LicenceImportAndActivationAgainstTheLicenceServerStandInAreRefused()
    {
        // Port 0 lets the system pick a free port. Urls then holds the address actually bound,
        // which every licence setting below uses.
        await using var licenseServer = LicenseServer.Program.CreateApp(["--urls=http://127.0.0.1:0"]);
        await licenseServer.StartAsync();
        var server = licenseServer.Urls.Single();
        await using var app = CreateApp(Directory.CreateTempSubdirectory().FullName, settings: [$"--LicenseManager:ApiBaseAddress={server}",
            $"--OnlineLicenseManager:LoginServerAddress={server}", $"--OnlineLicenseManager:LicenseServerAddress={server}/licensemanagement/api/"]);
        var licenses = app.Services.GetRequiredService<ILicenseService>();
        var messages = new List<string>();
        // Each message is recorded and the first button's callback is invoked, so a notification
        // that waits for an answer can't hold up the import.
        app.Services.GetRequiredService<INotificationService>().NotificationEvent += (_, e) =>
        {
            messages.Add(e.NotificationInstance.Message);
            ((ButtonConfiguration)((NotificationRequest)e.NotificationInstance).Buttons.First()).Callback();
        };

        // A well-formed licence file signed by a key made here, not by the one whose public half the settings hold; twice,
        // as the second import must still be answered.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP521);
        // The current time lies a minute back and the expiry far ahead, so the dates are plausible
        // and the foreign signature is the point under test.
        var info = new LicenseResponseInfo
        {
            CurrentDateTime = DateTime.UtcNow.AddMinutes(-1),
            Capability = new Capability { SerialNumber = "SN1", LicenseId = "L1", Products = [new Product { ProductId = "P", ExpirationDate = "2099-01-01", Features = [new Feature { FeatureName = "4" }] }] }
        };
        // The signature is ECDSA P-521 with SHA-512 over the licence serialised as UTF-8 JSON,
        // stored as Base64 next to the licence in one JSON file.
        var file = JsonSerializer.Serialize(new { Signature = Convert.ToBase64String(otherKey.SignData(JsonSerializer.SerializeToUtf8Bytes(info), HashAlgorithmName.SHA512)), License = info });
        foreach (var _ in new[] { 1, 2 })
        {
            // The 30-second limit turns an import that never finishes into a failure instead of a
            // hung test.
            Assert.False(await licenses.TryImportLicenseFromFileAsync(new FileRequestInfo("SN1.license", new MemoryStream(Encoding.UTF8.GetBytes(file))))
                .WaitAsync(TimeSpan.FromSeconds(30)));
        }
        // Exactly one failure message per import: the second import answers the same way as the
        // first.
        Assert.Equal(new[] { KeyPhrase.License_Notification_ImportFinished_Failed_Text, KeyPhrase.License_Notification_ImportFinished_Failed_Text }, messages);

        // Activation through the licence service (LicenseManager): the server answers, without a licence
        var activation = await licenses.GetLicenseAsync("SN1");
        // Status and info are compared as one tuple, so a None status that still carries a licence
        // would fail.
        Assert.Equal((LicenseResponseStatus.None, (LicenseResponseInfo?)null), (activation.Status, activation.Info));

        // "Get license" of the licence page (OnlineLicenseManager, made as the page makes it): the login server refuses the client
        var online = new OnlineLicenseManager("123", "SE01", "", "YOUR_CLIENT_ID", "YOUR_CLIENT_SECRET", Directory.CreateTempSubdirectory().FullName);
        online.SetTestDefaults();
        Assert.Equal(OnlineLicenseResponseStatus.InvalidClientCredentials, (await online.GetOnlineLicenseAsync("SNCORNF")).Status);
    }
}
