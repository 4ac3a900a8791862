/*
 * Decides which serial devices the base class's tool handler treats as this backend's tools. On
 * Windows, ExtraFilterDevicesAsync accepts a device only if its Id is among ContainerID values
 * read from the registry and is not in a blacklist file. A device already stored in the
 * tool-information database is accepted under its stored name; any other device is connected,
 * probed for a BobbenSensor and disconnected again. Failed devices with an extended Id are
 * appended to the blacklist so later scans skip them. Off Windows, every serial device passes.
 */
using Microsoft.Extensions.Options;

using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Bobben;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.BrameNia.Tooling.Bobben;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Communication.Serial;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.Settings;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;

using RALBETO.LicenseManagement.Mitedor.Core.Model;

using System.Net.NetworkInformation;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Bobben
{
    public class BobbenBackend : BrameNiaBackend<BobbenRepresentation, BobbenTool, ToolInformation>, IBobbenBackend
    {
        /// <summary>
        /// Full path of the blacklist file. It holds one device Id per line, AddToBlacklistAsync
        /// appends to it, and every filter call reads it whole.
        /// </summary>
        private readonly string blacklistFilePath;

        public BobbenBackend(
            IOptionsMonitor<BackendConfig> backendConfig,
            ISystemInfoService systemIdService,
            IStoragePathProvider storagePathProvider,
            ISettingsManager settingsManager,
            INotificationService notificationService,
            IDeviceWatcherProvider deviceWatcherProvider,
            IStatusManager statusManager,
            IDataModelRecorderService dataModelRecorder,
            ICurrentToolService currentToolService,
            MachineChannelToolService channelToolService,
            IToolInformationDatabaseService toolInformationDatabaseService,
            IServiceProvider serviceProvider,
            ExternalConnectivity.Abstractions.IReceiveToolIndex toolIndexSource)
            : base(backendConfig.Get(nameof(BobbenBackend)), systemIdService, storagePathProvider, settingsManager, notificationService, deviceWatcherProvider, statusManager, currentToolService, channelToolService, toolInformationDatabaseService, serviceProvider, dataModelRecorder, toolIndexSource)
        {
            this.blacklistFilePath = this.StoragePathProvider.GetPathForFile("53eb5615-ab92-409a-8812-c04c9622cebcblacklist");

            // Hooks the filter into the base class's tool handler; without it the handler never
            // applies the registry and probe checks below.
            this._toolHandler.ExtraFilterFunction = this.ExtraFilterDevicesAsync;

            // The candidate list reads the registry, so it is built only when Debug logging is on.
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                string bobbenCandidatesString = string.Join(", ", ListBobbenCandidates());
                Log.Write(LogLevel.Debug, "Bobben?: {0}", bobbenCandidatesString);
            }
        }

        /// <summary>
        /// Returns true to accept the device as a tool. A device that passes the probe is still
        /// disconnected in the finally block, so the port is released once its name has been read.
        /// </summary>
        private async Task<bool> ExtraFilterDevicesAsync(ConnectableDevice connectableDevice)
        {
            if (connectableDevice is not SerialConnectableDevice serialConnectableDevice)
            {
                return false;
            }

            // Registry candidates exist only on Windows, so on other systems every serial device
            // is accepted without a probe.
            if (!OperatingSystem.IsWindows())
            {
                return true;
            }

            var serialPort = serialConnectableDevice.SerialPortName;
            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, "Serial port: {0}", serialPort);
            }
            var bobbenCandidates = ListBobbenCandidates();
            var blacklist = await this.GetBlacklistIdsAsync();
            // Except drops blacklisted Ids and duplicates, using ordinal, case-sensitive string
            // equality. For example, candidates {A, B} with blacklist {B} accept only a device
            // whose Id is A.
            if (bobbenCandidates.Except(blacklist).Contains(serialConnectableDevice.Id))
            {
                // A device already recorded in the database is accepted without opening the port.
                // Its stored ToolName replaces the current name unless that stored name is null.
                var bti = this.ToolInformationDatabaseService.FetchAllItems<ToolInformation>(Guid.Parse(BobbenTool.ToolTypeIdString)).FirstOrDefault(bti => bti.Id == serialConnectableDevice.Id);
                if (bti != null)
                {
                    serialConnectableDevice.Name = bti.ToolName ?? serialConnectableDevice.Name;
                    return true;
                }

#pragma warning disable CA1416
                try
                {
                    serialConnectableDevice.Handshake = System.IO.Ports.Handshake.None;
                    await serialConnectableDevice.ConnectAsync();
                    // The packet handler wraps the port's streams. It is started before
                    // InitializeAsync so the client can exchange packets while it discovers sensor
                    // modules.
                    var networkSource = new StreamPacketHandler(serialConnectableDevice.InputStream, serialConnectableDevice.OutputStream);

                    var client = new BrameNiaNetworkClient { PacketHandler = networkSource, Name = serialConnectableDevice.Name };

                    await networkSource.StartAsync();

                    await client.InitializeAsync();

                    // Only the first connected sensor module is inspected; if it is not a
                    // BobbenSensor, the device falls through to rejection.
                    if (client.ConnectedSensorModules.Values.FirstOrDefault()?.SpecificSensorModule is BobbenSensor bobbenSensor)
                    {
                        var toolName = await bobbenSensor.GetToolNameAsync();

                        // A failed name read keeps the port's existing name but still accepts the
                        // device.
                        if (toolName.IsSuccessful)
                        {
                            serialConnectableDevice.Name = toolName.Value;
                        }
                        if (Log.CheckLogLevel(LogLevel.Information))
                        {
                            Log.Write(LogLevel.Information, "Found a bobben with container ID: {0}", connectableDevice.Id);
                        }
                        return true;
                    }
                    // Only devices with an extended Id are blacklisted, both here and after an
                    // exception; other devices are probed again on the next scan.
                    if (serialConnectableDevice.IsUsingExtendedId)
                    {
                        await this.AddToBlacklistAsync(serialConnectableDevice.Id);
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, "Added {0} to {1} blacklist.", connectableDevice.Id, nameof(BobbenBackend));
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (serialConnectableDevice.IsUsingExtendedId)
                    {
                        await this.AddToBlacklistAsync(serialConnectableDevice.Id);
                    }
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, ex.Message);
                    }
                }
                finally
                {
                    // Runs on every path out of the try, including the accepting return and the
                    // catch, so the probe never leaves the port open.
                    await serialConnectableDevice.DisconnectAsync();
                }
#pragma warning restore CA1416
            }
            return false;
        }

        /// <summary>
        /// Collects the ContainerID value of each subkey under one fixed USB enumeration key in
        /// HKEY_LOCAL_MACHINE. Returns an empty list off Windows or when the key is absent; subkeys
        /// without a ContainerID are skipped, and duplicates are kept.
        /// </summary>
        private static List<string> ListBobbenCandidates()
        {
            var candidates = new List<string>();
            if (!OperatingSystem.IsWindows())
            {
                return candidates;
            }

#pragma warning disable CA1310 // Use StringComparison?
            const string RegistryPath = @"SYSTEM\CurrentControlSet\Enum\USB\VID_0403&PID_6015";

            var bobbenKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryPath);
            if (bobbenKey == null)
            {
                return candidates;
            }
            var bobbenKeyNames = bobbenKey.GetSubKeyNames();
            if (bobbenKeyNames == null)
            {
                return candidates;
            }

            foreach (var bobbenKeyName in bobbenKeyNames)
            {
                var potentialBobben = bobbenKey.OpenSubKey(bobbenKeyName);
                var id = potentialBobben.GetValue("ContainerID");
                if (id != null)
                {
                    var idString = (string)id;
                    candidates.Add(idString);
                }
            }
#pragma warning restore CA1310 // Use StringComparison?

            return candidates;
        }

        /// <summary>
        /// A missing file means nothing is blacklisted yet, so an empty sequence is returned
        /// instead of reading.
        /// </summary>
        private async Task<IEnumerable<string>> GetBlacklistIdsAsync()
        {
            return File.Exists(this.blacklistFilePath) ? await File.ReadAllLinesAsync(this.blacklistFilePath) : Enumerable.Empty<string>();
        }

        /// <summary>
        /// AppendAllLinesAsync creates the file on first use. Repeating an Id only adds a duplicate
        /// line, which Except ignores.
        /// </summary>
        private async Task AddToBlacklistAsync(params string[] ids)
        {
            await File.AppendAllLinesAsync(this.blacklistFilePath, ids);
        }
    }
};
