using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Collections;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Snapshot;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Electronics;

public class BrameNiaNetworkClient : NetworkClient
{

    /// <summary>
    ///     Sensor modules that are part of the network. Does not inclue 
    ///     network nodes.
    /// </summary>
    public Dictionary<ushort, ISensorModule> ConnectedSensorModules { get; } = [];

    /// <summary>
    ///     Routes incoming application data to the sensor module it was sent from.
    ///     Sensor modules in ISP mode get their data handled by the firmware update logic.
    /// </summary>
    protected override void HandleApplicationData(Packet packet)
    {
        if (!ConnectedSensorModules.TryGetValue(packet.Header.Source, out var sensorModule)) return;

        if (sensorModule.IsIspModeEnabled)
        {
            if (sensorModule.SpecificSensorModule is IFirmwareUpdateIsp firmwareUpdateIsp && firmwareUpdateIsp.IspProtocol != 1)
            {
                FirmwareUpdate.HandleIsp55Data(sensorModule, packet.Data);
                return;
            }

            FirmwareUpdate.HandleLegacyIspData(sensorModule, packet.Data);
            return;
        }

        sensorModule.HandleData(packet);
    }

    /// <summary>
    ///     Handles connected sensor modules. If the network client is an address provider,
    ///     the root node will be given 0x0002 as its address, and so forth in a depth first tree traversal manner.
    /// </summary>
    public async Task<bool> InitializeAsync()
    {
        if (Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, "Initializing {0} ({1})", nameof(BrameNiaNetworkClient), Name);

        if (IsAddressProvider)
        {
            if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Client is address provider.");
            Address = 0x0004;
            await Task.Delay(2000);
        }
        else
        {
            var gotAddress = await GetAddressAsync();
            if (gotAddress)
            {
                if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Got address: {0}", Address);
                await Task.Delay(100);
                var discoveryCompleteReceived = await DiscoverNetworkNodeTreeAsync();
                var numberOfNodes = NetworkNodeTree?.Any() == true ? NetworkNodeTree.Count() : 0;
                if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Number of network nodes found: {0}, entire tree found: {1}", numberOfNodes, discoveryCompleteReceived);
                
                if (!discoveryCompleteReceived && NetworkNodeTreeDictionary.TryGetValue(RootNodeAddress, out var addresses))
                {
                    var addressesToBeManuallyPinged = addresses.Where(address => !DiscoveredNetworkNodes.ContainsKey(address)); 
                        
                    if (Log.CheckLogLevel(LogLevel.Error)) Log.Write(LogLevel.Error, "Manually pinging addresses for connected devices: {0}", addressesToBeManuallyPinged.ItemsToString());

                    if (NetworkNodeTree is not null)
                    {
                        foreach (var address in addressesToBeManuallyPinged)
                        {
                            await ScanRangeForNetworkNodesAsync(address, address);
                            if (DiscoveredNetworkNodes.TryGetValue(address, out var networkNode))
                            {
                                if (Log.CheckLogLevel(LogLevel.Error)) Log.Write(LogLevel.Error, "Adding ping discovered network node with address {0} to root node. This can potentially not be the correct tree structrure.", address);
                                NetworkNodeTree.AddChild(new TreeNode<NetworkNode>(networkNode));    
                            }
                        }
                    }
                }
            }
            else
            {
                // Ok, power off fallback doesn't work. We must assume p-connection as fallback.
                if (Log.CheckLogLevel(LogLevel.Error)) Log.Write(LogLevel.Error, "Could not get address. Build network node tree using ping fallback.");
                // Send generic request to all devices.
                // Set to client address to 4 because we will build a network node tree that only contains the direct connection to client from ping.
                // If there are p-connections after this connection we will not know beacuse we don't send discovery request in this case.
                Address = 0x0004;
                await CreateNetworkNodeTreePingFallbackAsync();
            }
        }

        CreateSensorModulesFromDiscoveredNetworkNodes();

        if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Number of connected sensor modules: {0}", ConnectedSensorModules.Count);

        foreach (var connectedSensorModule in ConnectedSensorModules.Values)
        {
            await connectedSensorModule.InitializeSensorModuleAsync();
            if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Initialized sensor module {0}", connectedSensorModule.Name);
        }

        var initializationSuccess = ConnectedSensorModules.Count > 0;
        if (initializationSuccess && Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, "Successfully initialized {0} ({1})", nameof(BrameNiaNetworkClient), Name);
        return !NetworkNodeTreeDictionary.IsEmpty;
    }

    /// <summary>
    ///     Parent node is the node that is directly connected to the specified address, 
    ///     in the direction of the network client.
    /// </summary>
    /// <param name="address">Address to retrieve parent node for</param>
    internal ISensorModule? GetSensorModuleParentFromAddress(ushort address)
    {
        if (address == RootNodeAddress)
        {
            if (Log.CheckLogLevel(LogLevel.Error)) Log.Write(LogLevel.Error, "Tried to find parent node of the root node.");
            return null;
        }

        if (NetworkNodeTree is null)
        {
            if (Log.CheckLogLevel(LogLevel.Error)) Log.Write(LogLevel.Error, "NetworkNodeTree is NULL, cannot find parent node for address {0}.", address);
            return null;
        }
        
        var parentAddress = NetworkNodeTree
            .Where(treeNode => treeNode.Item.NetworkAddress == address)
            .Select(networkNode => networkNode.Parent.Item.NetworkAddress)
            .FirstOrDefault();

        if (parentAddress == 0)
        {
            if (Log.CheckLogLevel(LogLevel.Error)) Log.Write(LogLevel.Error, "Could not find parent node for address {0}.", address);
            return null;
        }

        return ConnectedSensorModules[parentAddress];
    }

    /// <summary>
    ///     Creates sensor modules from the discovered network nodes.
    /// </summary>
    public void CreateSensorModulesFromDiscoveredNetworkNodes()
    {
        foreach (var networkNode in DiscoveredNetworkNodes.Values)
        {
            var sensorModuleExists = ConnectedSensorModules.TryGetValue(networkNode.NetworkAddress, out var sensorModule);
            if (sensorModuleExists) continue;

            var newSensorModule = new SensorModule(networkNode);
            ConnectedSensorModules.Add(networkNode.NetworkAddress, newSensorModule);
        }
    }

    public Packet CreateApplicationRequestPacket(ushort destinationAddress, byte[] data, ushort requestId)
    {
        return PacketGenerator.CreatePacket(
            PacketHandler.GetNextPacketSentCount(destinationAddress),
            Address,
            destinationAddress,
            PacketType.ApplicationData,
            data.Concat(BitConverter.GetBytes(requestId)).ToArray());
    }

    public async Task<NetworkClientSnapshot> CreateSnapshotAsync(IProgress<double>? progress = null)
    {
        var snapshot = new NetworkClientSnapshot
        {
            SensorModuleSnapshots = [],
            NetworkTree = []
        };

        var currentSensorModuleIndex = 0;
        foreach (var sensorModuleKeyValuePair in ConnectedSensorModules)
        {
            var progressReporter = new RelayProgress<double>(
                progressReport => (currentSensorModuleIndex + progressReport) / ConnectedSensorModules.Count, progress);

            snapshot.SensorModuleSnapshots.Add(await sensorModuleKeyValuePair.Value.CreateSnapshotAsync(progressReporter));
            currentSensorModuleIndex++;
        }

        foreach (var treeNode in NetworkNodeTree!)
        {
            if (treeNode.Children.Count <= 0 && !treeNode.Item.IsRootNode) continue;

            var networkTreeNode = new NetworkTreeSnapshotNode { NetworkAddress = treeNode.Item.NetworkAddress };

            if (treeNode.Item.IsRootNode)
            {
                networkTreeNode.IsRootNode = treeNode.Item.IsRootNode;
            }

            networkTreeNode.ChildNetworkAddresses = new List<ushort>();
            foreach (var childTreeNode in treeNode.Children)
            {
                networkTreeNode.ChildNetworkAddresses.Add(childTreeNode.Item.NetworkAddress);
            }

            snapshot.NetworkTree.Add(networkTreeNode);
        }

        snapshot.TimeCreated = DateTime.UtcNow;

        return snapshot;
    }

    public async Task<SnapshotRestoreResult> RestoreSnapshotAsync(NetworkClientSnapshot snapshot, Progress<double> progress, CancellationToken cancellationToken = default)
    {
        var currentSensorModuleIndex = 0;
        var progressReporter = new RelayProgress<double>(progressReport => 
            (currentSensorModuleIndex + progressReport) / ConnectedSensorModules.Count, progress);

        var sensorModulesToRestore = new List<(ISensorModule sensorModule, SensorModuleSnapshot? sensorModuleSnapshot)>();

        (ISensorModule sensorModule, SensorModuleSnapshot? sensorModuleSnapshot) rootNode = default;
        foreach (var sensorModule in ConnectedSensorModules.Values.OrderBy(sm => sm.IsRootNode))
        {
            var sensorModuleSnapshot = snapshot.GetSensorModuleSnapshot(sensorModule);
            if (sensorModuleSnapshot is null)
            {
                // This means that a sensor module is connected to this device but the snapshot does not contain a snapshot of this certain sensor module
                // The restore process cannot continue without a matching snapshot.
                return SnapshotRestoreResult.ErrorNoCompatibleSensorModuleFound;
            }

            if (sensorModule.IsRootNode)
            {
                rootNode = (sensorModule, sensorModuleSnapshot); // We must store the root node separatly and restore it last, since it needs to be powered external when restoring firmware to any child node
                continue;
            }

            sensorModulesToRestore.Add((sensorModule, sensorModuleSnapshot));
        }

        if (rootNode.sensorModule is not null) sensorModulesToRestore.Add(rootNode); // Add the root node last of them all, so that we are ensureded that we can use external power on child nodes when restoring firmware of child nodes

        foreach (var sensorModule in sensorModulesToRestore)
        {
            var result = await sensorModule.sensorModule.RestoreSnapshotAsync(sensorModule.sensorModuleSnapshot, cancellationToken, progressReporter);
            if (result != SnapshotRestoreResult.Ok) return result;

            await Task.Delay(1000, cancellationToken);

            if (!sensorModule.sensorModule.IsRootNode && sensorModule.sensorModule.SpecificSensorModule is IFirmwareUpdateIsp)
            {
                var rootNetworkNode = rootNode.sensorModule?.SpecificSensorModule as IParentNode;
                if (rootNetworkNode is not null)
                {
                    var externalPowerStatus = await rootNetworkNode.TurnOffExternalPowerAsync();
                    if (externalPowerStatus == TemperatureOpenExternalPowerRequest.PowerStatus.Disabled)
                    {
                        await Task.Delay(100, cancellationToken);
                        await rootNetworkNode.TurnOnExternalPowerAsync();
                        await Task.Delay(1000, cancellationToken);
                    }
                }
            }

            currentSensorModuleIndex++;
        }

        return SnapshotRestoreResult.Ok;
    }

    public ISensorModule? GetRootSensorModule()
    {
        if (ConnectedSensorModules.TryGetValue(RootNodeAddress, out var rootSensorModule))
        {
            return rootSensorModule;
        }

        return null;
    }

    /// <summary>
    ///     Given a discovered network node from the network client,
    ///     return the sensor module located at that network address.
    /// </summary>
    public ISensorModule? GetSensorModuleFromNetworkNode(NetworkNode networkNode)
    {
        if (ConnectedSensorModules.TryGetValue(networkNode.NetworkAddress, out var sensorModule))
        {
            return sensorModule;
        }

        return null;
    }

    public void AddMetadataToDataModel(BrameNiaDataModel dataModel)
    {
        dataModel.Tool.RootNodeAddress = RootNodeAddress;
        dataModel.Tool.Electronics = new List<ElectronicMetadata>();

        foreach (var sensorModule in ConnectedSensorModules.Values)
        {
            var metadata = new ElectronicMetadata()
            {
                FirmwareVersion = sensorModule.Information.FirmwareVersion.Version,
                Blob = sensorModule.Blob.Container,
                DeviceId = sensorModule.Information.GUID.ToString(),
                ElectronicType = sensorModule.Information.DeviceType,
                HardwareVersion = sensorModule.Information.HardwareVersion.ToString(),
                ChildNodeAddresses = sensorModule.BrameNiaClient.GetChildAddressesFromNetworkAddress(sensorModule.NetworkAddress).Select(ca => (int)ca).ToArray(),
                NetworkAddress = sensorModule.NetworkAddress,
                StartStreamParameters = sensorModule.SpecificSensorModule.GetStartStreamParametersBytes(),
            };

            dataModel.Tool.Electronics.Add(metadata);
        }
    }

    /// <summary>
    ///     Scan network for connected network nodes. If address is a p-connection, the network node 
    ///     must be found either through discovery or ping. Besided this exception, only addresses from 
    ///     the network client's associated network node tree is considered. Otherwise, logic for this
    ///     has to be implemented
    /// </summary>
    private bool ShouldAddressBeAdded(ushort address)
    {
        // Always discovery network node found in network node tree.
        // If address is a p-connction, discovery is not possible, so manual pinging is required
        // if address does not exist in the discovered network nodes
        return !DiscoveredNetworkNodes.ContainsKey(address);       
    }

    /// <summary>
    ///     Build the network node tree using a ping fallback. 
    ///     This will be called if client does not have an adress.
    /// </summary>
    private async Task CreateNetworkNodeTreePingFallbackAsync()
    {
        byte powerStatus = 0x01;
        // Send generic request to devices.
        var onRequestData = new byte[] {0x09, powerStatus}; // Lock power
        var offRequestData = new byte[] {0x0A, powerStatus};
        ushort rootNodeAddress = 0x0003;

        var onRequestPacket = CreateApplicationRequestPacket(rootNodeAddress, onRequestData, 0);
        PacketHandler?.SendPacket(onRequestPacket);

        var offPacket = CreateApplicationRequestPacket(rootNodeAddress, offRequestData, 0);
        PacketHandler?.SendPacket(offPacket);
        // Wait for pings and power mode responses
        await Task.Delay(2000);

        // Scan to find the previously pinged sensor modules. Note: This could include network nodes that don't have any connected sensor modules
        await ScanRangeForNetworkNodesAsync(1, 3);

        if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "After Scanning, power {1}, DiscoveredNetworkNodes: {0}", DiscoveredNetworkNodes.Count, powerStatus == 1 ? "on" : "off");

        if (DiscoveredNetworkNodes.TryGetValue(0x0003, out var networkNode1))
        {
            networkNode1.IsRootNode = true;
            NetworkNodeTree = new TreeNode<NetworkNode>(networkNode1);
            RootNodeAddress = 0x0003;

            if (DiscoveredNetworkNodes.TryGetValue(0x0001, out var networkNode2))
            {
                NetworkNodeTree.AddChild(new TreeNode<NetworkNode>(networkNode2));
            }

            if (DiscoveredNetworkNodes.TryGetValue(0x0002, out var networkNode3))
            {
                NetworkNodeTree.AddChild(new TreeNode<NetworkNode>(networkNode3));
            }
        }
    }
}
