/*
 * Reads and writes cut files: zip archives holding a plain protobuf CutFileInformation entry, an
 * encrypted metadata entry with the serialized data model, and one encrypted entry per data series
 * and per image, each named by its Guid id. In this file every encrypted entry is opened through
 * OpenStreamRead or OpenStreamWrite, whose seeds are built by concatenating the entry id (for
 * series and images), the information record's hash string and an "iv" or "key" suffix. Full loads
 * copy the file into memory and register lazy loaders that read, then drop, entries from an
 * in-memory update archive. Saves either rewrite the whole file through CutFileWriter or replace
 * only the metadata entry, and a separate reader returns subsampled values for chosen data types.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Threading.Tasks;

    using ProtoBuf;

    using Eldatix.Mitedor.Common;
    using Eldatix.Mitedor.Common.Logging;
    using Eldatix.Mitedor.Common.Math;

    /// <summary>
    /// Holds no state beyond the two entry-name constants; the public members are entry points and
    /// extension methods on BrameNiaDataModel, and the private ones build stream layers, lazy
    /// loaders and binary record readers.
    /// </summary>
    public static class CutFileOperations
    {
        /// <summary>
        /// Zip entry name of the serialized data model; readers and writers must use the same
        /// constant or the metadata cannot be found.
        /// </summary>
        internal const string MetadataFileName = "c5b0a5a6-4ab5-4820-9795-ab596a7b2cca";
        /// <summary>
        /// Zip entry name of the unencrypted CutFileInformation, which supplies the version, the
        /// compression algorithm and the hash string that seeds decryption of every other entry, so
        /// each reader here opens it first.
        /// </summary>
        internal const string CutFileInformationFileName = "9da893b2-8564-4b9f-995e-2fdeedeac2a5";

        /// <summary>
        /// Layers decryption and then decompression over the given stream; the caller reads from
        /// the returned stream and must dispose the returned disposable, which also disposes the
        /// source stream it was given.
        /// </summary>
        internal static (Stream?, IDisposable) OpenStreamRead(Stream stream, CompressionAlgorithm? compression = null, string iv = "iv", string key = "key")
        {
            var (cryptoIV, cryptoKey) = GetSeeds(iv, key);
            var cryptoStream = EncryptedFile.ReadStream(stream, cryptoIV, cryptoKey);

            // A null compression falls back to the enum's zero value, which produces a stream only
            // if it equals Brotli or Deflate; the decompressor is created with leaveOpen so it
            // does not close the crypto stream beneath it.
            Stream? decompressionStream = compression.GetValueOrDefault() switch
            {
                CompressionAlgorithm.Brotli => new BrotliStream(cryptoStream, CompressionMode.Decompress, true),
                CompressionAlgorithm.Deflate => new DeflateStream(cryptoStream, CompressionMode.Decompress, true),
                _ => null
            };

            // When no decompressor was chosen the caller gets a null stream, and every caller in
            // this file treats that as nothing to read.
            return decompressionStream == null
                ? (null, new CompositeDisposable(stream))
                : (decompressionStream, new CompositeDisposable(decompressionStream, stream));
        }

        /// <summary>
        /// The file handle is owned by the returned disposable, so the file stays open until that
        /// is disposed.
        /// </summary>
        internal static (Stream?, IDisposable) OpenFileStreamRead(string fileName, CompressionAlgorithm? compression = null, string iv = "iv", string key = "key")
        {
            return OpenStreamRead(File.OpenRead(fileName), compression, iv, key);
        }

        /// <summary>
        /// Mirror of OpenStreamRead: data written to the returned stream is compressed, then
        /// encrypted, then written into the target stream, which the returned disposable takes
        /// ownership of.
        /// </summary>
        internal static (Stream? Stream, IDisposable Disposable) OpenStreamWrite(Stream stream, CompressionAlgorithm? compression = null, string iv = "iv", string key = "key")
        {
            var (cryptoIV, cryptoKey) = GetSeeds(iv, key);
            var cryptoStream = EncryptedFile.OpenStreamForWrite(stream, cryptoIV, cryptoKey);

            // leaveOpen is true so that disposing the compressor leaves the crypto stream open for
            // its final block.
            Stream? compressionStream = compression.GetValueOrDefault() switch
            {
                CompressionAlgorithm.Brotli => new BrotliStream(cryptoStream, CompressionLevel.Optimal, true),
                CompressionAlgorithm.Deflate => new DeflateStream(cryptoStream, CompressionMode.Compress, true),
                _ => null
            };
            // Wrapping FlushFinalBlock as a disposable lets it run at a fixed point in the
            // disposal sequence.
            var cleanups = Disposable.Create(cryptoStream.FlushFinalBlock);

            // CompositeDisposable disposes in list order: the compressor first pushes its
            // remaining output into the crypto stream, then the final block is flushed, then the
            // crypto and target streams close; any other order would lose trailing bytes. With no
            // compressor the caller gets null, and the final block is flushed over an empty
            // payload.
            return compressionStream == null
                ? (null, new CompositeDisposable(cleanups, cryptoStream, stream))
                : (compressionStream, new CompositeDisposable(compressionStream, cleanups, cryptoStream, stream));
        }

        /// <summary>
        /// Opens the file with File.OpenWrite and passes it to OpenStreamWrite; the returned
        /// disposable closes it.
        /// </summary>
        internal static (Stream? Stream, IDisposable Disposable) OpenFileStreamWrite(string fileName, CompressionAlgorithm? compression = null, string iv = "iv", string key = "key")
        {
            return OpenStreamWrite(File.OpenWrite(fileName), compression, iv, key);
        }

        /// <summary>
        /// Passes 16 as the length for the IV and 32 for the key to CutFileStuff.GetSeed, so any
        /// string, including the default suffixes, yields fixed-size seeds.
        /// </summary>
        private static (byte[] IV, byte[] Key) GetSeeds(string iv, string key)
        {
            var cryptoIV = CutFileStuff.GetSeed(0, 16, iv);
            var cryptoKey = CutFileStuff.GetSeed(0, 32, key);

            return (cryptoIV, cryptoKey);
        }

        /// <summary>
        /// Writes the whole model through CutFileWriter in four fixed steps: prepare, data series,
        /// images, finish. The first tenth of the progress range covers preparation and the rest is
        /// split evenly among the three later steps.
        /// </summary>
        public static async Task<DataModelSaveResult> WriteToFileAsync(this BrameNiaDataModel dataModel, string filePath, string? fileName = null, IProgress<double>? progress = null)
        {
            progress?.Report(0);

            IProgress<double>[]? localProgresses = null;
            if (progress != null)
            {
                // With a pre-work share of 0.1 and three parts, each part spans 0.3: part 0 maps
                // its own 0..1 to 0.1..0.4, part 1 to 0.4..0.7 and part 2 to 0.7..1.0, forwarded
                // through RelayProgress to the outer progress.
                localProgresses = new IProgress<double>[3];
                const double preWorkPart = 0.1;
                double eachPartSize = (1 - preWorkPart) / localProgresses.Length;
                for (var i = 0; i < localProgresses.Length; i++)
                {
                    int partNumber = i;
                    double rangeFrom = preWorkPart + (partNumber * eachPartSize);
                    double rangeTo = preWorkPart + ((partNumber + 1) * eachPartSize);
                    localProgresses[partNumber] = new RelayProgress<double>(
                                                      pValue => NumberOperations.Map(
                                                          pValue,
                                                          0,
                                                          1,
                                                          rangeFrom,
                                                          rangeTo),
                                                      progress);
                }
            }

            // The using declaration disposes the writer even if a later step throws; steps run
            // strictly in sequence because each awaits the previous one.
            using var cutFileWriter = new CutFileWriter(dataModel, filePath, fileName);
            await cutFileWriter.PrepareFileAsync().ConfigureAwait(false);
            progress?.Report(0.1);

            await cutFileWriter.WriteAllDataSeriesAsync(localProgresses?[0]).ConfigureAwait(false);

            await cutFileWriter.WriteAllImagesAsync(localProgresses?[1]).ConfigureAwait(false);

            await cutFileWriter.FinishFileAsync(localProgresses?[2]).ConfigureAwait(false);

            progress?.Report(1);
            // Ok is returned whenever no step throws; failures surface as exceptions, not as a
            // result value.
            return DataModelSaveResult.Ok;
        }

        /// <summary>
        /// Deletes one image from the saved file and from the model, then rewrites the metadata
        /// entry so the file no longer lists it. Nothing happens when the description has no
        /// ImageId or the model has no file path.
        /// </summary>
        public static async Task RemoveImageAsync(this BrameNiaDataModel dataModel, ImageDescription imageDescription)
        {
            if (!imageDescription.ImageId.HasValue
                || dataModel.FilePath == null)
            {
                return;
            }

            var imageId = imageDescription.ImageId.Value;
            var fileEntryPath = imageId.ToString();

            // Using declarations dispose in reverse order at method end: entry stream, then
            // archive (which writes the updated zip), then the file; the archive leaves the file
            // stream open so it is closed separately.
            using var cutFileStream = File.Open(dataModel.FilePath, FileMode.Open, FileAccess.ReadWrite);
            using var zipArchive = new ZipArchive(cutFileStream, ZipArchiveMode.Update, true);

            // delete image
            var entry = zipArchive.GetEntry(fileEntryPath);
            // A missing image entry is tolerated; the model is still updated.
            entry?.Delete();

            // The model is changed before the metadata is rewritten so that the serialized model
            // already lacks this image.
            dataModel.ImageDescriptions.Remove(imageDescription);
            dataModel.Images.Remove(imageId);

            // get cut file info version and compression from file
            CutFileInformation metaFileInformation;
            // The information entry supplies the compression and hash string needed to encrypt the
            // new metadata with the same settings as the rest of the file.
            using (var informationFileItem = zipArchive.GetEntry(CutFileInformationFileName)?.Open())
            {
                metaFileInformation = Serializer.Deserialize<CutFileInformation>(informationFileItem);
            }

            // re-save metadata with encryption/compression
            var metadataFileEntry = zipArchive.GetEntry(MetadataFileName);
            // Deleting and recreating the entry replaces its contents entirely instead of
            // overwriting in place.
            metadataFileEntry?.Delete();
            metadataFileEntry = zipArchive.CreateEntry(MetadataFileName);
            using var metadataStream = metadataFileEntry.Open();
            // Metadata seeds are the hash string plus "iv" or "key", with no entry id in front,
            // unlike series and image entries.
            var (metadataLayerStream, metadataCleanupDisposable) = OpenStreamWrite(metadataStream, metaFileInformation.Compression, metaFileInformation.GetHashString() + "iv", metaFileInformation.GetHashString() + "key");
            if (metadataLayerStream != null)
            {
                await dataModel.WriteToStreamAsync(metadataLayerStream).ConfigureAwait(false);
            }

            // Must run before the entry stream and archive are disposed, so that the compressed
            // tail and final crypto block reach the entry before the archive is written out.
            metadataCleanupDisposable.Dispose();
        }

        /// <summary>
        /// Builds a reader for one record: an Int64 tick count followed by bufferSize values of
        /// dataType, returned as a DataPoint of that type. Reflection runs once here; the returned
        /// closure then reads the next record from br on every call.
        /// </summary>
        private static Func<IDataPoint?> GetReadDataPointFunction(BinaryReader br, Type dataType, int bufferSize = 1)
        {
            // Picks the shortest parameterless BinaryReader method named Read... that returns
            // dataType, e.g. ReadDouble for double or ReadInt32 for int; the length check excludes
            // the plain Read(), which also returns int. First throws if the type has no matching
            // method.
            var brReadFunction = typeof(BinaryReader)
                .GetMethods()
                .Where(m => m.ReturnType == dataType
                            && m.Name.StartsWith("Read")
                            && m.Name.Length > 4
                            && m.GetParameters().Length == 0)
                .OrderBy(m => m.Name.Length)
                .First();

            var dataPointType = typeof(DataPoint<>).MakeGenericType(dataType);

            // Each call advances br by 8 bytes plus bufferSize values; for a double series with
            // bufferSize 2 that is 8 + 16 = 24 bytes.
            return () =>
            {
                var timestamp = TimeSpan.FromTicks(br.ReadInt64());
                var data = Array.CreateInstance(dataType, bufferSize);
                for (var i = 0; i < bufferSize; i++)
                {
                    data.SetValue(brReadFunction.Invoke(br, Array.Empty<object>()), i);
                }

                // Relies on DataPoint<T> having a constructor that takes the timestamp and the
                // typed array.
                return (IDataPoint?)Activator.CreateInstance(dataPointType, timestamp, data);
            };
        }

        /// <summary>
        /// Same record reader as GetReadDataPointFunction, except the timestamp passes through
        /// alignFunction and each call then skips the given number of whole following records.
        /// </summary>
        private static Func<int, IDataPoint?> GetReadDataPointIntervalFunction(BinaryReader br, Type dataType, int bufferSize, int sampleLength, Func<TimeSpan, TimeSpan> alignFunction)
        {
            var brReadFunction = typeof(BinaryReader)
                .GetMethods()
                .Where(m => m.ReturnType == dataType
                            && m.Name.StartsWith("Read")
                            && m.Name.Length > 4
                            && m.GetParameters().Length == 0)
                .OrderBy(m => m.Name.Length)
                .First();

            var dataPointType = typeof(DataPoint<>).MakeGenericType(dataType);

            return sampleSkips =>
            {
                // Aligning here puts the subsampled points on the model's aligned time base
                // instead of the raw stored ticks.
                var timestamp = alignFunction(TimeSpan.FromTicks(br.ReadInt64()));
                var data = Array.CreateInstance(dataType, bufferSize);
                for (var i = 0; i < bufferSize; i++)
                {
                    data.SetValue(brReadFunction.Invoke(br, Array.Empty<object>()), i);
                }

                // Skips sampleSkips records of sampleLength bytes each; with an interval of 4 the
                // caller passes 3, so for 24-byte records 72 bytes are skipped after each read
                // record.
                br.ReadBytes(sampleSkips * sampleLength);
                return Activator.CreateInstance(dataPointType, timestamp, data) as IDataPoint;
            };
        }

        /// <summary>
        /// Loads only the information and metadata entries, giving a model with FilePath set but no
        /// series or images loaded. Every failure, including the missing-entry exceptions thrown
        /// inside, is rewrapped as a CutFileFormatException with one message.
        /// </summary>
        public static async Task<BrameNiaDataModel?> ReadMetadataFromFileAsync(string fileName)
        {
            try
            {
                using var zipFile = ZipFile.Open(fileName, ZipArchiveMode.Read);
                CutFileInformation metaFileInformation;
                // A missing information entry throws before anything else is opened.
                using (var informationFileItem = zipFile.GetEntry(CutFileInformationFileName)?.Open() ?? throw new CutFileFormatException("CutFileInformation not found in cut file."))
                {
                    metaFileInformation = Serializer.Deserialize<CutFileInformation>(informationFileItem);
                }

                var metadataFileItem = zipFile.GetEntry(MetadataFileName);
                using (var metadataStream = metadataFileItem?.Open() ?? throw new CutFileFormatException("Metadata not found in cut file."))
                {
                    // Metadata seeds come from the information record's hash string, so an altered
                    // information entry prevents decryption.
                    var (modelStream, cleanupDisposable) = OpenStreamRead(metadataStream, metaFileInformation.Compression, metaFileInformation.GetHashString() + "iv", metaFileInformation.GetHashString() + "key");
                    BrameNiaDataModel? result = null;
                    if (modelStream != null)
                    {
                        result = BrameNiaDataModel.CreateFromStream(modelStream);
                        result.FilePath = fileName;
                    }

                    // Disposed before the version checks, which only need the already built model.
                    cleanupDisposable.Dispose();
                    // The tuple pattern is true when either comparison is true; a null model
                    // Version compares as false, so only the file information version can then
                    // mark the model.
                    if (result != null
                        && (minVersion: (result?.Version < BrameNiaDataModel.CurrentVersion), metaFileInformation.Version < CutFileInformation.CurrentVersion)
                        is (true, _)
                        or (_, true))
                    {
                        result!.NeedsConverting = true;
                    }

                    return result;
                }
            }
            catch (Exception e)
            {
                // The inner exception keeps the original cause; callers see one exception type for
                // any read failure.
                throw new CutFileFormatException("Failed to deserialize metadata in cut file.", e);
            }
        }

        /// <summary>
        /// Saves the model back to its own file, either as a full rewrite or by replacing only the
        /// metadata entry when the series and images on disk are still valid.
        /// </summary>
        public static async Task<DataModelSaveResult> SaveAsync(this BrameNiaDataModel dataModel, IProgress<double>? progress = null)
        {
            var folder = Path.GetDirectoryName(dataModel.FilePath);
            // GetDirectoryName returns null for a null path, so one check covers an unset
            // FilePath; a bare file name with an empty directory passes it.
            if (folder == null || dataModel.FilePath == null)
            {
                return DataModelSaveResult.FileNameNotSet;
            }

            progress?.Report(0);

            // A full rewrite is needed when the file is absent, the format must be upgraded, data
            // is being trimmed, or the image list changed, because then the stored entries no
            // longer match the model.
            if (!File.Exists(dataModel.FilePath)
                || dataModel.NeedsConverting
                || dataModel.IsTrimming
                || dataModel.IsImageListModified)
            {
                return await WriteToFileAsync(dataModel, folder, dataModel.ShortFileName, progress);
            }

            var result = DataModelSaveResult.Ok;
            // The in-place update runs on the thread pool; exceptions inside it, such as a missing
            // information entry, propagate through the awaited task.
            await Task.Run(
                async () =>
                    {
                        using var cutFileStream = File.Open(dataModel.FilePath, FileMode.Open, FileAccess.ReadWrite);
                        using var zipArchive = new ZipArchive(cutFileStream, ZipArchiveMode.Update, true);

                        // get cut file info version and compression from file
                        var informationFileItem = zipArchive.GetEntry(CutFileInformationFileName)?.Open();
                        if (informationFileItem == null)
                        {
                            throw new CutFileFormatException("CutFileInformation not found in cut file.");
                        }

                        CutFileInformation metaFileInformation;
                        using (informationFileItem)
                        {
                            metaFileInformation = Serializer.Deserialize<CutFileInformation>(informationFileItem);
                        }

                        // re-save metadata with encryption/compression
                        var metadataFileEntry = zipArchive.GetEntry(MetadataFileName);
                        metadataFileEntry?.Delete();
                        metadataFileEntry = zipArchive.CreateEntry(MetadataFileName);
                        using var metadataStream = metadataFileEntry.Open();
                        // Uses the same seeds and compression as ReadMetadataFromFileAsync, so the
                        // rewritten entry stays readable by it.
                        var (metadataLayerStream, metadataCleanupDisposable) = OpenStreamWrite(metadataStream, metaFileInformation.Compression, metaFileInformation.GetHashString() + "iv", metaFileInformation.GetHashString() + "key");
                        if (metadataLayerStream != null)
                        {
                            await dataModel.WriteToStreamAsync(metadataLayerStream).ConfigureAwait(false);
                        }
                        else
                        {
                            // No layer stream means the stored compression matched neither
                            // algorithm, so the emptied metadata entry is reported as an error.
                            result = DataModelSaveResult.Error;
                        }

                        // Flushes and closes the layered streams before the entry stream and
                        // archive are disposed at the end of the lambda.
                        metadataCleanupDisposable.Dispose();
                    });

            return result;
        }

        /// <summary>
        /// Loads a complete model from a file, sets its FilePath and, when the model version is
        /// behind, runs the registered upgrade steps in order and saves the upgraded model. Returns
        /// null when the file is missing or the stream cannot be read as a model.
        /// </summary>
        public static async Task<BrameNiaDataModel?> ReadAllFromFileAsync(string fileName, IProgress<double>? progress = null)
        {
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Opening file {0}", fileName);
            }

            if (!File.Exists(fileName))
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, "File {0} does not exist", fileName);
                }

                return null;
            }

            // The whole file is copied into memory, so the update-mode archive opened later on
            // this copy can delete entries without touching the file on disk.
            var entireFileMemoryStream = new MemoryStream((int)new FileInfo(fileName).Length);
            using (var cutFileStream = File.OpenRead(fileName))
            {
                await cutFileStream.CopyToAsync(entireFileMemoryStream).ConfigureAwait(false);
            }

            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Finished reading file {0} to RAM", fileName);
            }

            var dataModel = await ReadAllFromStreamAsync(entireFileMemoryStream, progress).ConfigureAwait(false);

            if (dataModel == null)
            {
                return null;
            }

            dataModel.FilePath = fileName;
            // A null version is treated as 0, so such a model goes through every upgrade step.
            var version = dataModel.Version ?? 0;
            if (version < BrameNiaDataModel.CurrentVersion)
            {
                var upgradeTasks = DataModelUpgrade.GetDataModelUpgradeTasks(version);
                // Steps run one version at a time: from version 3 with CurrentVersion 5, tasks 4
                // then 5 run if registered. A step with no registered task is skipped and leaves
                // Version where it was.
                for (var newVersion = (dataModel.Version ?? 0) + 1; newVersion <= BrameNiaDataModel.CurrentVersion; newVersion++)
                {
                    if (upgradeTasks.TryGetValue(newVersion, out var upgradeTask))
                    {
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, "Upgrading data model {0} from version {1} to {2}", dataModel.ShortFileName, dataModel.Version ?? 0, newVersion);
                        }

                        await upgradeTask(dataModel).ConfigureAwait(false);
                        dataModel.Version = newVersion;
                    }
                }

                // The upgraded model is saved back at once; the save result is only logged, not
                // returned.
                var saveResult = await dataModel.SaveAsync();
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "Upgraded data model from version {0} to {1}, Save result: {2}", version, dataModel.Version, saveResult);
                }
            }

            return dataModel;
        }

        /// <summary>
        /// Builds a model from a whole cut file held in a seekable stream. A first read-only pass
        /// loads the information, metadata and first timestamps; a second update-mode archive backs
        /// lazy loaders for each series and image. Returns null on any missing entry, missing
        /// series id or unreadable metadata.
        /// </summary>
        public static async Task<BrameNiaDataModel?> ReadAllFromStreamAsync(Stream entireFileMemoryStream, IProgress<double>? progress = null)
        {
            BrameNiaDataModel? dataModel = null;
            CutFileInformation cutFileInformation;
            // leaveOpen keeps the stream usable for the second archive after this one is disposed.
            using (var zipFile = new ZipArchive(entireFileMemoryStream, ZipArchiveMode.Read, true))
            {
                var metaFileItem = zipFile.GetEntry(CutFileInformationFileName);
                if (metaFileItem == null)
                {
                    return null;
                }

                using (var metaFileInformationStream = metaFileItem.Open())
                {
                    cutFileInformation = Serializer.Deserialize<CutFileInformation>(metaFileInformationStream);
                }

                var metadataFileItem = zipFile.GetEntry(MetadataFileName);
                if (metadataFileItem == null)
                {
                    return null;
                }

                using (var metadataStream = metadataFileItem.Open())
                {
                    var (modelStream, cleanupDisposable) = OpenStreamRead(metadataStream, cutFileInformation.Compression, cutFileInformation.GetHashString() + "iv", cutFileInformation.GetHashString() + "key");
                    if (modelStream != null)
                    {
                        dataModel = BrameNiaDataModel.CreateFromStream(modelStream);
                    }

                    cleanupDisposable.Dispose();
                }

                if (dataModel == null)
                {
                    return null;
                }

                // Marks the model for a full rewrite on the next save if either the model or the
                // file layout is older than current.
                if (dataModel.Version < BrameNiaDataModel.CurrentVersion
                    || cutFileInformation.Version < CutFileInformation.CurrentVersion)
                {
                    dataModel.NeedsConverting = true;
                }

                // Read first timestamps
                if (!TrySetFirstTimestamps(dataModel, cutFileInformation, zipFile))
                {
                    return null;
                }
            }

            // Rewinds the shared stream before the second archive is opened on it.
            entireFileMemoryStream.Seek(0, SeekOrigin.Begin);
            // Not disposed here: the lazy loaders keep using it, and they delete entries from it
            // after reading, so it must be in update mode.
            var zipArchive = new ZipArchive(entireFileMemoryStream, ZipArchiveMode.Update);

            var progressCounter = 0d;
            // Progress counts loader registrations, not actual data reads, which happen later when
            // each lazy value is requested.
            var progressCounterTarget = dataModel.DataDescriptions.Count + dataModel.ImageDescriptions.Count;

            foreach (var dataDescription in dataModel.DataDescriptions)
            {
                // One series without an id abandons the whole load, unlike images, which are
                // skipped.
                if (dataDescription.DataSeriesId == null)
                {
                    return null;
                }

                var dataSeries = GetDataSeries(dataDescription, cutFileInformation, zipArchive, true);
                // Dictionary.Add throws if two descriptions share a series id.
                dataModel.DataSeries.Add(dataDescription.DataSeriesId!.Value, dataSeries);
                progress?.Report(++progressCounter / progressCounterTarget);
                // Yields for at least a millisecond after each item so the caller's context can
                // run, for example to show progress.
                await Task.Delay(1);
            }

            foreach (var imageDescription in dataModel.ImageDescriptions)
            {
                // An image without an id is logged and left out of Images.
                if (imageDescription.ImageId == null)
                {
                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information, "An ImageDescription in file {0} was missing ImageId", dataModel.ShortFileName);
                    }

                    continue;
                }

                var image = GetImage(imageDescription, cutFileInformation, zipArchive, true);
                dataModel.Images.Add(imageDescription.ImageId!.Value, image);
                progress?.Report(++progressCounter / progressCounterTarget);
                await Task.Delay(1);
            }

            // Runs after all loaders are registered, so these calculations can reach series and
            // image data through them.
            await dataModel.CalculatePointsOfInterestsTimestampsAsync().ConfigureAwait(false);
            await dataModel.CalculateImageTimestampsAsync().ConfigureAwait(false);

            return dataModel;
        }

        /// <summary>
        /// Replaces FirstTimestamps with the first tick count of every non-clock series. Returns
        /// false on the first description without a series id or without an entry, leaving the
        /// dictionary partly filled.
        /// </summary>
        private static bool TrySetFirstTimestamps(BrameNiaDataModel dataModel, CutFileInformation cutFileInformation, ZipArchive readZipArchive)
        {
            dataModel.FirstTimestamps = new Dictionary<Guid, TimeSpan>();
            // Null descriptions and clock series are skipped; clock series get no first timestamp.
            foreach (var dataDescription in dataModel.DataDescriptions.Where(dm => dm != null && dm.Classification.GetValueOrDefault() != DataClassification.Clock))
            {
                if (dataDescription!.DataSeriesId == null)
                {
                    return false;
                }

                var entry = readZipArchive.GetEntry(dataDescription.DataSeriesId.Value.ToString());
                if (entry == null)
                {
                    return false;
                }

                using var dataseriesStream = entry.Open();
                // Series seeds are the series id, then the hash string, then "iv" or "key".
                var (stream, disposable) = OpenStreamRead(dataseriesStream, cutFileInformation.Compression, dataDescription.DataSeriesId.Value.ToString() + cutFileInformation.GetHashString() + "iv", dataDescription.DataSeriesId.Value.ToString() + cutFileInformation.GetHashString() + "key");
                if (stream != null)
                {
                    using var br = new BinaryReader(stream);
                    // The first 8 bytes of a series are the tick count of its first record, so
                    // only that much is decoded; a null stream adds no entry but still counts as
                    // success.
                    dataModel.FirstTimestamps.Add(dataDescription.DataSeriesId!.Value, TimeSpan.FromTicks(br.ReadInt64()));
                }

                // Disposes the layered streams and the entry stream once the first timestamp has
                // been read.
                disposable.Dispose();
            }

            // True here means every eligible series had an id and an entry.
            return true;
        }

        /// <summary>
        /// Wraps the read of one image entry in a Lazy, so it runs on the thread pool the first
        /// time Value is requested and later requests get the same task. Yields empty bytes when
        /// the entry is missing.
        /// </summary>
        private static Lazy<Task<ReadOnlyMemory<byte>>> GetImage(ImageDescription imageDescription, CutFileInformation cutFileInformation, ZipArchive zipArchive, bool deleteEntryAfterRead)
        {
            return new Lazy<Task<ReadOnlyMemory<byte>>>(
                async () =>
                    {
                        if (Log.CheckLogLevel(LogLevel.Trace))
                        {
                            Log.Write(LogLevel.Trace, "Opening image {0}", imageDescription.ImageId!.Value);
                        }

                        var imageBytes = ReadOnlyMemory<byte>.Empty;
                        await Task.Run(
                            () =>
                                {
                                    var entry = zipArchive.GetEntry(imageDescription.ImageId!.GetValueOrDefault().ToString());
                                    // A missing entry returns before the delete step, leaving
                                    // imageBytes empty.
                                    if (entry == null)
                                    {
                                        return;
                                    }

                                    using (var entryStream = entry.Open())
                                    {
                                        var (stream, disposable) = OpenStreamRead(entryStream, cutFileInformation.Compression, imageDescription.ImageId!.Value.ToString() + cutFileInformation.GetHashString() + "iv", imageDescription.ImageId!.Value.ToString() + cutFileInformation.GetHashString() + "key");
                                        var memoryStream = new MemoryStream();
                                        try
                                        {
                                            // An InvalidOperationException during copying is
                                            // logged and whatever was copied so far is returned.
                                            stream?.CopyTo(memoryStream);
                                        }
                                        catch (InvalidOperationException e)
                                        {
                                            if (Log.CheckLogLevel(LogLevel.Warning))
                                            {
                                                Log.Write(LogLevel.Warning, "Something wrong when reading stream from cut file entry: {0}", entry.Name);
                                                Log.Write(LogLevel.Warning, "EXCEPTION: {0}", e.Message);
                                                Log.Write(LogLevel.Warning, "STACKTRACE: {0}", e.StackTrace);
                                            }
                                        }
                                        finally
                                        {
                                            disposable.Dispose();
                                        }

                                        memoryStream.Seek(0, SeekOrigin.Begin);
                                        imageBytes = memoryStream.ToArray();
                                    }

                                    // Deletion only works on an update-mode archive; the loader's
                                    // own result stays cached in the Lazy, so the entry is no
                                    // longer needed.
                                    if (deleteEntryAfterRead)
                                    {
                                        entry.Delete();
                                    }
                                }).ConfigureAwait(false);
                        return imageBytes;
                    });
        }

        /// <summary>
        /// Wraps decoding of one series entry in a Lazy, like GetImage: the entry is decrypted into
        /// memory, split into fixed-size records and turned into data points on first access.
        /// Decode problems are logged and yield a partial list; a missing entry throws out of the
        /// task.
        /// </summary>
        private static Lazy<Task<IList<IDataPoint>>> GetDataSeries(DataDescription dataDescription, CutFileInformation cutFileInformation, ZipArchive zipArchive, bool deleteEntryAfterRead)
        {
            return new Lazy<Task<IList<IDataPoint>>>(
                async () =>
                    {
                        if (Log.CheckLogLevel(LogLevel.Trace))
                        {
                            Log.Write(LogLevel.Trace, "Opening {0}", dataDescription.DataSeriesId!.Value);
                        }

                        // NumberOfSamples only sizes the list; the actual count comes from the
                        // entry length.
                        var dataPointList = new List<IDataPoint>(dataDescription.NumberOfSamples.GetValueOrDefault());
                        var bufferSize = dataDescription.BufferSize.GetValueOrDefault(1);
                        await Task.Run(
                            () =>
                                {
                                    var itemType = dataDescription.UnderlyingDataType;
                                    var entry = zipArchive.GetEntry(dataDescription.DataSeriesId.GetValueOrDefault().ToString());
                                    try
                                    {
                                        // This exception is not one of the caught types, so it
                                        // escapes to whoever awaits the loader, and the delete
                                        // step does not run.
                                        using var dataseriesStream = entry?.Open() ?? throw new CutFileFormatException($"Entry for dataseries {dataDescription.DataSeriesId} not found in cut file.");
                                        var (stream, disposable) = OpenStreamRead(dataseriesStream, cutFileInformation.Compression, dataDescription.DataSeriesId.Value.ToString() + cutFileInformation.GetHashString() + "iv", dataDescription.DataSeriesId.Value.ToString() + cutFileInformation.GetHashString() + "key");
                                        var memoryStream = new MemoryStream();
                                        try
                                        {
                                            stream?.CopyTo(memoryStream);
                                        }
                                        catch (InvalidOperationException e)
                                        {
                                            if (Log.CheckLogLevel(LogLevel.Warning))
                                            {
                                                Log.Write(LogLevel.Warning, "Something wrong when reading stream from cut file entry: {0}", entry.Name);
                                                Log.Write(LogLevel.Warning, "EXCEPTION: {0}", e.Message);
                                                Log.Write(LogLevel.Warning, "STACKTRACE: {0}", e.StackTrace);
                                            }
                                        }
                                        finally
                                        {
                                            disposable.Dispose();
                                        }

                                        memoryStream.Seek(0, SeekOrigin.Begin);

                                        // Records are divided out by size and multiplied back by
                                        // bufferSize: for a double series with bufferSize 4, a
                                        // record is 8 + 32 = 40 bytes, so a 4000-byte stream gives
                                        // 100 records and 400 samples. A trailing partial record
                                        // is dropped by the integer division.
                                        var samplesInStreamLong = ((long)(memoryStream.Length / (Marshal.SizeOf<long>() + (bufferSize * Marshal.SizeOf(itemType))))) * bufferSize;
                                        // A mismatch is only logged; decoding goes ahead with the
                                        // count found in the stream.
                                        if (samplesInStreamLong != dataDescription.NumberOfSamples.GetValueOrDefault())
                                        {
                                            if (Log.CheckLogLevel(LogLevel.Information))
                                            {
                                                Log.Write(LogLevel.Information, "Number of samples mismatch in stream, series {0}. Found: {1}, expected: {2}", dataDescription.DataSeriesId.GetValueOrDefault().ToString(), samplesInStreamLong, dataDescription.NumberOfSamples.GetValueOrDefault());
                                            }
                                        }

                                        var readCount = 0;

                                        // Converts the sample count back to records, 100 in the
                                        // example above, and one call to the reader consumes one
                                        // record.
                                        var numOfSamples = samplesInStreamLong / bufferSize;
                                        using var br = new BinaryReader(memoryStream);
                                        var getReadDataPointFunction = GetReadDataPointFunction(br, itemType, bufferSize);
                                        var missingDatapointCount = 0;
                                        // Post-increment makes the body run exactly numOfSamples
                                        // times.
                                        while (readCount++ < numOfSamples)
                                        {
                                            var dataPoint = getReadDataPointFunction();
                                            if (dataPoint != null)
                                            {
                                                dataPointList.Add(dataPoint);
                                            }
                                            else
                                            {
                                                missingDatapointCount++;
                                            }
                                        }

                                        if (missingDatapointCount > 0 && Log.CheckLogLevel(LogLevel.Information))
                                        {
                                            Log.Write(LogLevel.Information, "Missing {1} datapoint(s) while reading series {0}", dataDescription.DataSeriesId.GetValueOrDefault().ToString(), missingDatapointCount);
                                        }
                                    }
                                    catch (InvalidDataException e)
                                    {
                                        // InvalidDataException, for example from decryption or
                                        // decompression, is logged and the points read so far are
                                        // kept.
                                        if (Log.CheckLogLevel(LogLevel.Warning))
                                        {
                                            Log.Write(LogLevel.Warning, "Something wrong when reading stream from cut file entry: {0}", entry?.Name);
                                            Log.Write(LogLevel.Warning, "EXCEPTION: {0}", e.Message);
                                            Log.Write(LogLevel.Warning, "STACKTRACE: {0}", e.StackTrace);
                                        }
                                    }

                                    // Runs whether or not decoding failed, unless the entry was
                                    // missing and an exception already left.
                                    if (deleteEntryAfterRead)
                                    {
                                        entry?.Delete();
                                    }
                                });
                        return dataPointList;
                    }
            );
        }

        /// <summary>
        /// Returns, for each requested data type id, about wantedNumberOfSamples time-aligned
        /// values read at an even interval, without loading whole series. Ids that are null,
        /// unknown, without a series id or without an entry are left out of the result.
        /// </summary>
        public static async Task<IEnumerable<KeyValuePair<string, IEnumerable<KeyValuePair<TimeSpan, double>>>>> ReadSimpleFirstSpecificFromFileAsync(string fileName, int wantedNumberOfSamples, params string[] dataTypeIds)
        {
            // An in-memory copy backs the archive used for first timestamps, while the series are
            // read from a second handle on the file.
            var entireFileMemoryStream = new MemoryStream((int)new FileInfo(fileName).Length);
            using (var cutFileStream = File.OpenRead(fileName))
            {
                await cutFileStream.CopyToAsync(entireFileMemoryStream).ConfigureAwait(false);
            }

            var result = new List<KeyValuePair<string, IEnumerable<KeyValuePair<TimeSpan, double>>>>();
            // Read mode is enough because nothing is deleted from this archive; the clock loaders
            // registered below use it too.
            using (var cutFileStream = File.OpenRead(fileName))
            {
                using var zipFile = new ZipArchive(cutFileStream, ZipArchiveMode.Read, true);
                CutFileInformation cutFileInformation;
                using (var metaFileInformationStream = zipFile.GetEntry(CutFileInformationFileName)?.Open() ?? throw new CutFileFormatException("CutFileInformation not found in cut file."))
                {
                    cutFileInformation = Serializer.Deserialize<CutFileInformation>(metaFileInformationStream);
                }

                var metadataFileItem = zipFile.GetEntry(MetadataFileName) ?? throw new CutFileFormatException("Metadata not found in cut file.");

                BrameNiaDataModel? dataModel = null;
                using (var metadataStream = metadataFileItem.Open())
                {
                    var (stream, disposable) = OpenStreamRead(metadataStream, cutFileInformation.Compression, cutFileInformation.GetHashString() + "iv", cutFileInformation.GetHashString() + "key");
                    try
                    {
                        if (stream != null)
                        {
                            dataModel = BrameNiaDataModel.CreateFromStream(stream);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while building the model surfaces as CutFileFormatException
                        // with the original as inner exception.
                        throw new CutFileFormatException("Failed to deserialize metadata in cut file.", e);
                    }
                    finally
                    {
                        disposable.Dispose();
                    }
                }

                if (dataModel == null)
                {
                    // A null model here means the stored compression matched neither algorithm, so
                    // there is nothing to read.
                    return Array.Empty<KeyValuePair<string, IEnumerable<KeyValuePair<TimeSpan, double>>>>();
                }

                if (dataModel.Version < BrameNiaDataModel.CurrentVersion
                    || cutFileInformation.Version < CutFileInformation.CurrentVersion)
                {
                    dataModel.NeedsConverting = true;
                }

                using (var entireFileZipArchive = new ZipArchive(entireFileMemoryStream, ZipArchiveMode.Read, true))
                {
                    // The boolean result is ignored; first timestamps for series that can be found
                    // are still set.
                    TrySetFirstTimestamps(dataModel, cutFileInformation, entireFileZipArchive);
                }

                // Clock series are registered as lazy loaders without deletion, ahead of the loop
                // that asks the model for alignment functions; the indexer replaces any loader
                // already present.
                foreach (var clockDataDescription in dataModel.DataDescriptions.Where(dd => dd.Classification.GetValueOrDefault() == DataClassification.Clock))
                {
                    dataModel.DataSeries[clockDataDescription.DataSeriesId.Value] = GetDataSeries(clockDataDescription, cutFileInformation, zipFile, false);
                }

                // A null params array is treated as empty, giving an empty result.
                var dataTypeIdArray = dataTypeIds ?? Array.Empty<string>();
                for (var i = 0; i < dataTypeIdArray.Length; i++)
                {
                    var dataTypeId = dataTypeIdArray[i];
                    if (dataTypeId == null)
                    {
                        continue;
                    }

                    // Guid.Parse throws on a string that is not a Guid, and it runs inside the
                    // predicate for each description compared.
                    var dataDescription = dataModel.DataDescriptions.FirstOrDefault(dd => dd.DataTypeId == Guid.Parse(dataTypeId));

                    if (dataDescription == null || !dataDescription.DataSeriesId.HasValue)
                    {
                        continue;
                    }

                    var dataSeriesId = dataDescription.DataSeriesId.Value.ToString();
                    var entry = zipFile.GetEntry(dataSeriesId);
                    if (entry == null)
                    {
                        continue;
                    }

                    var numSamples = dataDescription.NumberOfSamples.GetValueOrDefault();
                    // With 10000 samples and 1000 wanted the interval is 10; with 50 samples and
                    // 200 wanted it is 0, raised to 1 so every record is read.
                    var readInterval = Math.Max(numSamples / wantedNumberOfSamples, 1);
                    var bufferSize = dataDescription.BufferSize.GetValueOrDefault(1);
                    var itemType = dataDescription.UnderlyingDataType;
                    // Byte length of one stored record, used to skip records; a double series with
                    // bufferSize 1 gives 8 + 8 = 16 bytes.
                    var sampleLength = Marshal.SizeOf<long>() + (bufferSize * Marshal.SizeOf(itemType));

                    // Obtained before the entry is opened and applied to each timestamp in the
                    // reader.
                    var alignFunction = await dataModel.GetTimeAlignedFunctionAsync(dataDescription.DataSeriesId.Value);
                    using var entryStream = entry.Open();
                    var (stream, disposable) = OpenStreamRead(entryStream, cutFileInformation.Compression, dataDescription.DataSeriesId.Value.ToString() + cutFileInformation.GetHashString() + "iv", dataDescription.DataSeriesId.Value.ToString() + cutFileInformation.GetHashString() + "key");
                    if (stream == null)
                    {
                        continue;
                    }

                    using var br = new BinaryReader(stream);

                    var getReadDataPointFunction = GetReadDataPointIntervalFunction(br, itemType, bufferSize, sampleLength, alignFunction);
                    var dataPoints = new List<IDataPoint>();
                    // With interval 10 and 10000 samples, 1000 records are read, each call reading
                    // one record and skipping the next 9.
                    var readCount = numSamples / readInterval;
                    for (var j = 0; j < readCount; j++)
                    {
                        var dataPoint = getReadDataPointFunction(readInterval - 1);
                        if (dataPoint != null)
                        {
                            dataPoints.Add(dataPoint);
                        }
                    }

                    // Closes the decryption layers before the converted points are stored; the
                    // entry stream and reader close at the end of each iteration.
                    disposable.Dispose();
                    result.Add(new KeyValuePair<string, IEnumerable<KeyValuePair<TimeSpan, double>>>(dataTypeId, dataPoints.ConvertToKeyValuePair<double>()));
                }
            }

            // Entries follow the order of dataTypeIds, and a repeated id appears once per
            // occurrence.
            return result;
        }
    }
}
