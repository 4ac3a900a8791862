/*
 * Runs an MQTTnet broker on a free loopback port and an MqttClient built from the program's
 * services, then publishes low-frequency messages to it as a sender named "machine". A plain text
 * payload and a JSON payload go to the same topic. The JSON one must appear as the data source
 * LF_spindle_speed, and the text one only as a warning in a log captured through a
 * StreamLogWriter. The theory runs once with the exact subject and once with a single-level
 * wildcard.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using MQTTnet.Server;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt;
using Eldatix.Mitedor.Common.Logging;
using MqttClient = Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt.MqttClient;
using static Program.Tests.App.TheProgram;

namespace Program.Tests.ClientBackend;

// The program's services share static state (LiteDB's mapper, the licence request database): one test at a time.
[Collection("The program")]
public class MqttTests
{
    // An MQTT broker on a free port of this machine
    internal static async Task<(MqttServer Broker, int Port)> StartBrokerAsync()
    {
        // Binding port 0 lets the operating system pick a free port, which is read and released
        // for the broker to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var factory = new MqttServerFactory();
        var broker = factory.CreateMqttServer(factory.CreateServerOptionsBuilder().WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        return (broker, port);
    }

    [Theory]
    [InlineData("bfc/lf")]
    [InlineData("bfc/lf/+")]
    public async Task TheMqttClientTakesLowFrequencyValuesFromTheBrokerAndDropsWhatIsNotJson(string lfSubject)
    {
        var (broker, port) = await StartBrokerAsync();
        using var _ = broker;

        // The client as the Renreria MQTT page adds it, with the settings its configuration saves
        await using var app = CreateApp(Directory.CreateTempSubdirectory().FullName);
        // ActivatorUtilities fills the client's constructor from the app's services, as the
        // program does when it adds one.
        var client = ActivatorUtilities.CreateInstance<MqttClient>(app.Services);
        var settingsManager = app.Services.GetRequiredService<ISettingsManager>();
        var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        // The config is keyed by the client's own Id, so ConnectAsync finds these settings.
        settings.ServiceConfigs[client.Id.ToString()] = new ServiceConfig
        {
            ServiceId = client.Id, ServiceType = client.ServiceType,
            SpecificConfig = new MqttClientSettings { BaseAddress = "127.0.0.1", Port = port, BaseTopic = "cell", LfSubject = lfSubject },
        };
        settingsManager.SaveSettings(settings);
        await client.ConnectAsync();
        Assert.Equal(ExternalServiceStatus.Connected, client.ConnectionStatus);

        var log = new MemoryStream();
        // Only warnings and above reach the captured log.
        var writer = new StreamLogWriter(LogLevel.Warning, log);
        Log.AddLogWriter(writer);
        try
        {
            // Each payload goes to bfc/lf/spindle, which matches both the exact subject and
            // "bfc/lf/+"; SenderClientId names the injecting client.
            Task Publish(string payload) => broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(
                new MqttApplicationMessageBuilder().WithTopic("bfc/lf/spindle").WithPayload(payload).Build()) { SenderClientId = "machine" });
            await Publish("spindle speed 1200");
            await Publish("""{"set":{"name":"spindle","timestamp":"2026-01-01T10:00:00+00:00","datapoints":[{"name":"speed","type":"float","value":1200.5}]}}""");

            ReceiveDataStreamInfo? speed = null;
            // Polls every 100 ms for up to 30 s until the JSON datapoint's 1200.5 arrives; the
            // source name joins LF, the set name and the datapoint name.
            for (var i = 0; i < 300 && speed?.DataSource.Output != 1200.5; i++, await Task.Delay(100))
            {
                speed = client.DataSources.FirstOrDefault(source => source.Name == "LF_spindle_speed");
            }
            Assert.Equal(1200.5, speed?.DataSource.Output);
        }
        finally
        {
            // The writer is removed and stopped in finally, so it is detached whether or not the
            // assertion passed, and before the log is read below.
            Log.RemoveLogWriter(writer);
            writer.Stop();
            await client.DisconnectAsync();
        }

        // The text payload was published first, and its failed parse did not stop the JSON payload
        // from being taken.
        Assert.Contains("Failed to deserialize LF data message", Encoding.UTF8.GetString(log.ToArray()));
    }
}
