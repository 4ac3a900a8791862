/*
 * Answers discovery broadcasts on a UDP port. The constructor binds a UdpClient on all local
 * addresses and starts an asynchronous receive. Each completed receive deserializes a protobuf
 * DiscoveryRequest and sends one protobuf DiscoveryResponse back to the sender for each registered
 * service whose type the request lists. It then starts the next receive. RegisterService fills the
 * dictionary that the receive callback reads, and RegisteredServices is a read-only view of that
 * same dictionary. Errors while receiving or replying are logged as warnings and listening
 * continues.
 */
namespace Eldatix.Mitedor.Common.Communication.Discovery
{
    using ProtoBuf;
    using Eldatix.Mitedor.Common.Logging;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Local network broadcast implementation of <see cref="IDiscoveryServiceServer"/>
    /// </summary>
    public class LocalNetBroadcastDiscoveryServiceServer : IDiscoveryServiceServer
    {
        /// <summary>
        /// The default port number
        /// </summary>
        public const int DefaultPortNumber = 17053;

        /// <summary>
        /// Bound to the listening port in the constructor and used both to receive requests and to
        /// send replies, so replies leave from the listening port.
        /// </summary>
        private readonly UdpClient udpClient;

        private IAsyncResult receiveResult;

        /// <summary>
        /// The registered services
        /// </summary>
        private readonly Dictionary<Guid, ServiceInformation> registeredServices = new Dictionary<Guid, ServiceInformation>();

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalNetBroadcastDiscoveryServiceServer"/> class.
        /// </summary>
        /// <param name="listeningPort">The listening port number of the service</param>
        public LocalNetBroadcastDiscoveryServiceServer(int listeningPort = DefaultPortNumber)
        {
            // The wrapper is a live view over the private dictionary, so services added later
            // through RegisterService show up in it.
            this.RegisteredServices = new ReadOnlyDictionary<Guid, ServiceInformation>(this.registeredServices);
            this.ListeningPort = listeningPort;

            var localEndPoint = new IPEndPoint(IPAddress.Any, this.ListeningPort);

            // The socket is bound here, so a port that is already in use makes the constructor
            // throw before any listening starts.
            this.udpClient = new UdpClient(localEndPoint);

            // Listening starts as soon as the object exists, so requests that arrive before any
            // RegisterService call get no reply.
            this.StartListening();
        }

        /// <summary>
        /// Gets the registered services.
        /// </summary>
        /// <value>
        /// The registered services.
        /// </value>
        public IReadOnlyDictionary<Guid, ServiceInformation> RegisteredServices { get; }

        /// <summary>
        /// Adds a service to be discoverable
        /// </summary>
        /// <param name="serviceId">Service ID to register</param>
        /// <param name="serviceType">Service type to register</param>
        /// <param name="serviceUri">URI of the service to register</param>
        /// <param name="description">Description of the service</param>
        public void RegisterService(Guid serviceId, Guid serviceType, Uri serviceUri, string? description = null)
        {
            // Dictionary.Add throws ArgumentException when the service ID is already registered,
            // so each ID can be registered only once.
            this.registeredServices.Add(serviceId, new ServiceInformation(serviceUri, serviceType, serviceId, description));
        }

        /// <summary>
        /// Gets the listening port.
        /// </summary>
        /// <value>
        /// The listening port.
        /// </value>
        public int ListeningPort { get; }

        /// <summary>
        /// Start listening for incoming network traffic.
        /// </summary>
        private void StartListening()
        {
            // ReceiveBroadcasts runs once per datagram and calls this method again at its end, so
            // there is only one receive pending at a time.
            this.receiveResult = this.udpClient.BeginReceive(this.ReceiveBroadcasts, null);
        }

        /// <summary>
        /// Receives broadcast messages and answers them.
        /// </summary>
        private void ReceiveBroadcasts(IAsyncResult ar)
        {
            try
            {
                // EndReceive overwrites this placeholder with the sender's address and port, which
                // become the destination of the replies.
                var source = new IPEndPoint(IPAddress.Any, 0);
                
                var data = this.udpClient.EndReceive(ar, ref source);
                
                using (var inputStream = new MemoryStream(data))
                {
                    // A datagram that is not a valid DiscoveryRequest throws ProtoException, which
                    // is logged below, and no reply is sent.
                    var request = Serializer.Deserialize<DiscoveryRequest>(inputStream);

                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Received valid discovery request broadcast packet from {0}", source);
                    }

                    // Produces a service discovery response
                    foreach (var service in this.registeredServices.Values.Where(s => request.DiscoveryDeviceTypes.Contains(s.ServiceType.GetValueOrDefault())))
                    {
                        // Each matching service gets its own datagram. For example, a request
                        // listing types A and B, checked against services of types A, A and C,
                        // yields two replies. A service with no type matches only a request that
                        // lists Guid.Empty, because GetValueOrDefault turns null into Guid.Empty.
                        var response = new DiscoveryResponse
                        {
                            ServiceUriString = service.ServiceUri.ToString(),
                            ServiceType = service.ServiceType,
                            CurrentDateTime = DateTime.UtcNow,
                            ServiceId = service.ServiceId,
                            RequestId = request.RequestId,
                            Description = service.Description,
                        };

                        using (var outputStream = new MemoryStream())
                        {
                            Serializer.Serialize(outputStream, response);

                            var responsePacket = outputStream.ToArray();

                            // The reply goes straight to the requester's endpoint rather than
                            // being broadcast.
                            this.udpClient.Send(responsePacket, responsePacket.Length, source);
                        }
                    }
                }
            }
            catch (ProtoException ex)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Server: Failed to deserialize incoming data: {0}", ex.Message);
                }
            }
            catch (SocketException ex)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Server: Failed to receive or send service discovery packet: {0}", ex.Message);
                }
            }
            catch (ObjectDisposedException ex)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Server: Object disposed trying to receive or send service discovery packet: {0}", ex.Message);
                }
            }
            catch (InvalidOperationException ex)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Server: Invalid operation trying to receive or send service discovery packet: {0}", ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Catches any other failure so that the receive loop still reaches the restart
                // below.
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "Server: Error receive or send service discovery packet: {0}", ex.Message);
                }
            }

            // Reached after success and after every caught exception, so one bad or failed packet
            // does not end listening.
            this.StartListening();
        }
    }
}
