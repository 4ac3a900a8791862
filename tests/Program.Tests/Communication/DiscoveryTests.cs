/*
 * Sends a protobuf DiscoveryRequest by UDP over loopback to a discovery server and checks that the
 * DiscoveryResponse echoes the request id and describes the registered service.
 */
using System.Net;
using System.Net.Sockets;
using Eldatix.Mitedor.Common.Communication.Discovery;
using ProtoBuf;

namespace Program.Tests.Communication;

public class DiscoveryTests
{
    [Fact]
    public async Task DiscoveryServerAnswersARequestForItsServiceTypeOverLoopback()
    {
        int port;
        // Binding port 0 lets the system pick a free port; the probe is closed again so the server
        // can take that port.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }

        var server = new LocalNetBroadcastDiscoveryServiceServer(port);
        var serviceId = Guid.NewGuid();
        server.RegisterService(serviceId, DiscoveryServiceTypes.SensorizedToolsAppServerGuid, new Uri("http://127.0.0.1:5000/"), "app server");

        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var request = new DiscoveryRequest { DiscoveryDeviceTypes = [DiscoveryServiceTypes.SensorizedToolsAppServerGuid], RequestId = Guid.NewGuid() };
        using (var requestStream = new MemoryStream())
        {
            Serializer.Serialize(requestStream, request);
            // The request goes straight to the server's port rather than being broadcast.
            await client.SendAsync(requestStream.ToArray(), new IPEndPoint(IPAddress.Loopback, port));
        }

        // Waits at most five seconds for the answer, which comes back to the client's own
        // endpoint.
        var received = await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var response = Serializer.Deserialize<DiscoveryResponse>(new MemoryStream(received.Buffer));

        Assert.Equal(request.RequestId, response.RequestId);
        Assert.Equal(serviceId, response.ServiceId);
        Assert.Equal(new Uri("http://127.0.0.1:5000/"), response.ServiceUri);
        Assert.Equal("app server", response.Description);
    }
}
