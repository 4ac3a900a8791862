/*
 * Tests the settings store, the migration of the tools database and status notifications. The
 * settings tests open a SettingsManager on a fresh temporary folder, save, and then reopen or
 * remove to see what persists. The migration test writes the old single-collection database
 * directly with LocalDatabase before the service opens it. The status test counts the
 * StatusManager's Changed events while notification buttons are clicked.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using System.Security.Cryptography;
using System.Text;

namespace Program.Tests.ClientBackend;

public class SettingsAndStatusTests
{
    [Fact]
    public void SettingsSavedInTheDatabaseAreReadBackAfterARestart()
    {
        // A new temporary folder per test keeps each database file apart from the other tests and
        // from earlier runs.
        var storage = new MockStoragePathProvider(Directory.CreateTempSubdirectory().FullName);
        string id = Guid.NewGuid().ToString();
        // The using block disposes the first manager before the second opens the same storage, so
        // the values read below must have been saved under that folder.
        using (var settingsManager = new SettingsManager(storage, new MockSystemInfoService()))
        {
            var limits = settingsManager.GetSettings<ToolsMachineSettings>();
            limits.LoadLimitHigh = 0.42;
            settingsManager.SaveSettings(limits);
            var services = settingsManager.GetSettings<ExternalConnectivitySettings>();
            // SpecificConfig holds a settings object of its own concrete type; the last assert
            // checks that it is read back as that type, with its nested host name.
            services.ServiceConfigs[id] = new ServiceConfig { Name = "Lathe", SpecificConfig = new MazakApiSettings { SetupInfo = new MazakSetupInfo { HostName = "lathe" } } };
            settingsManager.SaveSettings(services);
        }

        using var restarted = new SettingsManager(storage, new MockSystemInfoService());

        Assert.Equal(0.42, restarted.GetSettings<ToolsMachineSettings>().LoadLimitHigh);
        var config = restarted.GetSettings<ExternalConnectivitySettings>().ServiceConfigs[id];
        Assert.Equal("Lathe", config.Name);
        Assert.Equal("lathe", Assert.IsType<MazakApiSettings>(config.SpecificConfig).SetupInfo!.HostName);
    }

    [Fact]
    public void RemovedSettingsAreNotReadBack()
    {
        using var settingsManager = new SettingsManager(new MockStoragePathProvider(Directory.CreateTempSubdirectory().FullName), new MockSystemInfoService());
        var limits = settingsManager.GetSettings<ToolsMachineSettings>();
        limits.LoadLimitHigh = 0.42;
        settingsManager.SaveSettings(limits);

        settingsManager.RemoveSettings<ToolsMachineSettings>();

        // After removal the settings fall back to their defaults, where LoadLimitHigh is 1.0.
        Assert.Equal(1.0, settingsManager.GetSettings<ToolsMachineSettings>().LoadLimitHigh);
    }

    [Fact]
    public void ToolsOfTheOldToolsDatabaseWithoutToolTypeAreKeptByItsMigration()
    {
        var storage = new MockStoragePathProvider(Directory.CreateTempSubdirectory().FullName);
        var systemInfo = new MockSystemInfoService();
        // Builds the password used to open the old file: SHA-512 of the system id with a fixed
        // suffix, Base64-encoded, then eight characters from index 10. The service reads the same
        // file below, so it has to arrive at the same password.
        string password = Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(systemInfo.GetSystemId() + "corodb"))).Substring(10, 8);
        using (var oldDatabase = new LocalDatabase())
        {
            // The single tools collection of before, with a tool saved without tool type
            oldDatabase.Open($"Filename={storage.GetPathForFile("ToolsDB")}; Flush=true; Connection=shared; Password={password}");
            oldDatabase.Upsert(new ToolInformation { Id = "tool-1", ToolName = "Old tool" }, "ToolsDB");
        }

        // Opening the service is what runs its migration of the old file, before the fetch below.
        using var service = new ToolInformationDatabaseService(systemInfo, storage);

        // Guid.Empty is passed as the fetch argument; exactly one tool must come back, with its
        // name intact.
        Assert.Equal("Old tool", Assert.Single(service.FetchAllItems<ToolInformation>(Guid.Empty)).ToolName);
    }

    [Fact]
    public void StatusNotificationButtonRunsItsActionAndLeavesTheStatus()
    {
        var statusManager = new StatusManager();
        var item = new StatusItem("machine");
        statusManager.AddStatus(item);
        int changes = 0;
        statusManager.Changed += (_, _) => changes++;
        Guid? clickedBy = null;
        // This notification carries an action: clicking it runs the action with the connection id
        // passed to ButtonClicked, keeps the notification on its item and raises Changed once.
        var notification = new StatusNotification("key_off", "Title", "Text", "refresh", "Retry", false, connectionId => clickedBy = connectionId);
        item.NotificationsAdd(notification);
        var connection = Guid.NewGuid();

        notification.ButtonClicked(connection);

        Assert.Equal(connection, clickedBy);
        Assert.Contains(notification, item.Notifications);
        Assert.Equal(1, changes);

        var dismissable = new StatusNotification("info", "Title", "Text");
        item.NotificationsAdd(dismissable);
        // Without an action, a click removes the notification from its item; the status item
        // itself stays in the manager.
        dismissable.ButtonClicked();

        Assert.DoesNotContain(dismissable, item.Notifications);
        Assert.Single(statusManager.StatusItems);
    }
}
