/*
 * Tests sensor-module protocol handling. Link connects a BrameNiaNetworkClient's
 * StreamPacketHandler to two anonymous pipes, so a test reads each request the host writes and
 * answers as the module at 0x0003. CreateSensorModule and HandleStreamPacket skip the pipes and
 * feed stream packets straight to HandleData. The cases cover request framing and reply parsing
 * for Zelda, Box2 and Box3, error replies, stream decoding for Bender and Jalvono, calibration,
 * battery estimates and the IAP firmware update.
 */
using System.IO.Pipes;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Bender;
using Eldatix.Mitedor.BrameNia.Electronics.Box1;
using Eldatix.Mitedor.BrameNia.Electronics.Box2;
using Eldatix.Mitedor.BrameNia.Electronics.Box3;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Jalvono;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Electronics.Zelda;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Processing;
using NuGet.Versioning;

namespace Program.Tests.Electronics;

public class SensorModuleTests
{
    private const ushort HostAddress = 0x0004;
    private const ushort ModuleAddress = 0x0003;

    /// <summary>
    /// A host network client whose packet handler talks through pipes to the test, which plays the sensor module.
    /// </summary>
    private sealed class Link : IDisposable
    {
        /// <summary>
        /// Host to module: the handler writes here and moduleReader reads the client end.
        /// </summary>
        private readonly AnonymousPipeServerStream hostOut = new(PipeDirection.Out);
        /// <summary>
        /// Module to host: moduleWriter writes here and the handler reads the client end.
        /// </summary>
        private readonly AnonymousPipeServerStream moduleOut = new(PipeDirection.Out);
        private readonly PacketStreamReader moduleReader;
        private readonly PacketStreamWriter moduleWriter;

        public Link()
        {
            moduleReader = new PacketStreamReader(new AnonymousPipeClientStream(PipeDirection.In, hostOut.ClientSafePipeHandle));
            moduleWriter = new PacketStreamWriter(moduleOut);
            var client = new BrameNiaNetworkClient
            {
                Address = HostAddress,
                PacketHandler = new StreamPacketHandler(new AnonymousPipeClientStream(PipeDirection.In, moduleOut.ClientSafePipeHandle), hostOut),
            };
            // The handler is started, waiting synchronously, before the module is created or any
            // request goes out.
            client.PacketHandler.StartAsync().Wait();
            // Creates the node for ModuleAddress with ForceDiscoverNetworkNode, wraps it in the
            // SensorModule under test and registers it under that address in
            // ConnectedSensorModules.
            SensorModule = new SensorModule(client.ForceDiscoverNetworkNode(ModuleAddress, true));
            client.ConnectedSensorModules.Add(ModuleAddress, SensorModule);
        }

        public SensorModule SensorModule { get; }

        public Packet ReadRequest()
        {
            // Each packet on the wire starts with the prefix pattern, which is checked and skipped
            // before the packet itself is parsed.
            Assert.Equal(Packet.PacketPrefixPattern, moduleReader.ReadBytes(Packet.PacketPrefixPattern.Length));
            return moduleReader.ReadPacket();
        }

        /// <summary>
        /// Every reply is an application-data packet from ModuleAddress to HostAddress carrying the
        /// given bytes.
        /// </summary>
        public void Reply(params byte[] data) => moduleWriter.Write(PacketGenerator.CreatePacket(1, ModuleAddress, HostAddress, PacketType.ApplicationData, data));

        public void Dispose()
        {
            // The packet handler is disposed before the pipes it reads and writes.
            SensorModule.BrameNiaClient.PacketHandler.Dispose();
            hostOut.Dispose();
            moduleOut.Dispose();
        }
    }

    /// <summary>
    /// A module with no pipes, for tests that pass packets to HandleData themselves.
    /// </summary>
    private static SensorModule CreateSensorModule()
        => new(new NetworkNode(new BrameNiaNetworkClient()) { NetworkAddress = ModuleAddress });

    /// <summary>
    /// Stream packet data: the Stream type byte, the time in milliseconds as four BitConverter
    /// bytes, then the samples.
    /// </summary>
    private static void HandleStreamPacket(ISensorModule sensorModule, uint timeMilliseconds, params byte[] samples)
        => sensorModule.HandleData(new Packet
        {
            Header = new PacketHeader { Source = ModuleAddress, Destination = HostAddress, PacketType = PacketType.ApplicationData },
            Data = [(byte)DataType.Stream, .. BitConverter.GetBytes(timeMilliseconds), .. samples],
            ReceivedTime = DateTime.UtcNow,
        });

    [Fact]
    public async Task ZeldaTemperatureRequestIsFramedAsApplicationDataAndItsResponseReadInDegrees()
    {
        using var link = new Link();
        var zelda = new ZeldaSensor(link.SensorModule);
        link.SensorModule.SpecificSensorModule = zelda;

        var response = zelda.GetTemperatureAsync();
        // The request is read as soon as the host has written it; the response task keeps waiting
        // for the reply.
        var request = link.ReadRequest();

        Assert.Equal(PacketType.ApplicationData, request.Header.PacketType);
        Assert.Equal((HostAddress, ModuleAddress), (request.Header.Source, request.Header.Destination));
        Assert.Equal(request.Header.Crc, request.CalculateChecksum());
        // The GetTemperature command (0x15), then the request id that the response must carry back
        Assert.Equal(3, request.Data.Length);
        Assert.Equal(0x15, request.Data[0]);

        // Response (0x64), command, 200 (raw, 0.125 °C each), request id
        link.Reply([0x64, 0x15, 200, 0, .. request.Data[1..]]);

        var result = await response;
        Assert.True(result.IsSuccessful);
        // The two bytes 200, 0 give 200 × 0.125 °C = 25 °C.
        Assert.Equal(25.0, result.Value);
    }

    [Fact]
    public async Task UnknownCommandReplyFailsTheRequestWithoutWaitingForTheTimeout()
    {
        using var link = new Link();
        var zelda = new ZeldaSensor(link.SensorModule);
        link.SensorModule.SpecificSensorModule = zelda;

        var response = zelda.GetBluetoothDeviceNameAsync();
        var request = link.ReadRequest();
        // The reply is UnknownCommand followed by the whole request data, command and request id.
        link.Reply([(byte)DataType.UnknownCommand, .. request.Data]);

        var result = await response;
        Assert.False(result.IsSuccessful);
        Assert.False(result.IsTimeout);
        Assert.Equal(-1, result.Error);
        // The request fails at once with error −1 and no value, not by timing out.
        Assert.Null(result.Value);
    }

    [Fact]
    public async Task Box3BatteryVoltageIsTheMostRecentOfTheVoltageHistory()
    {
        using var link = new Link();
        var box3 = new Box3Sensor(link.SensorModule);
        link.SensorModule.SpecificSensorModule = box3;

        var response = box3.GetBatteryVoltageAsync();
        var request = link.ReadRequest();
        // GetLastVoltages (0x11): index 0 the most recent, 800 and 750 counts of 4.88 mV
        link.Reply([0x64, 0x11, .. BitConverter.GetBytes((ushort)800), .. BitConverter.GetBytes((ushort)750), .. request.Data[1..]]);

        var result = await response;
        Assert.True(result.IsSuccessful);
        // The first of the two values, 800 counts, gives 800 × 0.00488 = 3.904 V; 750 does not
        // enter the result.
        Assert.Equal(800 * 0.00488, result.Value, 6);
    }

    [Fact]
    public void BenderStreamPacketGivesAd7730CodesAtTheFilterRateAndTheEnvironmentInUnits()
    {
        var sensorModule = CreateSensorModule();
        var bender = new BenderSensor(sensorModule);
        sensorModule.SpecificSensorModule = bender;

        // Combined packet: 32 samples of 24 bits per channel, then temperature and relative humidity (raw)
        var samples = new List<byte>();
        for (var channel = 0; channel < 2; channel++)
        {
            for (var i = 0; i < 32; i++)
            {
                // Each code keeps the three low bytes of BitConverter's output: channel 0 holds
                // 0x123456 to 0x123475, then channel 1 holds 0x800000 down to 0x7FFFE1.
                samples.AddRange(BitConverter.GetBytes(channel == 0 ? 0x123456 + i : 0x800000 - i)[..3]);
            }
        }

        // 0x6666 = 26214, which is 0.4 × 65535, so 175 × 0.4 − 45 = 25 °C; 0x8000 / 65535 is about
        // 0.50001.
        samples.AddRange(BitConverter.GetBytes((ushort)0x6666));
        samples.AddRange(BitConverter.GetBytes((ushort)0x8000));
        HandleStreamPacket(sensorModule, 1000, [.. samples]);

        // Each channel's Output is its last sample, index 31.
        Assert.Equal(0x123456 + 31, bender.StrainGauge.Channels[0].Output);
        Assert.Equal(0x800000 - 31, bender.StrainGauge.Channels[1].Output);
        Assert.Equal(32ul, bender.StrainGauge.Channels[0].TotalSamplesCount);
        // SF 480 at 4.9152 MHz: 640 samples/s, the last sample one period before the packet time
        Assert.Equal(TimeSpan.FromMilliseconds(1000).Ticks - TimeSpan.TicksPerSecond / 640, bender.StrainGauge.Channels[0].Index);
        // T = 175 * raw / 65535 - 45, rH = raw / 65535
        Assert.Equal(25.0, ((ITemperatureSource)bender).Sources.Single().Source.Output, 3);
        Assert.Equal(0.5, ((IRelativeHumiditySource)bender).RelativeHumidity.Output, 3);
    }

    [Fact]
    public void BenderStreamPacketWithFewerSamplesOnTheSecondChannelGivesBothChannels()
    {
        var sensorModule = CreateSensorModule();
        var bender = new BenderSensor(sensorModule);
        // Channel 1 is set to 16 samples, so the packet carries 32 + 16 codes of 3 bytes, 144
        // bytes, before the 4 environment bytes.
        bender.StartStreamParameters.SamplesChannel = [32, 16];
        sensorModule.SpecificSensorModule = bender;

        var samples = Enumerable.Range(0, 32).Select(i => 0x123456 + i).Concat(Enumerable.Range(0, 16).Select(i => 0x800000 - i))
            .SelectMany(code => BitConverter.GetBytes(code)[..3]).ToList();
        samples.AddRange(BitConverter.GetBytes((ushort)0x6666));
        samples.AddRange(BitConverter.GetBytes((ushort)0x8000));
        HandleStreamPacket(sensorModule, 1000, [.. samples]);

        Assert.Equal((32ul, 16ul), (bender.StrainGauge.Channels[0].TotalSamplesCount, bender.StrainGauge.Channels[1].TotalSamplesCount));
        // The last of the 16 codes on channel 1 is 0x800000 − 15, and the temperature after them
        // still decodes to 25 °C.
        Assert.Equal(0x800000 - 15, bender.StrainGauge.Channels[1].Output);
        Assert.Equal(25.0, ((ITemperatureSource)bender).Sources.Single().Source.Output, 3);
    }

    [Fact]
    public void JalvonoAccelerometerPacketGivesAdxl357SamplesInG()
    {
        var sensorModule = CreateSensorModule();
        var jalvono = new JalvonoSensor(sensorModule);
        sensorModule.SpecificSensorModule = jalvono;

        // Default parameters: 28 samples per axis at +-40 g, 16 bit (800 LSB/g)
        var samples = new List<byte> { (byte)JalvonoSensorId.AccelerometerRaw16Bit };
        foreach (var raw in new short[] { 800, -1600, 4000 })
        {
            samples.AddRange(Enumerable.Repeat(BitConverter.GetBytes(raw), 28).SelectMany(bytes => bytes));
        }

        HandleStreamPacket(sensorModule, 500, [.. samples]);

        var accelerometer = (IAccelerometerSource)jalvono;
        // At 800 LSB per g: 800 gives 1 g, −1600 gives −2 g, 4000 gives 5 g.
        Assert.Equal(1.0, accelerometer.X.Output);
        Assert.Equal(-2.0, accelerometer.Y.Output);
        Assert.Equal(5.0, accelerometer.Z.Output);
        Assert.True(jalvono.LastReceivedStreamingData.ContainsKey(JalvonoSensorId.AccelerometerRaw16Bit));
    }

    [Fact]
    public void Box1CalibrationUpdateWithOnlyTheRotationInTheBlobGoesThrough()
    {
        var sensorModule = CreateSensorModule();
        var box1 = new Box1Sensor(sensorModule);
        sensorModule.SpecificSensorModule = box1;
        // The one calibration set holds three values: 0, 0 and 90.
        sensorModule.Blob.Container = new BlobContainer { Calibration = [new CalibrationSet { CalibrationSensorTypeId = 0, CalibrationTypeId = 1, Calibration = [0, 0, 90] }] };

        // Record.Exception returns null when the call does not throw.
        Assert.Null(Record.Exception(box1.UpdateCalibrationValues));
    }

    [Fact]
    public void BatteryTimeRemainingWithoutCurrentDoesNotFail()
    {
        var voltage = new DataSource<double>();
        var current = new DataSource<double>();
        var battery = new Battery(new LG18650(2.6), voltage, current);

        // The voltage average holds from the second sample
        voltage.AddData(3.8);
        voltage.AddData(3.8);
        current.AddData(0);

        // With a current of 0, the time to empty is TimeSpan.MaxValue rather than an exception.
        Assert.Equal(TimeSpan.MaxValue, battery.TimeRemainingEmpty.Output);
    }

    [Fact]
    public async Task Box2BlobWriteOnLegacyFirmwareSendsTheBytesAfterIndexAndLength()
    {
        using var link = new Link();
        var box2 = new Box2Sensor(link.SensorModule);
        link.SensorModule.SpecificSensorModule = box2;
        // Firmware 0.40.0 is the legacy case; the blob is 512 bytes of EEPROM with a 64-byte
        // buffer.
        link.SensorModule.Information.FirmwareVersion.Version = SemanticVersion.Parse("0.40.0");
        link.SensorModule.Blob.Information = new BlobInformation { StorageType = BlobStorageType.Eeprom, BlobSize = 512, BlobBufferSize = 64 };
        link.SensorModule.Blob.Container = new BlobContainer();
        link.SensorModule.Blob.SetUnmodifiedBytes(new byte[512]);

        // The write is not awaited; the test checks only the requests it produces.
        _ = box2.WriteAndVerifyBlobAsync();
        var crcRequest = link.ReadRequest();
        // The first request asks for the blob CRC; the reply echoes its command, gives the CRC of
        // the unmodified bytes and ends with the request id, the request's last two bytes.
        link.Reply([(byte)DataType.Response, crcRequest.Data[0], .. BitConverter.GetBytes(link.SensorModule.Blob.GetCrcUnmodifiedBlob()), .. crcRequest.Data[^2..]]);
        var request = link.ReadRequest();

        // SetBlob, 16-bit index and length, the bytes, the request id
        Assert.Equal((byte)CommonCommand.SetBlob, request.Data[0]);
        // The 16-bit length sits at offset 3; a length of 64, for example, would give 5 + 64 + 2 =
        // 71 bytes.
        Assert.Equal(5 + BitConverter.ToUInt16(request.Data, 3) + 2, request.Data.Length);
    }

    [Fact]
    public async Task IapUpdateOfWholePacketsSendsTheCrcAfterTheLastFirmwarePacket()
    {
        using var link = new Link();
        // 512 bytes of firmware with 512 as the last argument make exactly one whole packet.
        var update = link.SensorModule.UpdateFirmwareIapAsync(new byte[512], null, CancellationToken.None, 512);

        // The IAP command (0x39) with the firmware length, confirmed; then the one packet, echoed back
        var request = link.ReadRequest();
        // The first request ends with its two-byte request id, which the confirmation 0x64, 0x39,
        // 0 carries back.
        link.Reply([0x64, 0x39, 0, .. request.Data[^2..]]);
        request = link.ReadRequest();
        // The packet request is 513 bytes: the 512 firmware bytes and one more.
        Assert.Equal(513, request.Data.Length);
        link.Reply([0x64, 0x39, 0, .. request.Data[1..]]);

        // Next comes the CRC with its request id, not a packet beyond the firmware
        request = link.ReadRequest();
        Assert.Equal(5, request.Data.Length);
        link.Reply([0x64, 0x39, 0, .. request.Data[^2..]]);
        // Once the CRC request is confirmed, the update finishes with Ok.
        Assert.Equal(IapFirmwareUpdateResult.Ok, await update);
    }

    [Fact]
    public async Task GetBlobErrorReplyFailsTheRequestWithItsErrorCode()
    {
        using var link = new Link();
        var zelda = new ZeldaSensor(link.SensorModule);
        link.SensorModule.SpecificSensorModule = zelda;

        var response = zelda.GetBlobBytesAsync(0, 256);
        var request = link.ReadRequest();
        // Response (0x64), GetBlob (0x01), error 1, request id
        link.Reply([0x64, 0x01, 1, .. request.Data[^2..]]);

        var result = await response;
        Assert.False(result.IsTimeout);
        // The error byte 1 becomes the result's Error, delivered with the reply rather than after
        // a timeout.
        Assert.Equal(1, result.Error);
    }

    [Fact]
    public async Task WaitForSpecificBytesTimesOutWhenNothingArrives()
    {
        using var link = new Link();

        // With nothing sent back, the wait for the three bytes returns false once its limit of 200
        // passes.
        Assert.False(await link.SensorModule.WaitForSpecificBytesAsync([1, 2, 3], 200));
    }

    [Fact]
    public async Task WritingNoBlobBytesChecksTheCrcInsteadOfThrowing()
    {
        using var link = new Link();
        var zelda = new ZeldaSensor(link.SensorModule);
        link.SensorModule.SpecificSensorModule = zelda;
        link.SensorModule.Blob.Information = new BlobInformation { BlobSize = 256, BlobBufferSize = 64, StorageType = BlobStorageType.Eeprom };
        link.SensorModule.Blob.SetUnmodifiedBytes([]);

        var write = zelda.WriteUnmodifiedBlobBytesAsync();
        // The call returns a task that has not faulted, so an empty write does not throw
        // synchronously; its first request is GetBlobCrc.
        Assert.Null(write.Exception);
        var request = link.ReadRequest();
        Assert.Equal((byte)CommonCommand.GetBlobCrc, request.Data[0]);

        // The CRC of no bytes is the CRC's initial value, 0xFFFF
        link.Reply([(byte)DataType.Response, request.Data[0], 0xFF, 0xFF, .. request.Data[1..]]);

        // With the module's CRC equal to that of no bytes, the write completes with 0.
        Assert.Equal(0, await write);
    }
}
