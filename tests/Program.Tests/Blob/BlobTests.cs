/*
 * Checks the blob formats stored on tools. Entries written by BlobWriter are parsed back by
 * BlobReader, including nested sensor entries with channel arrays. Old Box1 blobs, both the
 * hand-built entry format and the protobuf-based default, are converted into the current
 * BlobContainer. A BlobData object's CRC shows whether a chip holds every chunk written to it.
 * Each test builds its raw bytes through the Write helper and compares what comes back with what
 * went in.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Sensors.Blob.OldOld;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.DataIntegrity.Crc;
using BlobData = Eldatix.Mitedor.Common.Blob.BlobData;
using BlobInformation = Eldatix.Mitedor.Common.Blob.BlobInformation;
using static Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld.SilentToolsBlobSpecification;

namespace Program.Tests.Blob;

public class BlobTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so InitializeBlobData from the statically
    /// imported specification runs before each one.
    /// </summary>
    public BlobTests() => InitializeBlobData();

    /// <summary>
    /// Collects everything a BlobWriter emits into a byte array. The inner using block ends the
    /// writer before ToArray is called, so the bytes are taken only once the writer is finished.
    /// </summary>
    private static byte[] Write(Action<BlobWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new BlobWriter(stream)) { write(writer); }
        return stream.ToArray();
    }

    [Fact]
    public void EntriesWrittenByBlobWriterAreReadBackByBlobReader()
    {
        // Three entries of different kinds, so the reader has to give each one back with its own
        // entry class and in the order written.
        IBlobEntry[] entries =
        [
            new BlobEntryInt { Id = ID_BLOB_VERSION, Value = 2 },
            new BlobEntryDouble { Id = ID_TEMPERATURE_WARNING_HIGH, Value = 65.5 },
            new BlobEntryString { Id = ID_TOOL_ADAPTER_NAME, Value = "Adapter A" },
        ];
        var bytes = Write(writer => writer.Write(entries));

        var read = new BlobReader(bytes).ReadBlobEntries();

        // Ids and runtime types are compared as tuples, so an entry read back under the right id
        // but as a different entry class still fails.
        Assert.Equal(entries.Select(e => (e.Id, e.GetType())), read.Select(e => (e.Id, e.GetType())));
        Assert.Equal(65.5, read[1].GetValue<double>());
        Assert.Equal("Adapter A", read[2].GetValue<string>());
        // GetBlobVersion works on the raw bytes rather than on parsed entries, and must find the
        // value 2 written under ID_BLOB_VERSION.
        Assert.Equal(2, BlobEntryExtensions.GetBlobVersion(bytes));
    }

    [Fact]
    public void AccelerometerEntryWithChannelsIsReadBackAsWritten()
    {
        // Three channels with offsets 2048 to 2050 and one calibration setting of twelve values. A
        // wrong channel count or a wrong array length would show in the checks below.
        var accelerometer = new AccelerometerSpecification
        {
            MaxG = 2, IsEnabled = true, RotationAngles = new double[3],
            Channels = [new() { Offset = 2048, IsEnabled = true }, new() { Offset = 2049, IsEnabled = true }, new() { Offset = 2050, IsEnabled = true }],
            CalibrationFactors = [new CalibrationSetting { CalibrationValues = [0.5, 0, 0, 0, 0, -0.5, 0, 0, 0, 0, 0.25, 0] }],
        };
        // A plain int entry follows the nested accelerometer entry. If the reader consumed too few
        // or too many bytes for the nested entry, the 7 would not come back.
        var bytes = Write(writer => writer.Write(new IBlobEntry[] { new BlobEntryAccelerometer { Id = ID_ACCELEROMETER, Value = accelerometer }, new BlobEntryInt { Id = ID_FFT_WINDOW_SIZE, Value = 7 } }));

        var read = new BlobReader(bytes).ReadBlobEntries();

        var back = read[0].GetValue<AccelerometerSpecification>();
        // MaxG reads back as a float (2f) while the channel offset is a double; the last channel
        // checks that all three channels were read.
        Assert.Equal((2f, 2050.0), (back.MaxG!.Value, back.Channels[2].Offset!.Value));
        Assert.Equal(accelerometer.CalibrationFactors[0].CalibrationValues, back.CalibrationFactors[0].CalibrationValues);
        Assert.Equal(7, read[1].GetValue<int>());
    }

    [Fact]
    public void StrainGaugeEntryWithChannelsIsReadBackAsWritten()
    {
        // Two channels and two calibration arrays of six values each. The register bytes only need
        // to survive the round trip.
        var strainGauge = new StrainGaugeSpecification
        {
            BufferSize = 32, IsEnabled = true, DacRegisterByte = 0, FilterRegisterBytes = [0x00, 0x02, 0x1E], ModeRegisterBytes = [0x80, 0x21],
            Channels = [new() { Offset = 4096, IsEnabled = true }, new() { Offset = 4097, IsEnabled = true }],
            CalibrationFactorsForce = [new CalibrationSetting { CalibrationValues = [0.1, 0, 0, 0, -0.2, 0] }],
            CalibrationFactorsDeflection = [new CalibrationSetting { CalibrationValues = [0.01, 0, 0, 0, -0.02, 0] }],
        };
        // As with the accelerometer, the trailing int entry shows that the reader stopped exactly
        // at the end of the strain gauge entry.
        var bytes = Write(writer => writer.Write(new IBlobEntry[] { new BlobEntryStrainGauge { Id = ID_STRAIN_GAUGE, Value = strainGauge }, new BlobEntryInt { Id = ID_FFT_WINDOW_SIZE, Value = 7 } }));

        var read = new BlobReader(bytes).ReadBlobEntries();

        var back = read[0].GetValue<StrainGaugeSpecification>();
        Assert.Equal(4097.0, back.Channels![1].Offset);
        Assert.Equal(strainGauge.CalibrationFactorsForce[0].CalibrationValues, back.CalibrationFactorsForce![0].CalibrationValues);
        Assert.Equal(strainGauge.CalibrationFactorsDeflection[0].CalibrationValues, back.CalibrationFactorsDeflection![0].CalibrationValues);
        Assert.Equal(7, read[1].GetValue<int>());
    }

    [Fact]
    public void EntryBlobOfABox1ToolConvertsToTheCurrentContainer()
    {
        // Builds a version-1 blob by hand. The accelerometer entry is written field by field, as
        // the tool stores it, rather than through an entry class.
        var bytes = Write(writer =>
        {
            writer.Write(new BlobEntryInt { Id = ID_BLOB_VERSION, Value = 1 });
            // An accelerometer entry as the tool stores it: channels, max g, angle, enabled; then per channel
            // offset, calibration factor, direction, enabled.
            writer.Write(ID_ACCELEROMETER);
            // Header fields: channel count 3, max g 2.0, angle 0.0, enabled.
            writer.Write((byte)3); writer.Write(2.0); writer.Write(0.0); writer.Write(true);
            for (byte channel = 0; channel < 3; channel++)
            {
                // Per channel: offset 2048, calibration factor 0.5, direction channel + 4 (giving
                // 4, 5, 6), enabled.
                writer.Write(2048.0); writer.Write(0.5); writer.Write((byte)(channel + 4)); writer.Write(true);
            }
            writer.Write(new BlobEntryDouble { Id = ID_FILTER_CUTOFF_FREQUENCY, Value = 400 });
            writer.Write(new BlobEntryDouble { Id = ID_SURFACE_ROUGHNESS_LEVEL_MAXIMUM, Value = 10 });
            writer.Write(new BlobEntryDouble { Id = ID_SURFACE_ROUGHNESS_LEVEL_FINISHING, Value = 1 });
            writer.Write(new BlobEntryDouble { Id = ID_IN_CUT_THRESHOLD, Value = 2 });
            writer.Write(new BlobEntryString { Id = ID_TOOL_ADAPTER_NAME, Value = "Adapter A" });
        });

        // The converter takes the raw version-1 bytes and yields a container that still reports
        // Version 1.
        var container = bytes.ConvertToBlobContainerBox1();

        Assert.Equal(1, container.Version);
        Assert.Equal(400, container.GetSensorSettings<Box1Settings>().LowPassFilterCutoffFrequency);
        // The finishing roughness, written as 1, comes back as 0.1 to three places, so the
        // conversion changes its scale.
        Assert.Equal(0.1, container.GetAppSettings<AccelerometerAppSettings>().ProcessPresets![0].SurfaceRoughnessFinishing, 3);
        var common = container.GetCommonAppSettings();
        // The in-cut threshold written as 2 comes back as an InCutSensitivity of 0.5.
        Assert.Equal(("Adapter A", 0.5), (common.AdapterName, common.InCutSensitivity));
        // 12 calibration factors (in m/s², direction 4 = +X), 3 offsets, 3 rotation angles.
        Assert.Equal(18, container.OldCalibrationValues.Count);
        // Index 0 holds the first calibration factor, 0.5 multiplied by 9.82175. Index 12 holds
        // the first offset, stored after the twelve factors.
        Assert.Equal(0.5 * 9.82175, container.OldCalibrationValues[0], 6);
        Assert.Equal(2048, container.OldCalibrationValues[12]);
    }

    [Fact]
    public void ProtobufBlobOfABox1ToolConvertsToTheCurrentContainer()
    {
        // A default protobuf-era Box1 blob that includes calibration values. Its bytes go through
        // the same converter as the hand-built entry blob.
        IBlobSpecification old = DefaultBlobConstructors.CreateDefaultBlobBox1(isCalibrationValuesIncluded: true);

        var container = old.GetBytes().ConvertToBlobContainerBox1();

        Assert.Equal(400, container.GetSensorSettings<Box1Settings>().LowPassFilterCutoffFrequency);
        var preset = container.GetAppSettings<AccelerometerAppSettings>().ProcessPresets![0];
        // The roughness is rounded before the tuple comparison because Assert.Equal on tuples
        // takes no precision argument.
        Assert.Equal((0.1, 900), (System.Math.Round(preset.SurfaceRoughnessFinishing, 3), preset.InsertDurationSecondsWarning));
    }

    [Fact]
    public void ChipMissingAWriteFailsTheCrcCheckAndADamagedBlobIsNotRead()
    {
        // A 256-byte EEPROM blob, written to the chip in chunks of at most BlobBufferSize (16
        // bytes).
        var blob = new BlobData { Information = new BlobInformation { StorageType = BlobStorageType.Eeprom, BlobSize = 256, BlobBufferSize = 16 } };
        // The unmodified bytes stand for the chip's contents before writing. Setting a new
        // container afterwards makes the serialised blob differ from them.
        blob.InitializeUnmodifiedBlobBytes();
        blob.Container = new BlobContainer();
        blob.Container.SetCommonAppSettings(new CommonAppSettings { AdapterName = "Adapter A", LoadMaximum = 7000 });
        // The clone is the simulated chip, patched below one write at a time.
        var chip = (byte[])blob.GetUnmodifiedBytes().Clone();

        // The differences are the chunked writes needed to bring the chip from the unmodified
        // bytes to the new container. Each chunk holds 1 to 16 bytes.
        var writes = blob.GetWritableBlobBytesDifferences();
        Assert.All(writes, write => Assert.InRange(write.SubArray.Length, 1, 16));
        // Applying every write but the first simulates a lost write: the chip's CRC then differs
        // from the CRC of the whole new blob.
        foreach (var write in writes.Skip(1))
        {
            Array.Copy(write.SubArray, 0, chip, write.Index, write.SubArray.Length);
        }
        Assert.NotEqual(blob.GetCrcEntireBlob(), Crc16Ccitt.CalculateCrc16Ccitt(chip));

        // Once the first write lands as well, the chip matches the blob and the CRCs agree.
        Array.Copy(writes[0].SubArray, 0, chip, writes[0].Index, writes[0].SubArray.Length);
        Assert.Equal(blob.GetCrcEntireBlob(), Crc16Ccitt.CalculateCrc16Ccitt(chip));
        // The completed chip becomes the unmodified bytes, and TryReplaceContainer parses it back
        // into a container holding the adapter name.
        blob.SetUnmodifiedBytes(chip);
        Assert.True(blob.TryReplaceContainer());
        Assert.Equal("Adapter A", blob.Container.GetCommonAppSettings().AdapterName);

        var damaged = (byte[])chip.Clone();
        // Flips every bit of byte 4, so the damaged copy differs from the good chip.
        damaged[4] ^= 0xFF;
        blob.SetUnmodifiedBytes(damaged);
        // GetCrcUnmodifiedBlob now covers the damaged bytes, so it no longer matches the good
        // chip's CRC and TryReplaceContainer refuses them.
        Assert.NotEqual(Crc16Ccitt.CalculateCrc16Ccitt(chip), blob.GetCrcUnmodifiedBlob());
        Assert.False(blob.TryReplaceContainer());
    }
}
