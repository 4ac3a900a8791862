/*
 * Implements one client on a packet network: it learns its own address, maps which nodes report
 * which neighbours, pings nodes and, when it acts as address provider, hands out addresses to
 * other clients. All incoming traffic arrives through the packet handler's PacketReceived event
 * and is routed by packet type. Each routed reply wakes the async method waiting for it through a
 * SemaphoreSlim with a maximum count of one. DiscoveredNetworkNodes, keyed by network address, is
 * shared by the receive path, the range scan and address assignment. A successful GetAddressAsync
 * is what sets RootNodeAddress, and DiscoverNetworkNodeTreeAsync returns false until that address
 * is set.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Collections;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin;

public class NetworkClient
{
	public string? Name { get; set; }

	public ushort Address { get; set; }

	public bool IsAddressProvider { get; set; }

	public ObservableConcurrentDictionary<ushort, NetworkNode> DiscoveredNetworkNodes { get; } = [];

	/// <summary>
	/// Maps the address of each node that answered a connected-devices request to the addresses it
	/// listed. Repeated answers from one node are merged into a single entry rather than replacing
	/// it.
	/// </summary>
	protected ConcurrentDictionary<ushort, ushort[]> NetworkNodeTreeDictionary { get; } = [];

	public StreamPacketHandler? PacketHandler
	{
		get => _PacketHandler;
		// Detaches from the previous handler before storing the new one, so a replaced handler no
		// longer feeds packets into this client. Assigning null only detaches.
		set
		{
			if (_PacketHandler is not null)
			{
				_PacketHandler.PacketReceived -= PacketHandler_PacketReceived;
			}

			_PacketHandler = value;

			if (value is not null)
			{
				value.PacketReceived += PacketHandler_PacketReceived;
			}
		}
	}

	private StreamPacketHandler? _PacketHandler;

	public ushort RootNodeAddress { get; protected set; }

	#region GetAddress
	/// <summary>
	/// Outstanding pings keyed by their 16-bit ping id, so an incoming Ping packet can be matched
	/// to the request waiting for it.
	/// </summary>
	private readonly ConcurrentDictionary<ushort, PingRequest> _pingRequests = [];

		#region Static helpers

		/// <summary>
		/// Sent as the payload of every address request; an AddressResponse is adopted only when it
		/// carries this same GUID.
		/// </summary>
		private static readonly Guid ClientGuid = Guid.Parse("b2e47155-4a28-45e1-a747-6465765f795f");

	#endregion Static helpers

	/// <summary>
	/// Broadcasts an address request and waits up to 2000 ms for the AddressResponse branch to
	/// release the semaphore. If nothing arrives, it broadcasts again and waits up to 2500 ms more.
	/// It returns true once Address and RootNodeAddress have been set from a response.
	/// </summary>
	public async Task<bool> GetAddressAsync()
	{
		BroadcastAddressRequest();

		var incoming = await _GetAddressResetEvent.WaitAsync(2000).ConfigureAwait(false);

		if (!incoming)
		{
			if (Log.CheckLogLevel(LogLevel.Debug))
			{
				Log.Write(LogLevel.Debug, "Address request timed out (2 s), will try again (2.5 s)");
			}

			BroadcastAddressRequest();

			incoming = await _GetAddressResetEvent.WaitAsync(2500).ConfigureAwait(false);
		}

		return incoming;
	}

	private readonly SemaphoreSlim _GetAddressResetEvent = new(initialCount: 0, maxCount: 1);

	#endregion GetAddress

	#region Network node discovery

	public TreeNode<NetworkNode>? NetworkNodeTree { get; set; }

	/// <summary>
	/// Drops the built tree and the neighbour map but keeps DiscoveredNetworkNodes.
	/// </summary>
	public void ClearNetworkNodeTree()
	{
		NetworkNodeTree = null;
		NetworkNodeTreeDictionary.Clear();
	}

	/// <summary>
	/// Returns false at once while no root address is known. Otherwise it broadcasts a
	/// connected-devices request and waits until HandleConnectedDevicesResponse signals that every
	/// child of the root has answered, or until the timeout expires. The tree is built either way,
	/// one level deep: the root and those of its listed children already present in
	/// DiscoveredNetworkNodes.
	/// </summary>
	public async Task<bool> DiscoverNetworkNodeTreeAsync(int timeoutMilliseconds = 2000)
	{
		if (RootNodeAddress == 0)
		{
			return false;
		}

		ClearNetworkNodeTree();

		// Takes any release left over from an earlier run without blocking, so the wait below can
		// only be ended by responses to this broadcast.
		_DiscoverNetworkNodeTreeResetEvent.Wait(0);

		BroadcastConnectedDevicesRequest();

		var incoming = await _DiscoverNetworkNodeTreeResetEvent.WaitAsync(timeoutMilliseconds).ConfigureAwait(false);

		if (DiscoveredNetworkNodes.TryGetValue(RootNodeAddress, out var rootNetworkNode))
		{
			rootNetworkNode.IsRootNode = true;
			NetworkNodeTree = new TreeNode<NetworkNode>(rootNetworkNode);

			if (NetworkNodeTreeDictionary.TryGetValue(RootNodeAddress, out var rootDevices))
			{
				foreach (var address in rootDevices)
				{
					if (DiscoveredNetworkNodes.TryGetValue(address, out var networkNode))
					{
						NetworkNodeTree.AddChild(networkNode);
					}
				}
			}
		}

		return incoming;
	}

	private void HandleConnectedDevicesResponse(ushort sourceAddress, ushort[] connectedDevices)
	{
		// We have old devices from this address, merge it from incoming
		if (NetworkNodeTreeDictionary.TryGetValue(sourceAddress, out var oldDevices))
		{
			if (Log.CheckLogLevel(LogLevel.Debug))
			{
				Log.Write(LogLevel.Debug, "ConnectedDeviceResponse old values from device with address: {0} - {1}", sourceAddress, oldDevices.ItemsToString());
			}

			// Union drops duplicates, so a node reported twice is stored once.
			var mergedDevices = connectedDevices.Union(oldDevices).ToArray();

			NetworkNodeTreeDictionary[sourceAddress] = mergedDevices;

			if (Log.CheckLogLevel(LogLevel.Debug))
			{
				Log.Write(LogLevel.Debug, "ConnectedDeviceResponse new values after merge on device with address: {0} - {1}", sourceAddress, mergedDevices.ItemsToString());
			}
		}
		// No existing values, add the newly discovered devices
		else if (NetworkNodeTreeDictionary.TryAdd(sourceAddress, connectedDevices))
		{
			if (Log.CheckLogLevel(LogLevel.Debug))
			{
				Log.Write(LogLevel.Debug, "ConnectedDeviceResponse add new values on device with address: {0} - {1}", sourceAddress, connectedDevices.ItemsToString());
			}
		}

		// Completion is judged only against the root's direct children. For example, if root 1
		// lists [4, 7], the map keys are {1}, so 4 and 7 remain; once 4 and 7 have both answered,
		// the remaining set is empty and the waiter is released.
		if (NetworkNodeTreeDictionary.TryGetValue(RootNodeAddress, out var rootDevices))
		{
			var remainingAddressesToDiscover = rootDevices.Except(NetworkNodeTreeDictionary.Keys);

			if (Log.CheckLogLevel(LogLevel.Debug))
			{
				Log.Write(LogLevel.Debug, remainingAddressesToDiscover.ToArray().ItemsToString(" "));
			}

			// The CurrentCount check keeps Release from exceeding the maximum count of one when
			// further responses arrive after completion.
			if (!remainingAddressesToDiscover.Any() && _DiscoverNetworkNodeTreeResetEvent.CurrentCount == 0)
			{
				_DiscoverNetworkNodeTreeResetEvent.Release();
			}
		}
	}

	private readonly SemaphoreSlim _DiscoverNetworkNodeTreeResetEvent = new(initialCount: 0, maxCount: 1);

	#endregion Network node discovery

	/// <summary>
	/// Registers the node only if none exists at that address. Otherwise the already stored node is
	/// returned unchanged and the new one is discarded.
	/// </summary>
	public NetworkNode ForceDiscoverNetworkNode(ushort nodeAddress, bool isRootNode = false)
	{
		var node = new NetworkNode(this)
		{
			State = NetworkNodeState.ForceDiscovered,
			NetworkAddress = nodeAddress,
			IsRootNode = isRootNode,
			Name = "Force discovered network node"
		};

		if (DiscoveredNetworkNodes.TryAdd(nodeAddress, node))
		{
			return node;
		}

		if (DiscoveredNetworkNodes.TryGetValue(nodeAddress, out var networkNode))
		{
			return networkNode;
		}

		// Reached only if the address was removed between the failed add and the lookup.
		return node;
	}

	#region Packet handling

	/// <summary>
	/// Unknown senders are handled first. A non-reserved source address is registered as a node
	/// discovered from traffic. A reserved source that sends a 16-byte address request to a
	/// provider is registered under the address it will be assigned. Any other unknown sender is
	/// logged and its packet dropped.
	/// </summary>
	private void PacketHandler_PacketReceived(object? sender, PacketReceivedEventArgs e)
	{
		var newDeviceOnThisDevice = false;

		if (!DiscoveredNetworkNodes.TryGetValue(e.Packet.Header.Source, out var networkDevice))
		{
			if (!ReservedAddresses.CheckIfAddressReserved(e.Packet.Header.Source))
			{
				newDeviceOnThisDevice = true;

				var syntheticNetworkInterface = new NetworkNode(this)
				{
					State = NetworkNodeState.IncomingPacketDiscovered,
					NetworkAddress = e.Packet.Header.Source
				};

				if (DiscoveredNetworkNodes.TryAdd(e.Packet.Header.Source, syntheticNetworkInterface))
				{
					networkDevice = syntheticNetworkInterface;

					if (Log.CheckLogLevel(LogLevel.Debug))
					{
						Log.Write(LogLevel.Debug, "Discovered network node from incoming packet with source address: {0}", syntheticNetworkInterface.NetworkAddress);
					}
				}
			}
			else if (e.Packet.Header.PacketType == PacketType.AddressRequest && IsAddressProvider && e.Packet.Data.Length == 16)
			{
				// Registering the node with its DeviceGuid here means the second
				// TryGetAddressForGuid call in the AddressRequest case finds this node. It
				// therefore answers with the same address instead of computing the next one again.
				var guid = new Guid(e.Packet.Data);

				if (TryGetAddressForGuid(guid, out var address))
				{
					newDeviceOnThisDevice = true;

					var syntheticNetworkInterface = new NetworkNode(this)
					{
						State = NetworkNodeState.IncomingPacketDiscovered,
						NetworkAddress = address,
						DeviceGuid = guid
					};

					if (DiscoveredNetworkNodes.TryAdd(address, syntheticNetworkInterface))
					{
						networkDevice = syntheticNetworkInterface;

						if (Log.CheckLogLevel(LogLevel.Debug))
						{
							Log.Write(LogLevel.Debug, "Discovered network node from incoming address request.");
						}
					}
				}
			}
			else
			{
				if (Log.CheckLogLevel(LogLevel.Debug))
				{
					Log.Write(LogLevel.Debug, "Received packet with unknown origin. Source address: {0}, Destination address: {1}, Packet type: {2}", e.Packet.Header.Source, e.Packet.Header.Destination, e.Packet.Header.PacketType);
				}

				return;
			}
		}

		switch (e.Packet.Header.PacketType)
		{
			case PacketType.AddressRequest:
			{
				if (IsAddressProvider && e.Packet.Data.Length == 16)
				{
					var guid = new Guid(e.Packet.Data);

					if (TryGetAddressForGuid(guid, out var address))
					{
						// The payload is the 16 GUID bytes followed by the two address bytes in
						// BitConverter's byte order. The AddressResponse branch reads back this
						// 18-byte layout.
						SendPacket(
							e.Packet.Header.Source,
							PacketType.AddressResponse,
							guid.ToByteArray().Concat(BitConverter.GetBytes(address)));
					}
				}
			}
			break;

			case PacketType.AddressResponse:
			{
				if (e.Packet.Data.Length < 16 + sizeof(ushort))
				{
					break;
				}

				var guid = new Guid(e.Packet.Data.SubArray(0, 16));
				var address = BitConverter.ToUInt16(e.Packet.Data, 16);

				// Responses meant for other clients share the broadcast and are ignored. The
				// sender of a matching response becomes the root node.
				if (guid == ClientGuid)
				{
					Address = address;

					RootNodeAddress = e.Packet.Header.Source;

					// Release the reset event
					_GetAddressResetEvent.Release();
				}
			}
			break;

			// Ping packets are treated here as replies: the first two bytes are the ping id of a
			// request this client sent. No reply is sent for unknown ids.
			case PacketType.Ping:
			{
				if (e.Packet.Data.Length < sizeof(ushort))
				{
					break;
				}

				var pingReceivedTime = e.Packet.ReceivedTime;
				var pingRequestId = BitConverter.ToUInt16(e.Packet.Data, 0);
				if (_pingRequests.TryGetValue(pingRequestId, out var pingRequest))
				{
					if (pingRequest.RemoteAddress == e.Packet.Header.Source)
					{
						// Round-trip time is measured from the request's SentTime to the packet's
						// ReceivedTime.
						var time = pingReceivedTime - pingRequest.SentTime;
						var pingResponse = new PingResponse
						{
							SentRequest = pingRequest,
							ResponseTime = time,
							ReceivedTime = pingReceivedTime,
							ReceivedPacket = e.Packet
						};

						pingRequest.ReceivedResponse = pingResponse;

						pingRequest.Waiter.Release();

						if (Log.CheckLogLevel(LogLevel.Debug))
						{
							Log.Write(LogLevel.Debug, "Ping response from {0}: {1}ms, PingID:{2}", e.Packet.Header.Source, time.TotalMilliseconds.ToString("F3"), pingRequestId);
						}

						if (Log.CheckLogLevel(LogLevel.Debug))
						{
							Log.Write(LogLevel.Debug, $"{e.Packet.Header.Source};{time.TotalMilliseconds:F3}");
						}

						// A node first seen through this reply is promoted from
						// IncomingPacketDiscovered to PingDiscovered.
						if (newDeviceOnThisDevice)
						{
							networkDevice.State = NetworkNodeState.PingDiscovered;
						}
					}
					else
					{
						// A reply with a known id but from a different address still ends the
						// wait, but the request is reported as a timeout.
						var pingResponse = new PingResponse
						{
							SentRequest = pingRequest,
							IsTimeout = true,
							ReceivedTime = pingReceivedTime,
							ReceivedPacket = e.Packet
						};

						pingRequest.ReceivedResponse = pingResponse;

						pingRequest.Waiter.Release();
					}
				}
				else if (Log.CheckLogLevel(LogLevel.Debug))
				{
					Log.Write(LogLevel.Debug, "Received ping request we do not answer to, from {0} with ping id: {1}", e.Packet.Header.Source, pingRequestId);
				}
			}
			break;

			case PacketType.ApplicationData:
			{
				HandleApplicationData(e.Packet);
			}
			break;

			case PacketType.ConnectedDevicesRequest:
			{
				// Answers with an empty ConnectedDevicesResponse.
				SendPacket(e.Packet.Header.Source, PacketType.ConnectedDevicesResponse);
			}
			break;

			case PacketType.ConnectedDevicesResponse:
			{
				// The count comes from the header, but the loop below also stops at the end of the
				// actual data. For example, a DataLength of 6 gives 3 addresses, but a 4-byte
				// payload yields only 2.
				var addressesCount = e.Packet.Header.DataLength / Marshal.SizeOf<ushort>();
				var addresses = new List<ushort>(addressesCount);

				using (var ms = new MemoryStream(e.Packet.Data))
				using (var br = new BinaryReader(ms))
				{
					for (var i = 0; i < addressesCount && ms.Position + sizeof(ushort) <= ms.Length; i++)
					{
						addresses.Add(br.ReadUInt16());
					}
				}

				HandleConnectedDevicesResponse(e.Packet.Header.Source, addresses.ToArray());
			}
			break;
		}
	}

	/// <summary>
	/// Extension point for application payloads; the base class ignores them.
	/// </summary>
	protected virtual void HandleApplicationData(Packet packet)
	{ }

	#endregion Packet handling

	#region Ping

	private readonly object _pingIdLock = new();

	/// <summary>
	/// The checks exclude 0 and 65535, and rangeTo in particular, so the ushort loop counter cannot
	/// wrap around and loop forever. Every ping task is created up front, and the semaphore limits
	/// how many are in flight at once. Results are handled in completion order: a timeout removes
	/// the node, and a reply adds it as PingDiscovered if it is not already known.
	/// </summary>
	public async Task ScanRangeForNetworkNodesAsync(ushort rangeFrom, ushort rangeTo, int numberOfConcurrentRequests = 5)
	{
		if (rangeFrom == 0 || rangeFrom == 65535)
		{
			throw new Exception($"{nameof(rangeFrom)} can not be {(ushort)0} or {(ushort)65535}. Value was {rangeFrom}.");
		}

		if (rangeTo == 0 || rangeTo == 65535)
		{
			throw new Exception($"{nameof(rangeTo)} can not be {(ushort)0} or {(ushort)65535}. Value was {rangeTo}.");
		}

		if (rangeFrom > rangeTo)
		{
			throw new Exception($"{nameof(rangeFrom)}({rangeFrom}) must be lower than or equal to {nameof(rangeTo)}({rangeTo}) .");
		}

		var pingTasks = new List<Task<PingResponse>>();
		using var semaphore = new SemaphoreSlim(numberOfConcurrentRequests);

		for (ushort address = rangeFrom; address <= rangeTo; address++)
		{
			pingTasks.Add(SendPingTask(address, semaphore));
		}

		while (pingTasks.Count > 0)
		{
			var response = await Task.WhenAny(pingTasks).ConfigureAwait(false);
			var pingResponse = await response.ConfigureAwait(false);

			if (pingResponse.IsTimeout)
			{
				if (DiscoveredNetworkNodes.TryRemove(pingResponse.SentRequest.RemoteAddress, out var networkNode))
				{
					if (Log.CheckLogLevel(LogLevel.Debug))
					{
						Log.Write(LogLevel.Debug, $"Removed node network from {nameof(DiscoveredNetworkNodes)} with device address {networkNode.NetworkAddress} due to ping timeout in Scan");
					}
				}
			}
			else
			{
				if (!DiscoveredNetworkNodes.ContainsKey(pingResponse.SentRequest.RemoteAddress))
				{
					if (DiscoveredNetworkNodes.TryAdd(pingResponse.SentRequest.RemoteAddress, new NetworkNode(this)
					    {
						    NetworkAddress = pingResponse.SentRequest.RemoteAddress,
						    LastPacketReceived = pingResponse.ReceivedTime,
						    State = NetworkNodeState.PingDiscovered
					    }))
					{
						PacketHandler.Statistics.NetworkNodesStatistics.GetOrAdd(pingResponse.SentRequest.RemoteAddress, new PacketStatistics()).LastPacketReceived = pingResponse.ReceivedTime;

						if (Log.CheckLogLevel(LogLevel.Debug))
						{
							Log.Write(LogLevel.Debug, $"Added new network node to {nameof(DiscoveredNetworkNodes)} with device address {pingResponse.SentRequest.RemoteAddress}");
						}
					}
				}
			}

			pingTasks.Remove(response);
		}
	}

	/// <summary>
	/// Holds one semaphore slot for the whole ping, including its wait for a reply.
	/// </summary>
	private async Task<PingResponse> SendPingTask(ushort address, SemaphoreSlim semaphoreSlim)
	{
		await semaphoreSlim.WaitAsync().ConfigureAwait(false);

		if (Log.CheckLogLevel(LogLevel.Debug))
		{
			Log.Write(LogLevel.Debug, "Send ping to {0}", address);
		}

		var pingResponse = await SendPingAsync(address).ConfigureAwait(false);

		semaphoreSlim.Release();

		return pingResponse;
	}

	/// <summary>
	/// Registers the request under a free id, sends the packet and waits for the Ping branch of the
	/// receive handler to release Waiter. After the timeout it returns a synthetic timeout response
	/// with ResponseTime set to TimeSpan.MaxValue, unless the handler stored a response in the
	/// meantime.
	/// </summary>
	public async Task<PingResponse> SendPingAsync(ushort remoteAddress, NetworkNode? sender = default, int timeoutMilliseconds = 3000)
	{
		var pingRequest = new PingRequest
		{
			RemoteAddress = remoteAddress,
			Waiter = new SemaphoreSlim(initialCount: 0, maxCount: 1),
			Sender = sender
		};

		// Find new unique id
		lock (_pingIdLock)
		{
			_lastPingId++;

			while (_lastPingId < 65535)
			{
				if (_pingRequests.TryAdd(_lastPingId, pingRequest))
				{
					var outgoingPacket = CreatePingPacket(remoteAddress, _lastPingId);

					pingRequest.Id = _lastPingId;
					// SentTime is set before sending, so the measured round trip includes the send
					// itself.
					pingRequest.SentTime = DateTime.UtcNow;
					pingRequest.SentData = outgoingPacket.Data;
					PacketHandler?.SendPacket(outgoingPacket);

					break;
				}

				++_lastPingId;
			}
		}

		if (!await pingRequest.Waiter.WaitAsync(timeoutMilliseconds).ConfigureAwait(false))
		{
			if (pingRequest.ReceivedResponse is null)
			{
				pingRequest.ReceivedResponse = new PingResponse
				{
					SentRequest = pingRequest,
					ResponseTime = TimeSpan.MaxValue,
					IsTimeout = true
				};
			}
		}

		pingRequest.Waiter.Release();

		// Removing the entry frees the id for later pings.
		if (_pingRequests.TryRemove(pingRequest.Id, out var removedPingRequest))
			if (!ReferenceEquals(pingRequest, removedPingRequest))
			{
				removedPingRequest.Waiter.Dispose();
				removedPingRequest.Waiter = null;
			}

		pingRequest.Waiter?.Dispose();

		return pingRequest.ReceivedResponse;
	}

	private ushort _lastPingId;

	#endregion Ping

	#region Packets generators

	/// <summary>
	/// Each packet carries the handler's per-destination sent counter and this client's Address as
	/// its source.
	/// </summary>
	protected Packet CreatePacket(ushort destinationAddress, PacketType packetType, params byte[] data)
		=> PacketGenerator.CreatePacket(PacketHandler.GetNextPacketSentCount(destinationAddress), Address, destinationAddress, packetType, data);

	private Packet CreatePingPacket(ushort destinationAddress, ushort pingId)
		=> CreatePacket(destinationAddress, PacketType.Ping, BitConverter.GetBytes(pingId));

	#endregion Packets generators

	#region Sending packets

	public void SendPacket(ushort destinationAddress, PacketType packetType, params byte[] data)
	{
		PacketHandler?.SendPacket(CreatePacket(destinationAddress, packetType, data));
	}

	public void SendApplicationBytes(ushort destinationAddress, params byte[] data)
	{
		SendPacket(destinationAddress, PacketType.ApplicationData, data);
	}

	#endregion Sending packets

	#region Sending requests

	public void BroadcastAddressRequest()
	{
		// Uses the broadcast address as the source as well as the destination, and a counter of 0.
		var request = PacketGenerator.CreatePacket(0, ReservedAddresses.Broadcast, ReservedAddresses.Broadcast, PacketType.AddressRequest, ClientGuid.ToByteArray());

		PacketHandler?.SendPacket(request);
	}

	public void BroadcastConnectedDevicesRequest()
	{
		// Unlike the address request, this one carries the client's own Address as its source.
		var request = PacketGenerator.CreatePacket(0, Address, ReservedAddresses.Broadcast, PacketType.ConnectedDevicesRequest);

		PacketHandler?.SendPacket(request);
	}

	#endregion Sending requests

	#region Getters

	/// <summary>
	/// Returns null until an address response has set RootNodeAddress and that node is present in
	/// DiscoveredNetworkNodes.
	/// </summary>
	public NetworkNode? GetRootNetworkNode()
	{
		if (DiscoveredNetworkNodes.TryGetValue(RootNodeAddress, out var networkNode))
		{
			return networkNode;
		}

		return null;
	}

	/// <summary>
	/// Returns the stored array itself, or null if that node has not answered a connected-devices
	/// request.
	/// </summary>
	public ushort[]? GetChildAddressesFromNetworkAddress(ushort networkAddress)
	{
		if (NetworkNodeTreeDictionary.TryGetValue(networkAddress, out var networkNodes))
		{
			return networkNodes;
		}

		return null;
	}

	#endregion Getters

	#region DHCP-like

	/// <summary>
	/// A GUID that is already known keeps its address. Otherwise the next address after the highest
	/// of all known node addresses and this client's own is chosen. For example, with nodes {5, 12}
	/// and Address 3, the result is 13 unless 13 is reserved. If the highest address is 65534, the
	/// candidate 65535 is rejected and false is returned.
	/// </summary>
	private bool TryGetAddressForGuid(Guid guid, out ushort address)
	{
		var existingNetworkNode = DiscoveredNetworkNodes.Values.Where(n => n.DeviceGuid == guid).FirstOrDefault();

		if (existingNetworkNode is not null)
		{
			address = existingNetworkNode.NetworkAddress;
			return true;
		}

		// This is only a temporary measure, NOT good enough for reliable iteration through the devices
		var highestAddress = DiscoveredNetworkNodes.Count == 0 ? 0 : DiscoveredNetworkNodes.Keys.Max();

		var biggestAddress = Math.Max(highestAddress, Address);

		var nextAddress = unchecked(biggestAddress + 1);

		if (nextAddress > 0 && nextAddress < 65535 && !ReservedAddresses.CheckIfAddressReserved((ushort)nextAddress))
		{
			address = (ushort)nextAddress;
			return true;
		}

		address = 0;
		return false;
	}

	#endregion DHCP-like

}
