/*
 * Runs a recording in which the program's tool, a Cpc1 machine and an MQTT client all deliver
 * data, then opens the saved file and checks where its series and points of interest fall in time.
 * The machine reads its signal layout from an XML file in a temp folder. The MQTT client listens
 * to a broker started in the test, and a background task injects a message into it every 2 s. Only
 * once the client has seen a message does it have data sources to enable, and the recorder sets up
 * its sources after those settings are saved.
 */
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using MQTTnet.Server;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using MqttClient = Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt.MqttClient;
using Program.Tests.ClientBackend;
using static Program.Tests.App.TheProgram;

namespace Program.Tests.App;

[Collection("The program")]
public class ExternalServiceRecordingTests
{
    // A Cpc1 machine with one linear position axis (X1) and one feed (F1), the enumerations as their numbers
    private const string Cpc1Xml = "<Configuration><MachineData><InterfaceVersion>1.2</InterfaceVersion><ByteOrder><OutputId>1</OutputId><Description>LittleEndian</Description></ByteOrder></MachineData><SignalLayout>"
        + "<FromMachineActualFeedConfigurations><FromMachineActualFeedConfiguration><ScalingGradient>0.1</ScalingGradient><Index>1</Index><Description>F1</Description><MemoryOffset>12</MemoryOffset></FromMachineActualFeedConfiguration></FromMachineActualFeedConfigurations>"
        + "<FromMachineActualPositionOrSpeedConfigurations><FromMachineActualPositionOrSpeedConfiguration><Index>1</Index><PhysicalName>X1</PhysicalName><Type>0</Type><OutputMode>0</OutputMode><MemoryOffset>24</MemoryOffset><Position><ScalingGradient>0.001</ScalingGradient></Position></FromMachineActualPositionOrSpeedConfiguration></FromMachineActualPositionOrSpeedConfigurations>"
        + "</SignalLayout></Configuration>";

    [Fact]
    public async Task TheSeriesOfAMachineAndOfAnMqttClientLieInsideARecordingOfTheStandInTool()
    {
        // A tuple cannot be declared with await using, so the host is disposed through a second
        // variable at the end of the test.
        var (app, tool) = await ConnectStandInAsync();
        await using var program = app;
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "machine.xml"), Cpc1Xml);
        // The broker is disposed through brokerInUse; the port it returns goes into the client's
        // settings below.
        var (broker, port) = await MqttTests.StartBrokerAsync();
        using var brokerInUse = broker;

        // The machine as the machine page adds it (on the mock data bridge) and the MQTT client as the Renreria MQTT page
        // does, both recorded with all their series
        var connectivity = app.Services.GetRequiredService<IExternalConnectivity>();
        var settingsManager = app.Services.GetRequiredService<ISettingsManager>();
        // Both services are built from the program's services but not taken from the container, so
        // the test hands them to the connectivity itself.
        var machine = ActivatorUtilities.CreateInstance<MachineManagerCpc1>(app.Services);
        var client = ActivatorUtilities.CreateInstance<MqttClient>(app.Services);
        // Each settings object is paired by index with externalServices; the client's LfSubject is
        // the prefix of the topic the publishing task uses.
        object[] specificConfigs = [new MachineManagerCpc1Settings { HostName = "mock.local", ActionChannelIndex = 1, ConfigurationXmlFilePath = Path.Combine(folder, "machine.xml") },
            new MqttClientSettings { BaseAddress = "127.0.0.1", Port = port, BaseTopic = "cell", LfSubject = "bfc/lf" }];
        IExternalService[] externalServices = [machine, client];
        for (var i = 0; i < externalServices.Length; i++)
        {
            connectivity.AddService(externalServices[i]);
            // The settings are read afresh on each pass, so saving the second service's entry
            // keeps the first one's.
            var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
            settings.ServiceConfigs[externalServices[i].Id.ToString()].SpecificConfig = specificConfigs[i];
            settingsManager.SaveSettings(settings);
            externalServices[i].IsRecordingEnabled = true;
            await externalServices[i].ConnectAsync();
        }

        // The machine's low frequency values every 2 s, stamped with its own time
        using var publishing = new CancellationTokenSource();
        // This is the offset from the host's clock to a fixed start. Each payload therefore
        // carries a time that differs from the host's by a constant, which the recording has to
        // align.
        var machineStart = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc) - DateTime.UtcNow;
        _ = Task.Run(async () =>
        {
            // The first message goes out at once, then one every 2 s until the token is cancelled
            // after the recording stops.
            for (; !publishing.IsCancellationRequested; await Task.Delay(2000))
            {
                // The triple-dollar raw string keeps the JSON's single braces literal and
                // interpolates only inside triple braces; the o format writes the shifted time as
                // a round-trip ISO 8601 string.
                await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(new MqttApplicationMessageBuilder().WithTopic("bfc/lf/spindle")
                    .WithPayload($$$"""{"set":{"name":"spindle","timestamp":"{{{DateTime.UtcNow + machineStart:o}}}","datapoints":[{"name":"speed","type":"float","value":1200.5}]}}""").Build()) { SenderClientId = "machine" });
            }
        });
        // Waits up to 100 × 100 ms, that is 10 s, for the client's first data source, which
        // appears only after a message arrives; if none comes, the loop ends without failing.
        for (var i = 0; i < 100 && !(client.DataSources?.Any() ?? false); i++, await Task.Delay(100)) { }
        var recordingSettings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        foreach (var receiveDataStream in new IReceiveDataStream[] { machine, client })
        {
            // Every data source of both services is enabled, keyed by its Id; the cast reaches the
            // Id of the same object.
            recordingSettings.ServiceConfigs[((IExternalService)receiveDataStream).Id.ToString()].EnabledRecordings = receiveDataStream.DataSources.ToDictionary(d => d.Id, _ => true);
        }

        settingsManager.SaveSettings(recordingSettings);
        // This is called after the save so the recorder picks up the enabled recordings.
        app.Services.GetRequiredService<ExternalServiceRecorderService>().SetUpRecordingSources();

        // A recording of 30 s after the pre-recording buffer, stopped as the page's RecordingController does
        var recorder = app.Services.GetRequiredService<IDataModelRecorderService>();
        await Task.Delay(TimeSpan.FromSeconds(10));
        await recorder.StartRecordingAsync(tool, "39ff70e3-2a5d-401c-b695-dbf450909640");
        await Task.Delay(TimeSpan.FromSeconds(30));
        var recording = await recorder.StopRecordingAsync(Guid.NewGuid(), true, false);
        // Publishing stops only after the recording has stopped, so the client's series runs to
        // the recording's end.
        publishing.Cancel();
        await tool.DisconnectAsync();

        // Each series of the machine (X1, F1) and of the MQTT client (its values and their clock) lies inside the recording
        var opened = await SilentToolsDataModelExtensions.LoadDataModelFromFileAsync(recording.FilePath);
        Assert.NotNull(opened);
        var span = opened.Process.EndTime!.Value - opened.Process.StartTime!.Value;
        var externalDescriptions = opened.DataDescriptions.Where(description => description.ExternalServiceSourceId != null).ToList();
        // Only descriptions with an external service source count, which leaves out the tool's own
        // series.
        Assert.Equal(4, externalDescriptions.Count);
        foreach (var description in externalDescriptions)
        {
            var points = await opened.DataSeries[description.DataSeriesId!.Value].Value;
            // aligned maps a point's timestamp to time in the recording. A point passes from 10 s
            // before the start to 10 s past the end, so with a 30 s span a point at -3 s passes
            // and one at 45 s fails.
            var aligned = await opened.GetTimeAlignedFunctionAsync(description.DataSeriesId!.Value);
            Assert.NotEmpty(points);
            Assert.All(points, point => Assert.InRange(aligned(point.Timestamp), -TimeSpan.FromSeconds(10), span + TimeSpan.FromSeconds(10)));
        }

        // The recording spans no clock reading of the tool: its clock series hold the reading made before, so the tool's
        // points of interest lie inside the recording too
        foreach (var description in opened.DataDescriptions.Where(description => description.Classification == DataClassification.Clock && description.ElectronicSourceDeviceIds != null))
        {
            Assert.NotEmpty(await opened.DataSeries[description.DataSeriesId!.Value].Value);
        }

        Assert.NotEmpty(opened.PointsOfInterests);
        // Unlike the external series, points of interest get no margin: each must lie between zero
        // and the span.
        Assert.All(opened.PointsOfInterests, pointOfInterest => Assert.InRange(pointOfInterest.Timestamp!.Value, TimeSpan.Zero, span));
    }
}
