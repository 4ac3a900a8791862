/*
 * Writes a data model to a cut file, a zip archive, and needs its methods called in this order:
 * the constructor, PrepareFileAsync, WriteAllDataSeriesAsync and WriteAllImagesAsync, then
 * FinishFileAsync. PrepareFileAsync opens the file and archive and writes the information entry.
 * Each series and image becomes its own entry through WriteEntry. FinishFileAsync adds the
 * metadata entry, closes archive and file, and updates the model. The archive and file stream stay
 * open between Prepare and Finish, and every layered entry derives its iv and key seeds from
 * cutFileInformation's hash string. Dispose releases both if FinishFileAsync is never reached.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading.Tasks;

    using ProtoBuf;

    /// <summary>
    /// Writes a whole data model as a cut file: a zip archive holding the <see cref="CutFileInformation"/> entry,
    /// one encrypted and compressed entry per data series (each data point as its timestamp ticks followed by its
    /// values) and per image, and the metadata entry (the data model itself), in the layout that
    /// <see cref="CutFileOperations"/> reads.
    /// </summary>
    internal sealed class CutFileWriter : IDisposable
    {
        private readonly BrameNiaDataModel dataModel;
        private readonly string fullPath;
        /// <summary>
        /// Fixes Brotli as the compression of every layered entry. Its hash string is also part of
        /// every entry's iv and key seed, so one instance must serve the whole file.
        /// </summary>
        private readonly CutFileInformation cutFileInformation = new CutFileInformation { Compression = CompressionAlgorithm.Brotli };
        private FileStream? fileStream;
        private ZipArchive? zipArchive;

        public CutFileWriter(BrameNiaDataModel dataModel, string filePath, string? fileName = null)
        {
            this.dataModel = dataModel;
            // The name is fileName, else the model's Name, else its Id. Examples: "run1" becomes
            // "run1.cut" and "run1.cut" stays as it is. The comparison is case-sensitive, so
            // "run1.CUT" becomes "run1.CUT.cut".
            var name = fileName ?? dataModel.Name ?? dataModel.Id.ToString();
            fullPath = Path.Combine(filePath, Path.GetExtension(name) == ".cut" ? name : name + ".cut");
        }

        public Task PrepareFileAsync()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // File.Create replaces any existing file at this path.
            fileStream = File.Create(fullPath);
            // leaveOpen is true, so disposing the archive does not close fileStream;
            // FinishFileAsync and Dispose close the two separately.
            zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Create, true);
            // The information entry comes first and is serialized straight into the entry, not
            // through the compression and encryption layers.
            using (var informationStream = zipArchive.CreateEntry(CutFileOperations.CutFileInformationFileName).Open())
            {
                Serializer.Serialize(informationStream, cutFileInformation);
            }

            return Task.CompletedTask;
        }

        public async Task WriteAllDataSeriesAsync(IProgress<double>? progress = null)
        {
            // A description with no id, or whose id has no loaded series, is skipped and gets no
            // entry.
            var descriptions = dataModel.DataDescriptions.Where(dd => dd.DataSeriesId.HasValue && dataModel.DataSeries.ContainsKey(dd.DataSeriesId.Value)).ToList();
            for (var i = 0; i < descriptions.Count; i++)
            {
                var dataDescription = descriptions[i];
                var points = await dataModel.DataSeries[dataDescription.DataSeriesId!.Value].Value.ConfigureAwait(false);
                var firstPoint = points.FirstOrDefault();
                // The value type is set only if missing: the first point's type, or double when
                // the series is empty.
                dataDescription.UnderlyingDataTypeEnum ??= TypeToDataTypeConverter.GetDataType(firstPoint?.DataType ?? typeof(double));
                // BufferSize is inferred only when the first point holds more than one value; a
                // single value leaves it null, which counts as 1 below.
                if (dataDescription.BufferSize == null && firstPoint?.Values.Count > 1)
                {
                    dataDescription.BufferSize = firstPoint.Values.Count;
                }

                // Example: 100 points with BufferSize 10 give 1000 samples; with BufferSize null
                // they give 100.
                dataDescription.NumberOfSamples = points.Count * dataDescription.BufferSize.GetValueOrDefault(1);
                var itemType = dataDescription.UnderlyingDataType;

                // The seed is the series id text plus the hash string, and WriteEntry appends "iv"
                // and "key" to it. The entry name is the same id, so a series' entry and seed stay
                // paired.
                var seedPrefix = dataDescription.DataSeriesId.Value.ToString() + cutFileInformation.GetHashString();
                WriteEntry(dataDescription.DataSeriesId.Value.ToString(), seedPrefix, stream =>
                {
                    using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
                    foreach (var dataPoint in points)
                    {
                        // Each point is laid out as 8 bytes of timestamp ticks, then its values in
                        // the declared type, with no count or separator. The reader must take the
                        // value count from BufferSize.
                        writer.Write(dataPoint.Timestamp.Ticks);
                        foreach (var value in dataPoint.Values)
                        {
                            // Values are converted to the declared type before writing. For
                            // example, an int in a double series is written as 8 bytes, and a
                            // value that cannot be converted throws.
                            WriteValue(writer, Convert.ChangeType(value, itemType));
                        }
                    }
                });
                // With 4 series this reports 0.25, 0.5, 0.75 and 1, then 1 again below; with no
                // series only the final 1 is reported.
                progress?.Report((i + 1d) / descriptions.Count);
            }

            progress?.Report(1);
        }

        public async Task WriteAllImagesAsync(IProgress<double>? progress = null)
        {
            var images = dataModel.ImageDescriptions.Where(image => image.ImageId.HasValue && dataModel.Images.ContainsKey(image.ImageId.Value)).ToList();
            for (var i = 0; i < images.Count; i++)
            {
                var imageId = images[i].ImageId!.Value;
                var imageBytes = await dataModel.Images[imageId].Value.ConfigureAwait(false);
                // Image bytes go into the layers unchanged, with the seed built from the image id
                // plus the hash string.
                WriteEntry(imageId.ToString(), imageId.ToString() + cutFileInformation.GetHashString(), stream => stream.Write(imageBytes.Span));
                progress?.Report((i + 1d) / images.Count);
            }

            progress?.Report(1);
        }

        public async Task FinishFileAsync(IProgress<double>? progress = null)
        {
            // zipArchive is only set by PrepareFileAsync, so this needs Prepare to have run.
            using (var metadataStream = zipArchive!.CreateEntry(CutFileOperations.MetadataFileName).Open())
            {
                // Unlike the other entries, the metadata seed is the hash string alone, followed
                // by "iv" or "key".
                var (layerStream, cleanup) = CutFileOperations.OpenStreamWrite(metadataStream, cutFileInformation.Compression, cutFileInformation.GetHashString() + "iv", cutFileInformation.GetHashString() + "key");
                await dataModel.WriteToStreamAsync(layerStream!).ConfigureAwait(false);
                // The layers are disposed while the entry stream is still open, so anything they
                // emit on disposal lands inside the entry.
                cleanup.Dispose();
            }

            // The archive is disposed before the file stream, so its final zip data is written
            // into the still-open file.
            zipArchive.Dispose();
            zipArchive = null;
            await fileStream!.DisposeAsync().ConfigureAwait(false);
            fileStream = null;

            // Only after a complete write does the model point to the new file and have its
            // conversion and image flags cleared.
            dataModel.FilePath = fullPath;
            dataModel.NeedsConverting = false;
            dataModel.IsImageListModified = false;
            progress?.Report(1);
        }

        /// <summary>
        /// Each call creates one entry, wraps it in the compression and encryption layers, and lets
        /// write fill it. The layers are disposed before the using var closes the entry stream at
        /// the end of the method.
        /// </summary>
        private void WriteEntry(string entryName, string seedPrefix, Action<Stream> write)
        {
            using var entryStream = zipArchive!.CreateEntry(entryName).Open();
            var (layerStream, cleanup) = CutFileOperations.OpenStreamWrite(entryStream, cutFileInformation.Compression, seedPrefix + "iv", seedPrefix + "key");
            write(layerStream!);
            cleanup.Dispose();
        }

        /// <summary>
        /// Writes the value in the binary size of its runtime type: double 8 bytes, float 4, byte
        /// 1, short and ushort 2, int and uint 4, long and ulong 8. Any other type, or null, throws
        /// CutFileFormatException.
        /// </summary>
        private static void WriteValue(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case double v: writer.Write(v); break;
                case float v: writer.Write(v); break;
                case byte v: writer.Write(v); break;
                case short v: writer.Write(v); break;
                case int v: writer.Write(v); break;
                case long v: writer.Write(v); break;
                case ushort v: writer.Write(v); break;
                case uint v: writer.Write(v); break;
                case ulong v: writer.Write(v); break;
                default: throw new CutFileFormatException($"Values of type {value?.GetType()} can't be stored in a cut file.");
            }
        }

        /// <summary>
        /// After FinishFileAsync both fields are null, so this only releases a file left unfinished
        /// by an exception or an early stop.
        /// </summary>
        public void Dispose()
        {
            zipArchive?.Dispose();
            fileStream?.Dispose();
        }
    }
}
