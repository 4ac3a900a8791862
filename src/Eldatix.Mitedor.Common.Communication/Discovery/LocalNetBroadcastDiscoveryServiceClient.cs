/*
 * Finds services on the local IPv4 networks by sending a protobuf-serialized DiscoveryRequest as a
 * UDP broadcast from each IPv4 address of every interface that is up and supports multicast, to
 * the server's DefaultPortNumber. Each socket then receives replies in a callback loop that
 * deserializes DiscoveryResponse packets, replaces a wildcard host in the service URI with the
 * sender's address, and adds the result to a shared list under a lock. After the timeout, all
 * sockets are closed, which ends the loops, and a copy of the list is returned.
 */
namespace Eldatix.Mitedor.Common.Communication.Discovery
{
    using ProtoBuf;
    using Eldatix.Mitedor.Common.Logging;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading.Tasks;

    /// <summary>
    /// Local network broadcast implementation of <see cref="IDiscoveryServiceClient"/>
    /// </summary>
    public class LocalNetBroadcastDiscoveryServiceClient : IDiscoveryServiceClient
    {
        /// <summary>
        /// Discover compatible services in local network of the connected device
        /// </summary>
        /// <param name="timeout">Time to wait for service responses</param>
        /// <param name="serviceTypes">Types of services to discover</param>
        /// <returns><see cref="Task"/> with enumerable discovery service response items</returns>
        public async Task<IEnumerable<ServiceInformation>> DiscoverServicesAsync(TimeSpan timeout, params Guid[] serviceTypes)
        {
            // Receive callbacks run on other threads and fill this list while the method waits, so
            // every access to it takes a lock on the list itself.
            var discoveryResponses = new List<ServiceInformation>();
            // Every socket created is kept here so all of them can be closed after the wait;
            // closing is what stops each socket's receive loop.
            var udpClients = new List<UdpClient>();

            // If no interface passes this filter, nothing is sent and an empty list is returned
            // once the delay has passed.
            var validNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.SupportsMulticast)
                .ToList();

            foreach (var networkInterface in validNetworkInterfaces)
            {
                var ipProperties = networkInterface.GetIPProperties();
                // Only IPv4 addresses are used because the request is sent to the IPv4 limited
                // broadcast address.
                var ipAddresses = ipProperties.UnicastAddresses.Where(ipa => ipa.Address.AddressFamily == AddressFamily.InterNetwork).ToList();

                foreach (var ipAddress in ipAddresses)
                {
                    IAsyncResult receiveResult;

                    // Port 0 lets the operating system choose a free local port, while the address
                    // binds the socket to this particular interface address.
                    var localEndPoint = new IPEndPoint(ipAddress.Address, 0);
                    var udpClient = new UdpClient(localEndPoint);
                    udpClients.Add(udpClient);
                    udpClient.EnableBroadcast = true;

                    // Each address gets its own request and RequestId; calling with no service
                    // types sends an empty type list.
                    var discoveryRequest = new DiscoveryRequest
                    {
                        DiscoveryDeviceTypes = serviceTypes.ToList(),
                        CurrentDateTime = DateTime.UtcNow,
                        RequestId = Guid.NewGuid()
                    };

                    var broadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, LocalNetBroadcastDiscoveryServiceServer.DefaultPortNumber);

                    //// Sends the service discovery broadcast
                    using (var requestStream = new MemoryStream())
                    {
                        Serializer.Serialize(requestStream, discoveryRequest);

                        var packet = requestStream.ToArray();

                        await udpClient.SendAsync(packet, packet.Length, broadcastEndPoint);

                        //// Listening for service discovery responses
                        StartListening();
                    }

                    // The local functions capture the udpClient of the current iteration, so each
                    // socket's loop restarts receiving on its own socket.
                    void StartListening()
                    {
                        try
                        {
                            // Once the socket has been closed, BeginReceive throws
                            // ObjectDisposedException; swallowing it is how the loop ends quietly.
                            receiveResult = udpClient.BeginReceive(ReceiveResponses, null);
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }

                    void ReceiveResponses(IAsyncResult ar)
                    {
                        try
                        {
                            // EndReceive overwrites this with the sender's endpoint, which is used
                            // below to fix the service address.
                            var source = new IPEndPoint(IPAddress.Any, 0);

                            var data = udpClient.EndReceive(ar, ref source);

                            using (var responseStream = new MemoryStream(data))
                            {
                                var discoveryResponse = Serializer.Deserialize<DiscoveryResponse>(responseStream);

                                if (Log.CheckLogLevel(LogLevel.Debug))
                                {
                                    Log.Write(LogLevel.Debug, "Received valid discovery response packet from {0}", source);
                                }

                                // If the host address was not included, fix the service URI with correct address
                                if (IPAddress.TryParse(discoveryResponse.ServiceUri.Host, out IPAddress hostAddress))
                                {
                                    if (IPAddress.Any.Equals(hostAddress) || IPAddress.IPv6Any.Equals(hostAddress))
                                    {
                                        var uriBuilder = new UriBuilder(discoveryResponse.ServiceUri)
                                        {
                                            Host = source.Address.ToString()
                                        };
                                        discoveryResponse.ServiceUri = uriBuilder.Uri;
                                    }
                                }

                                lock (discoveryResponses)
                                {
                                    // A missing ServiceType or ServiceId is stored as the default
                                    // value of its type.
                                    discoveryResponses.Add(
                                        new ServiceInformation(discoveryResponse.ServiceUri, discoveryResponse.ServiceType.GetValueOrDefault(), discoveryResponse.ServiceId.GetValueOrDefault(), discoveryResponse.Description));
                                }
                            }
                        }
                        catch (ProtoException ex)
                        {
                            // A malformed packet only gets logged, and listening continues for
                            // further responses on the same socket.
                            if (Log.CheckLogLevel(LogLevel.Warning))
                            {
                                Log.Write(LogLevel.Warning, "Client: Failed to deserialize incoming data: {0}", ex.Message);
                            }
                        }
                        catch (SocketException ex)
                        {
                            if (Log.CheckLogLevel(LogLevel.Warning))
                            {
                                Log.Write(LogLevel.Warning, "Client: Failed to receive or send service discovery packet: {0}", ex.Message);
                            }
                        }
                        catch (ObjectDisposedException ex)
                        {
                            if (Log.CheckLogLevel(LogLevel.Warning))
                            {
                                Log.Write(LogLevel.Warning, "Client: Object disposed trying to receive or send service discovery packet: {0}", ex.Message);
                            }

                            // A disposed socket means the wait is over and the socket was closed,
                            // so this returns without restarting the receive loop.
                            return;
                        }
                        catch (InvalidOperationException ex)
                        {
                            if (Log.CheckLogLevel(LogLevel.Warning))
                            {
                                Log.Write(LogLevel.Warning, "Client: Invalid operation trying to receive or send service discovery packet: {0}", ex.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Log.CheckLogLevel(LogLevel.Warning))
                            {
                                Log.Write(LogLevel.Warning, "Client: Error receive or send service discovery packet: {0}", ex.Message);
                            }
                        }

                        // Every outcome except disposal re-arms the receive, so one socket can
                        // collect any number of responses until it is closed.
                        StartListening();
                    }
                }
            }

            // The timeout starts only after all broadcasts have been sent; responses arriving
            // after it are lost.
            await Task.Delay(timeout);

            foreach (var client in udpClients)
            {
                // Closing ends the pending receive with an exception, and either the disposed
                // branch returns or the restart fails in StartListening, so no loop outlives the
                // method.
                client.Close();
            }

            lock (discoveryResponses)
            {
                // The copy is taken under the lock because a callback may still be adding an entry
                // while the sockets close.
                return discoveryResponses.ToList();
            }
        }
    }
}
