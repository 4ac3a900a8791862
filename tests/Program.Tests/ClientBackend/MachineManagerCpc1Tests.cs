/*
 * Exercises machine managers against settings stored in temp folders. ConfigureMockMachine writes
 * the Cpc1Xml layout next to a service configuration pointing at it. Most tests then build a
 * SettingsManager, a licence service that finds no server and a Cpc1 manager, connect it and check
 * the resulting status. Two tests start the whole program with the temp folder as StoragePath and
 * read IMachineService. The last test feeds raw read-area frames straight into MachineModel.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;
using Eldatix.Mitedor.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

using BlazorApp = Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Program;

namespace Program.Tests.ClientBackend;

/// <summary>The Cpc1 machine manager on the mock data bridge, with the licence service finding no licence server.</summary>
// The program's services share static state (LiteDB's mapper, the licence request database): one test at a time.
[Collection("The program")]
public class MachineManagerCpc1Tests
{
    // Read area: header 0-7, acknowledgement 8, feed 12, action from the machine 16/20.
    // Write area: action to the machine 0/4, acknowledgement of the machine's action 8, feed 12, aux 16.
    private const string Cpc1Xml = "<Configuration><MachineData><InterfaceVersion>1.2</InterfaceVersion><ByteOrder><OutputId>1</OutputId><Description>LittleEndian</Description></ByteOrder></MachineData><SignalLayout>"
        + "<ToMachineAcknowledgedActionConfigurations><ToMachineAcknowledgedActionConfiguration><Index>1</Index><TypeMemoryOffset>0</TypeMemoryOffset><ValueMemoryOffset>4</ValueMemoryOffset><AckMemoryOffset>8</AckMemoryOffset></ToMachineAcknowledgedActionConfiguration></ToMachineAcknowledgedActionConfigurations>"
        + "<FromMachineAcknowledgedActionConfigurations><FromMachineAcknowledgedActionConfiguration><Index>1</Index><TypeMemoryOffset>16</TypeMemoryOffset><ValueMemoryOffset>20</ValueMemoryOffset><AckMemoryOffset>8</AckMemoryOffset></FromMachineAcknowledgedActionConfiguration></FromMachineAcknowledgedActionConfigurations>"
        + "<FromMachineActualFeedConfigurations><FromMachineActualFeedConfiguration><ScalingGradient>0.1</ScalingGradient><Index>1</Index><MemoryOffset>12</MemoryOffset></FromMachineActualFeedConfiguration></FromMachineActualFeedConfigurations>"
        + "<ToMachineFeedMultiplicatorConfigurations><ToMachineDataConfiguration><Index>1</Index><MemoryOffset>12</MemoryOffset><ScaleFactor>100</ScaleFactor><MaxValue>2</MaxValue></ToMachineDataConfiguration></ToMachineFeedMultiplicatorConfigurations>"
        + "<ToMachineAuxConfigurations><ToMachineAuxConfiguration><Index>3</Index><MemoryOffset>16</MemoryOffset><ScaleFactor>1</ScaleFactor><MaxValue>10</MaxValue></ToMachineAuxConfiguration></ToMachineAuxConfigurations>"
        + "</SignalLayout></Configuration>";

    [Fact]
    public async Task WithoutLicenceTheMachineConnectsButItsLimitIsRefused()
    {
        // Each test gets its own temp folder, so settings and machine.xml are never shared between
        // tests.
        string folder = Directory.CreateTempSubdirectory().FullName;
        var storage = new MockStoragePathProvider(folder);
        var systemInfo = new MockSystemInfoService();
        using var settingsManager = new SettingsManager(storage, systemInfo);
        var id = ConfigureMockMachine(settingsManager, folder);
        // The provider holds only the storage provider and the system info service.
        var serviceProvider = new ServiceCollection().AddSingleton<IStoragePathProvider>(storage).AddSingleton<ISystemInfoService>(systemInfo).BuildServiceProvider();
        var notifications = new NotificationService();
        // The licence API points at a local endpoint where no server is expected. The licence
        // check therefore fails while the machine connection itself succeeds.
        var licenceOptions = Options.Create(new LicenseManagerOptions { ApiBaseAddress = "http://127.0.0.1:9/", ApiKey = "client" });
        var licenceService = new LicenseService(licenceOptions, storage, systemInfo, notifications, new StatusManager());
        using var machine = new MachineManagerCpc1(settingsManager, notifications, serviceProvider, licenceService, id);
        _ = new MonitorSettingsService(settingsManager, machine);

        // WaitAsync only bounds how long the test waits; it does not cancel the connect.
        await machine.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal((MachineStatus.InvalidLicense, ExternalServiceStatus.Connected), (machine.Status, machine.ConnectionStatus));
        // The log subscription starts before the action is triggered; ToTask subscribes at once,
        // so the matching entry cannot be missed.
        var logged = machine.Logger.UpdatedLogEntry.FirstAsync(entry => entry.ActionType == (int)ToolingActionType.LoadLimit).ToTask();
        // The mock machine sends a LoadLimit action of 50 on the action channel configured as
        // index 1.
        await machine.MockDataBridge.MockAcknowledgedActionAsync((int)ToolingActionType.LoadLimit, 50).WaitAsync(TimeSpan.FromSeconds(20));
        // Without a licence the value 50 is not applied, and LoadLimitHigh reads 1.0.
        Assert.Equal(1.0, settingsManager.GetSettings<ToolsMachineSettings>().LoadLimitHigh);
        var received = await logged.WaitAsync(TimeSpan.FromSeconds(20));
        // The action is still logged as received, but with a failure status.
        Assert.Equal((EventType.ActionReceived, EventStatus.Failure), (received.EventType, received.Status));
    }

    [Fact]
    public async Task AMachineWhoseConfigurationFileWasInvalidConnectsOnceTheFileIsCorrected()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        var storage = new MockStoragePathProvider(folder);
        var systemInfo = new MockSystemInfoService();
        using var settingsManager = new SettingsManager(storage, systemInfo);
        var id = ConfigureMockMachine(settingsManager, folder);
        // Replaces the layout with an unclosed root element, so the first connect ends in
        // InvalidConfiguration.
        File.WriteAllText(Path.Combine(folder, "machine.xml"), "<Configuration>");
        var serviceProvider = new ServiceCollection().AddSingleton<IStoragePathProvider>(storage).AddSingleton<ISystemInfoService>(systemInfo).BuildServiceProvider();
        var notifications = new NotificationService();
        var licenceOptions = Options.Create(new LicenseManagerOptions { ApiBaseAddress = "http://127.0.0.1:9/", ApiKey = "client" });
        var licenceService = new LicenseService(licenceOptions, storage, systemInfo, notifications, new StatusManager());
        using var machine = new MachineManagerCpc1(settingsManager, notifications, serviceProvider, licenceService, id);

        await machine.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal(MachineStatus.InvalidConfiguration, machine.Status);

        // Restores the valid layout. The second ConnectAsync on the same manager then reaches the
        // same state as in the first test.
        File.WriteAllText(Path.Combine(folder, "machine.xml"), Cpc1Xml);
        await machine.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal((MachineStatus.InvalidLicense, ExternalServiceStatus.Connected), (machine.Status, machine.ConnectionStatus));
    }

    [Fact]
    public async Task AMazakPmsMachineWhoseHostIsUnreachableEndsItsConnectWithAnError()
    {
        // This manager gets only settings and an empty service provider.
        using var settingsManager = new SettingsManager(new MockStoragePathProvider(Directory.CreateTempSubdirectory().FullName), new MockSystemInfoService());
        var id = Guid.NewGuid();
        var services = settingsManager.GetSettings<ExternalConnectivitySettings>();
        // The host name lies under the reserved .invalid domain, which is not meant to resolve, so
        // every connection attempt fails.
        services.ServiceConfigs[id.ToString()] = new ServiceConfig { ServiceId = id, ServiceType = Guid.Parse(MazakMachineManagerPms.ServiceTypeGuidString), SpecificConfig = new MazakMachineManagerPmsSettings { HostName = "unreachable.invalid" } };
        settingsManager.SaveSettings(services);
        var machine = new MazakMachineManagerPms(settingsManager, new ServiceCollection().BuildServiceProvider(), id);
        try
        {
            // Once all attempts failed the connect returns and lets the next connect in.
            await machine.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(30));
            await machine.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(30));
            // After two completed connects the status is Error.
            Assert.Equal(ExternalServiceStatus.Error, machine.ConnectionStatus);
        }
        finally
        {
            // Disconnecting in finally stops the manager even when an assertion above fails.
            await machine.DisconnectAsync();
        }
    }

    // A Cpc1 machine on the mock data bridge in the settings, as the machine page saves it
    private static Guid ConfigureMockMachine(ISettingsManager settingsManager, string folder)
    {
        // The layout path stored in the settings lies in the test's folder, so a test can
        // overwrite machine.xml later.
        string configurationPath = Path.Combine(folder, "machine.xml");
        File.WriteAllText(configurationPath, Cpc1Xml);
        var id = Guid.NewGuid();
        var services = settingsManager.GetSettings<ExternalConnectivitySettings>();
        // The dictionary key is the id's string form. ActionChannelIndex 1 matches Index 1 of the
        // acknowledged action entries in Cpc1Xml.
        services.ServiceConfigs[id.ToString()] = new ServiceConfig
        {
            ServiceId = id,
            ServiceType = Guid.Parse(MachineManagerCpc1.ServiceTypeGuidString),
            SpecificConfig = new MachineManagerCpc1Settings { HostName = "mock.local", ActionChannelIndex = 1, ConfigurationXmlFilePath = configurationPath },
        };
        settingsManager.SaveSettings(services);
        return id;
    }

    [Fact]
    public async Task TheMachineStatusOfTheProgramIsTheCpc1MachinesStatus()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        // The SettingsManager is disposed before the program starts; the program then reads the
        // same storage folder through its own settings.
        using (var settingsManager = new SettingsManager(new MockStoragePathProvider(folder), new MockSystemInfoService()))
        {
            ConfigureMockMachine(settingsManager, folder);
        }

        // The program's start connects the stored machine; the machine page and status bar read IMachineService.
        await using var app = BlazorApp.CreateApp(["--urls=http://127.0.0.1:0", $"--StoragePath={folder}"]);
        // Polls up to 600 × 100 ms = 60 s for the status, then asserts, so a timeout reports the
        // last status seen.
        var machineService = app.Services.GetRequiredService<IMachineService>();
        for (int i = 0; i < 600 && machineService.Status != MachineStatus.InvalidLicense; i++)
        {
            await Task.Delay(100);
        }

        Assert.Equal(MachineStatus.InvalidLicense, machineService.Status);
    }

    [Fact]
    public async Task TheProgramStartsWithItsOnlyMazakApiAdapterDisabled()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        using (var settingsManager = new SettingsManager(new MockStoragePathProvider(folder), new MockSystemInfoService()))
        {
            var id = Guid.NewGuid();
            var services = settingsManager.GetSettings<ExternalConnectivitySettings>();
            // The only configured service is the Mazak adapter, and it is disabled.
            services.ServiceConfigs[id.ToString()] = new ServiceConfig
            {
                ServiceId = id,
                ServiceType = Guid.Parse(MazakApiAdapterClient.ServiceTypeGuidString),
                IsEnabled = false,
                SpecificConfig = new MazakApiSettings { SetupInfo = new MazakSetupInfo { HostName = "lathe" } },
            };
            settingsManager.SaveSettings(services);
        }

        // Port 0 lets the operating system choose a free port.
        await using var app = BlazorApp.CreateApp(["--urls=http://127.0.0.1:0", $"--StoragePath={folder}"]);

        // Checked right after CreateApp with no wait: with its only machine service disabled, the
        // program reports Unavailable.
        Assert.Equal(MachineStatus.Unavailable, app.Services.GetRequiredService<IMachineService>().Status);
    }

    [Fact]
    public void MachineModelKeepsAFeedThatHoldsPastItsPassThroughPeriod()
    {
        // Builds the model from the same layout; the read frame must span the whole read area.
        var configuration = MachineConfiguration.CreateFromXml(Cpc1Xml);
        using var model = MachineModel.CreateFromConfiguration(configuration);
        // A raw feed of 1500 goes to offset 12. BitConverter uses the host's byte order, which
        // matches the layout's LittleEndian on little-endian machines.
        var frame = new byte[configuration.GetReadAreaSize()];
        BitConverter.GetBytes(1500).CopyTo(frame, 12);
        // axisModes is passed by ref, so its value carries from one frame to the next.
        int? axisModes = null;
        var start = DateTime.UtcNow;

        // The same feed, again after the pass-through period (3 s), then once more: the feed source reads its own held value.
        foreach (var seconds in new[] { 0, 4, 5 })
        {
            // Frames at 0, 4 and 5 s with identical contents. The 4 s frame falls after the 3 s
            // pass-through period.
            model.Update(FromMachineData.Create(start.AddSeconds(seconds), frame, configuration, ref axisModes));
        }

        // 1500 × ScalingGradient 0.1 = 150.
        Assert.Equal(150, model.ToolCarriers.Single().ActualFeedSource.Output, 6);
    }
}
