/*
 * Tests of the Bender sensor module and the Silent Tools tool built on it. PlayBlobMemory acts as
 * the module's EEPROM on the far end of anonymous pipes, so blob upgrades and saves travel as real
 * packets. CreateBenderTool builds an offline tool, and Stream feeds it synthetic stream packets
 * straight into HandleData, stamped from the shared time field. The tests check the blob upgrade,
 * strain-to-force processing and deflection calibration, and that the Finish page does not finish
 * when the save fails.
 */
using System.IO.Pipes;
using Bunit;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Bender;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.BrameNia.Tooling.BlobUpgrades;
using Eldatix.Mitedor.BrameNia.Tooling.Calibration;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.DeflectionCalibration;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.DataIntegrity.Crc;
using ProtoBuf;
using Program.Tests.App;

namespace Program.Tests.Tooling;

// The finish step of the deflection calibration is shown with the program's services, which share static state: one test at a time.
[Collection("The program")]
public class ToolingTests
{
    /// <summary>
    /// Network addresses of the host and the module on the pipe link.
    /// </summary>
    private const ushort HostAddress = 0x0004;
    private const ushort ModuleAddress = 0x0003;
    /// <summary>
    /// The strain code taken as unloaded; loads in these tests are offsets from it.
    /// </summary>
    private const int Rest = 0x400000;

    /// <summary>
    /// Plays the blob memory (EEPROM) of a sensor module on the far end of a pipe link: GetBlobCrc and SetBlob.
    /// </summary>
    private static void PlayBlobMemory(PacketStreamReader reader, PacketStreamWriter writer, byte[] memory)
    {
        try
        {
            while (true)
            {
                // The prefix pattern is skipped before the packet itself is read.
                reader.ReadBytes(Packet.PacketPrefixPattern.Length);
                var data = reader.ReadPacket().Data;
                // The first data byte is the command, which is echoed in the reply.
                byte[] reply = (CommonCommand)data[0] switch
                {
                    CommonCommand.GetBlobCrc => [.. BitConverter.GetBytes(Crc16Ccitt.CalculateCrc16Ccitt(memory))],
                    CommonCommand.SetBlob => Write(memory, data),
                    _ => throw new InvalidOperationException($"Unexpected command {data[0]}"),
                };
                // The reply is a Response with the echoed command, the payload and the request's
                // last two bytes.
                writer.Write(PacketGenerator.CreatePacket(1, ModuleAddress, HostAddress, PacketType.ApplicationData, [(byte)DataType.Response, data[0], .. reply, .. data[^2..]]));
            }
        }
        catch (EndOfStreamException)
        {
        }


        static byte[] Write(byte[] memory, byte[] data)
        {
            // Layout of a SetBlob request: byte 0 the command, bytes 1 to 4 the index, bytes 5 to
            // 8 the length, and the data from byte 9. The write is acknowledged with a single 0.
            var index = BitConverter.ToUInt32(data, 1);
            var length = BitConverter.ToInt32(data, 5);
            Array.Copy(data, 9, memory, index, length);
            return [0];
        }
    }

    [Fact]
    public async Task OldBenderBlobIsUpgradedToTheCurrentVersionAndWrittenToTheModule()
    {
        using var hostOut = new AnonymousPipeServerStream(PipeDirection.Out);
        using var moduleOut = new AnonymousPipeServerStream(PipeDirection.Out);
        var (client, module) = await ConnectBenderModuleAsync(hostOut, moduleOut);
        // A version 1 blob keeps its strain calibration as a flat list: cutting side, then back side.
        module.Blob.Container = new BlobContainer { Version = 1, OldCalibrationValues = [1, 2, 3, 4, 5, 6] };
        // The bytes of the old blob as the module's memory; the upgrade writes into this array.
        var memory = module.Blob.GetBytesEntireBlob();
        // A clone, so writes to the memory do not change the host's unmodified copy.
        module.Blob.SetUnmodifiedBytes((byte[])memory.Clone());
        _ = Task.Run(() => PlayBlobMemory(
            new PacketStreamReader(new AnonymousPipeClientStream(PipeDirection.In, hostOut.ClientSafePipeHandle)), new PacketStreamWriter(moduleOut), memory));

        var result = await module.UpgradeBlobAsync();
        // Closes the pipe so the played memory stops.
        client.PacketHandler.Dispose();

        Assert.Equal(0, result);
        // Both the host's container and the memory parsed with its fixed 32-bit length prefix must
        // hold the upgraded blob.
        foreach (var container in new[] { module.Blob.Container, Serializer.DeserializeWithLengthPrefix<BlobContainer>(new MemoryStream(memory), PrefixStyle.Fixed32) })
        {
            Assert.Equal(BlobContainer.CurrentVersion, container.Version);
            Assert.Null(container.OldCalibrationValues);
            Assert.Equal((int)SensorPlacement.Holder, container.SensorPlacement);
            // The flat list is split in order: 1, 2, 3 for the cutting side and 4, 5, 6 for the
            // back side.
            Assert.Equal(
                [((int)CalibrationType.CuttingSide, new List<double> { 1, 2, 3 }), ((int)CalibrationType.BackSide, new List<double> { 4, 5, 6 })],
                container.Calibration.Select(set => (set.CalibrationTypeId.GetValueOrDefault(), set.Calibration)));
            Assert.All(container.Calibration, set => Assert.Equal((int)Placement.InsertExtended, set.CalibrationSensorTypeId));
        }
    }

    /// <summary>
    /// A Bender module on a pipe link to the host, its blob in a 512 byte EEPROM: the host writes to <paramref name="hostOut"/>, the module to <paramref name="moduleOut"/>.
    /// </summary>
    private static async Task<(BrameNiaNetworkClient Client, SensorModule Module)> ConnectBenderModuleAsync(AnonymousPipeServerStream hostOut, AnonymousPipeServerStream moduleOut)
    {
        // The client reads what the module writes to moduleOut and writes to hostOut.
        var client = new BrameNiaNetworkClient
        {
            Address = HostAddress,
            PacketHandler = new StreamPacketHandler(new AnonymousPipeClientStream(PipeDirection.In, moduleOut.ClientSafePipeHandle), hostOut),
        };
        // The handler must run before packets can be exchanged.
        await client.PacketHandler.StartAsync();
        // The module is registered with the client so the module's replies reach it.
        var module = new SensorModule(client.ForceDiscoverNetworkNode(ModuleAddress, true));
        client.ConnectedSensorModules.Add(ModuleAddress, module);
        module.SpecificSensorModule = new BenderSensor(module);
        module.Blob.Information = new BlobInformation { StorageType = BlobStorageType.Eeprom, BlobSize = 512, BlobBufferSize = 64 };
        return (client, module);
    }

    /// <summary>
    /// A Silent Tools tool of one Bender module, off line, its processing set up from the module's blob.
    /// </summary>
    private static (SilentToolsPlusTool Tool, SensorModule Module) CreateBenderTool(Action<SensorModule> calibrate = null)
    {
        // Built on a client that is never started, so only HandleData feeds the module.
        var module = new SensorModule(new NetworkNode(new BrameNiaNetworkClient()) { NetworkAddress = ModuleAddress });
        module.SpecificSensorModule = new BenderSensor(module);
        module.Blob.Container = new BlobContainer();
        // LoadMaximum divides the force magnitude into the load.
        module.Blob.Container.SetCommonAppSettings(new CommonAppSettings { LoadMaximum = 500 });
        // Calibration must be set before SetupProcessing, which reads the module's blob.
        calibrate?.Invoke(module);
        var tool = new SilentToolsPlusTool(new BrameNiaNetworkClient());
        tool.SetupProcessing([module]);
        return (tool, module);
    }

    /// <summary>
    /// Stream timestamp that grows by 50 for each packet across all Stream calls of a test.
    /// </summary>
    private uint time;

    /// <summary>
    /// Stream packets of the Bender: 32 AD7730 codes per strain channel, then temperature and humidity.
    /// </summary>
    private void Stream(ISensorModule module, int channel0, int channel1, int packets = 1)
    {
        for (var packet = 0; packet < packets; packet++)
        {
            // 32 codes for each strain channel, each as the low three bytes of its little-endian
            // int.
            var samples = Enumerable.Repeat(channel0, 32).Concat(Enumerable.Repeat(channel1, 32)).SelectMany(code => BitConverter.GetBytes(code)[..3]);
            time += 50;
            module.HandleData(new Packet
            {
                Header = new PacketHeader { Source = ModuleAddress, Destination = HostAddress, PacketType = PacketType.ApplicationData },
                Data = [(byte)DataType.Stream, .. BitConverter.GetBytes(time), .. samples, 0x66, 0x66, 0x00, 0x80],
                ReceivedTime = DateTime.UtcNow,
            });
        }
    }

    /// <summary>
    /// Strain codes go through the calibration factors into forces, and the forces into load.
    /// </summary>
    [Fact]
    public void ProcessingTurnsStrainCodesIntoCalibratedForcesAndLoad()
    {
        var (tool, module) = CreateBenderTool(module =>
        {
            // X = 2·ch0 + 0.5·ch1 + 10 and Y = -ch1, each taken from the strain change against the
            // offset.
            module.SetCalibrationForceX([2, 0.5, 10]);
            module.SetCalibrationForceY([0, -1, 0]);
        });

        // The first packet is the unloaded offset, then the strain moving average (4 packets) fills with the load.
        Stream(module, Rest, Rest);
        // Four packets fill the moving average with ch0 at +100 and ch1 at -40.
        Stream(module, Rest + 100, Rest - 40, 4);

        // 2·100 + 0.5·(-40) + 10 = 190.
        Assert.Equal(2 * 100 + 0.5 * -40 + 10, tool.Processing.Load.OutputForceX.Output, 9);
        // -(-40) = 40.
        Assert.Equal(40, tool.Processing.Load.OutputForceY.Output, 9);
        // The load is the force magnitude over LoadMaximum: √(190² + 40²) / 500 ≈ 0.388.
        Assert.Equal(Math.Sqrt(190 * 190 + 40 * 40) / 500, tool.Processing.Load.OutputLoad.Output, 9);
    }

    [Fact]
    public async Task DeflectionCalibrationFromKnownStrainStepsGivesTheDeflectionPerCode()
    {
        const int codesPerMillimetre = 1000;
        var (tool, module) = CreateBenderTool();
        // The first packet sets the unloaded offset.
        Stream(module, Rest, Rest);
        var calibrator = tool.StartDeflectionCalibration(2, 10, 0.999);
        Stream(module, Rest, Rest, 4);

        // Each step is started before the packets it collects, and is awaited only after they are
        // streamed.
        var reference = calibrator.AddReferenceStepAsync();
        Stream(module, Rest, Rest, 2);
        await reference;
        for (var millimetres = 1; millimetres <= 3; millimetres++)
        {
            // Channel 0 is moved 1000 codes for each millimetre of the step.
            Stream(module, Rest + millimetres * codesPerMillimetre, Rest, 4);
            var step = calibrator.AddMeasureStepAsync(millimetres);
            Stream(module, Rest + millimetres * codesPerMillimetre, Rest, 2);
            await step;
        }

        // The result is a plain bool, returned without awaiting.
        Assert.True(calibrator.CalculateResultsAsync());
        // The factors now calibrate the tool's deflection: 3 mm of strain on channel 0 reads 3 mm.
        Assert.Equal(3, tool.Processing.Deflection.OutputDeflection.Output, 9);
    }

    [Fact]
    public async Task AnApprovedDeflectionCalibrationThatTheModuleFailsToSaveDoesNotFinish()
    {
        // The Bender on a pipe link, its memory holding another blob than the host's: the save fails on the CRC
        using var hostOut = new AnonymousPipeServerStream(PipeDirection.Out);
        using var moduleOut = new AnonymousPipeServerStream(PipeDirection.Out);
        var (client, module) = await ConnectBenderModuleAsync(hostOut, moduleOut);
        // Turned off because the played memory throws on any command other than the two blob ones.
        module.IsSendingAckOnStreamingEnabled = false;
        module.Blob.Container = new BlobContainer();
        module.Blob.Container.SetCommonAppSettings(new CommonAppSettings { LoadMaximum = 500 });
        // The host takes its own blob as unmodified, while the played memory is all zeros, so the
        // CRCs differ.
        module.Blob.SetUnmodifiedBytes(module.Blob.GetBytesEntireBlob());
        _ = Task.Run(() => PlayBlobMemory(
            new PacketStreamReader(new AnonymousPipeClientStream(PipeDirection.In, hostOut.ClientSafePipeHandle)), new PacketStreamWriter(moduleOut), new byte[512]));
        var tool = new SilentToolsPlusTool(new BrameNiaNetworkClient());
        tool.SetupProcessing([module]);

        Stream(module, Rest, Rest);
        var calibrator = tool.StartDeflectionCalibration(2, 10, 0.999);
        Stream(module, Rest, Rest, 4);
        var reference = calibrator.AddReferenceStepAsync();
        Stream(module, Rest, Rest, 2);
        await reference;
        for (var millimetres = 1; millimetres <= 3; millimetres++)
        {
            Stream(module, Rest + millimetres * 1000, Rest, 4);
            var step = calibrator.AddMeasureStepAsync(millimetres);
            Stream(module, Rest + millimetres * 1000, Rest, 2);
            await step;
        }

        await using var app = TheProgram.CreateApp(Directory.CreateTempSubdirectory().FullName);
        using var context = TheProgram.CreateContext(app);
        var finished = false;
        // The Finish page gets the completed calibrator and records whether FinishEvent is raised.
        var finish = context.Render<Finish>(parameters => parameters
            .Add(f => f.Calibrator, calibrator).Add(f => f.Tool, new SilentToolsRepresentation()).Add(f => f.FinishEvent, () => finished = true));
        await finish.FindAll("button").Single(button => button.TextContent.EndsWith("Save")).ClickAsync(new());
        // Closes the pipe so the played memory stops.
        client.PacketHandler.Dispose();

        // The failed save must keep FinishEvent from being raised.
        Assert.False(finished);
    }
}
