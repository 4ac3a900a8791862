/*
 * Upgrades a sensor module's blob container to version 4 one version at a time and then writes it
 * back. For each target version it runs up to three actions: a shared one from BlobUpgrade, an app
 * one from BlobUpgradeApp, and a tool one found by reflection in this assembly. After all steps it
 * writes and verifies the blob with a backup, logs the version change and sizes, and returns the
 * write result.
 */
using System.Collections.ObjectModel;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;

namespace Eldatix.Mitedor.BrameNia.Tooling.BlobUpgrades;

public static class ToolBlobUpgrade
{
    public static async Task<int> UpgradeBlobAsync(
        this ISensorModule sensorModule,
        string? baseFilePath = null,
        string? encryptionKeyInput = null)
    {
        // A blob with no version, or with version 4 or higher, is left untouched and the method
        // returns 1.
        if (sensorModule.Blob.Container.Version.HasValue && sensorModule.Blob.Container.Version < 4)
        {
            // Captured before any action changes the container, so the log can show the size
            // before and after.
            var blobLengthBeforeUpgrade = sensorModule.Blob.GetBlobLength();
            var oldVersion = sensorModule.Blob.Container.Version.Value;

            var blobUpgradeActions = BlobUpgrade.GetBlobUpgradeActions(sensorModule.Blob.Container.Version!.Value);
            var blobUpgradeActionsApp = BlobUpgradeApp.GetBlobUpgradeActions(sensorModule.Blob.Container.Version!.Value);
            var blobUpgradeActionsTool = GetBlobUpgradeActions(sensorModule);

            // The start value is read once, so starting at version 2 runs the steps keyed 3 and
            // then 4. Within each step the shared, app and tool actions run in that order.
            for (var i = sensorModule.Blob.Container.Version.Value; i < 4; i++)
            {
                if (blobUpgradeActions.TryGetValue(i + 1, out var action))
                {
                    action(sensorModule.Blob.Container);
                }

                if (blobUpgradeActionsApp.TryGetValue(i + 1, out var actionApp))
                {
                    actionApp(sensorModule.Blob.Container);
                }

                if (blobUpgradeActionsTool.TryGetValue(i + 1, out var actionTool))
                {
                    actionTool(sensorModule.Blob.Container);
                }
            }

            // Only the final, fully upgraded container is written; intermediate versions are never
            // written.
            var retVal = await sensorModule.WriteAndVerifyBlobWithBackupAsync(
                baseFilePath,
                encryptionKeyInput).ConfigureAwait(false);

            var blobLengthAfterUpgrade = sensorModule.Blob.GetBlobLength();
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                // ReSharper disable once TemplateIsNotCompileTimeConstantProblem
                Log.Write(LogLevel.Information,
                    $"Upgraded blob on {{0}} ({{1}}) ({{2}}->{{3}}): old size: {{4}}, new size: {{5}}",
                    sensorModule.NetworkAddress, sensorModule.Name, oldVersion,
                    sensorModule.Blob.Container.Version.Value, blobLengthBeforeUpgrade, blobLengthAfterUpgrade);
            }

            return retVal;
        }

        return 1;
    }

    private static ReadOnlyDictionary<int, Action<BlobContainer>> GetBlobUpgradeActions(ISensorModule sensorModule)
    {
        // Uses the runtime type of the specific module, so the lookup matches IBlobUpgrade of that
        // concrete type.
        var sensorModuleType = sensorModule.SpecificSensorModule!.GetType();
        var upgradeInterfaceType = typeof(IBlobUpgrade<>).MakeGenericType(sensorModuleType);
        // Only the first matching type is used; if none exists, the returned map is empty.
        var blobUpgradeActionsType = typeof(ToolBlobUpgrade).Assembly.GetTypes()
            .Where(t => t.GetInterfaces().Contains(upgradeInterfaceType))
            .FirstOrDefault();
        var blobUpgradeActionsList = new Dictionary<int, Action<BlobContainer>>();
        if (blobUpgradeActionsType is not null)
        {
            if (sensorModule.Blob.Container.Version.HasValue)
            {
                for (int i = sensorModule.Blob.Container.Version.Value + 1; i <= 4; i++)
                {
                    // Looks for static non-public methods named UpgradeTo plus the version number;
                    // a version with no such method gets no tool action.
                    var method = blobUpgradeActionsType.GetMethod($"UpgradeTo{i}",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    if (method is not null)
                    {
                        blobUpgradeActionsList.Add(i, method.CreateDelegate<Action<BlobContainer>>());
                    }
                }
            }
            else if (Log.CheckLogLevel(LogLevel.Warning))
            {
                // ReSharper disable once TemplateIsNotCompileTimeConstantProblem
                Log.Write(LogLevel.Warning, $"Blob version is null on sensor module: {{0}} ({{1}})",
                    sensorModule.Name, sensorModule.NetworkAddress);
            }
        }

        return new ReadOnlyDictionary<int, Action<BlobContainer>>(blobUpgradeActionsList);
    }
}
