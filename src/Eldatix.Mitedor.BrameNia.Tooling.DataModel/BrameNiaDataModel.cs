/*
 * Holds one recording as a protobuf-net message, with only the ProtoMember properties serialized,
 * behind a Base128 length prefix. Data series and images live outside the message as lazily loaded
 * tasks keyed by Guid. Clock-classified series yield per-device offset and factor pairs that
 * convert other series' timestamps, and the earliest converted first sample becomes the model's
 * zero time. Writing first recomputes point-of-interest and image timestamps against that zero.
 * Trimming filters series and events to a window, resets the cached zero and saves through
 * CutFileOperations.
 */
using ProtoBuf;
using Eldatix.Mitedor.Common.Math;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IO= System.IO;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
    /// <summary>
    /// The ProtoMember numbers are the wire tags, so renumbering or reusing one changes how
    /// existing streams are read back.
    /// </summary>
    [ProtoContract]
    [CompatibilityLevel(CompatibilityLevel.Level300)]
    public class BrameNiaDataModel
    {
        public const int CurrentVersion = 3;

        /// <summary>
        /// Reads exactly one Base128 length-prefixed message, so it pairs with WriteToStreamAsync
        /// and leaves later bytes in the stream unread; DataSeries and Images are not part of the
        /// message and must be filled by the caller.
        /// </summary>
        public static BrameNiaDataModel CreateFromStream(IO.Stream stream)
        {
            return Serializer.DeserializeWithLengthPrefix<BrameNiaDataModel>(stream, PrefixStyle.Base128);
        }

        /// <summary>
        /// Both timestamp passes run before serializing so the written StorageTimestamp and
        /// Timestamp values agree; each pass awaits FirstTimestamp, which can load every non-clock
        /// series.
        /// </summary>
        public async Task WriteToStreamAsync(IO.Stream stream)
        {
            await CalculatePointsOfInterestsTimestampsAsync();
            await CalculateImageTimestampsAsync();
            Serializer.SerializeWithLengthPrefix(stream, this, PrefixStyle.Base128);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Both lazies bind to this instance's methods and compute nothing until their Value is
        /// first read.
        /// </summary>
        private BrameNiaDataModel()
        {
            TimeConvertFactors = new Lazy<Task<IDictionary<string, (TimeSpan offset, double factor)>>>(CreateTimeConvertParametersDictionaryAsync);
            FirstTimestamp = new Lazy<Task<TimeSpan>>(GetFirstTimestampAsync);
        }

        /// <summary>
        /// Only Id and CreationTime are set here; Version keeps its CurrentVersion initializer and
        /// the lists start empty.
        /// </summary>
        public static BrameNiaDataModel CreateNew()
        {
            return new BrameNiaDataModel()
            {
                Id = Guid.NewGuid(),
                CreationTime = DateTime.UtcNow
            };
        }

        [ProtoMember(1)]
        public int? Version { get; set; } = CurrentVersion;

        [ProtoMember(2)]
        public Guid? Id { get; set; }

        [ProtoMember(3)]
        public string Name { get; set; }

        [ProtoMember(4)]
        public IList<DataDescription> DataDescriptions { get; set; } = new List<DataDescription>();

        [ProtoMember(5)]
        public IList<PointOfInterest> PointsOfInterests { get; set; } = new List<PointOfInterest>();

        [ProtoMember(6)]
        public ProcessMetadata Process { get; set; } = new ProcessMetadata();

        [ProtoMember(7)]
        public ToolMetadata Tool { get; set; } = new ToolMetadata();

        [ProtoMember(8)]
        public SystemMetadata System { get; set; } = new SystemMetadata();

        [ProtoMember(9)]
        public DateTime? CreationTime { get; set; }

        [ProtoMember(10)]
        public string Description { get; set; }

        [ProtoMember(11)]
        public IList<PointOfInterest> ProcessStatuses { get; set; } = new List<PointOfInterest>();

        [ProtoMember(12)]
        public Guid? ReferenceDataModelId { get; set; }

        [ProtoMember(13)]
        public IList<string> Tags { get; set; } = new List<string>();

        [ProtoMember(14)]
        public Guid? PurposeId { get; set; }

        [ProtoMember(15)]
        public bool? IsReference { get; set; }

        [ProtoMember(16)]
        public IList<ImageDescription> ImageDescriptions { get; set; } = new List<ImageDescription>();

        [ProtoMember(17)]
        public IList<PointOfInterest> ExternalServiceEvents { get; set; } = new List<PointOfInterest>();

        [ProtoMember(18)]
        public ExternalServiceMetadata ExternalService { get; set; } = new ExternalServiceMetadata();

        [ProtoMember(19)]
        public DateTime? GlobalReferenceTime { get; set; }

        [ProtoMember(20)]
        public IList<Guid> ReferenceDataModelSourceIds { get; set; } = new List<Guid>();

        /// <summary>
        /// Keyed by DataDescription.DataSeriesId; each Lazy task loads a series at most once and is
        /// shared by all readers until replaced, as TrimAsync does.
        /// </summary>
        public IDictionary<Guid, Lazy<Task<IList<IDataPoint>>>> DataSeries { get; } = new Dictionary<Guid, Lazy<Task<IList<IDataPoint>>>>();

        public IDictionary<Guid, Lazy<Task<ReadOnlyMemory<byte>>>> Images { get; } = new Dictionary<Guid, Lazy<Task<ReadOnlyMemory<byte>>>>();

        public Task WaitForPendingUserInput { get; set; }

        /// <summary>
        /// First raw timestamp of each non-empty, non-clock series, filled by
        /// GetFirstTimestampAsync and cleared to null by ResetFirstTimestamps.
        /// </summary>
        internal IDictionary<Guid, TimeSpan> FirstTimestamps { get; set; }

        public Lazy<Task<TimeSpan>> FirstTimestamp { get; private set; }

        /// <summary>
        /// Replacing the Lazy is required because a Lazy caches its task; clearing FirstTimestamps
        /// alone would leave the old zero time in place.
        /// </summary>
        private void ResetFirstTimestamps()
        {
            FirstTimestamps = null;
            FirstTimestamp = new Lazy<Task<TimeSpan>>(GetFirstTimestampAsync);
        }

        /// <summary>
        /// Built once per instance and never reset, so clock conversion parameters stay as first
        /// computed even after TrimAsync.
        /// </summary>
        private Lazy<Task<IDictionary<string, (TimeSpan offset, double factor)>>> TimeConvertFactors { get; }

        public string FilePath { get; set; }

        public string ShortFileName => IO.Path.GetFileNameWithoutExtension(FilePath);

        public bool NeedsConverting { get; internal set; }

        public bool IsTrimming { get; private set; }

        public bool IsImageListModified { get; internal set; }

        /// <summary>
        /// A stored absolute time wins and the relative Timestamp is derived from it; otherwise the
        /// relative value is turned into a stored one. With a zero of 10s, StorageTimestamp 12s
        /// gives Timestamp 2s, and Timestamp 3s alone gives StorageTimestamp 13s. With no data
        /// series nothing changes.
        /// </summary>
        internal async Task CalculatePointsOfInterestsTimestampsAsync()
        {
            if (DataSeries.Count > 0)
            {
                TimeSpan firstTimestampValue = await FirstTimestamp.Value;
                foreach (PointOfInterest p in PointsOfInterests.Concat(ProcessStatuses).Concat(ExternalServiceEvents))
                {
                    TimeSpan? storageTimestamp = p.StorageTimestamp;
                    if (storageTimestamp.HasValue)
                    {
                        p.Timestamp = p.StorageTimestamp - firstTimestampValue;
                    }
                    else if (p.Timestamp.HasValue)
                    {
                        p.StorageTimestamp = firstTimestampValue + p.Timestamp;
                    }
                }
            }
        }

        /// <summary>
        /// Same rule as for points of interest, applied to image descriptions: StorageTimestamp
        /// takes precedence over Timestamp.
        /// </summary>
        internal async Task CalculateImageTimestampsAsync()
        {
            if (DataSeries.Count > 0)
            {
                TimeSpan firstTimestampValue = await FirstTimestamp.Value;
                foreach (var p in ImageDescriptions)
                {
                    TimeSpan? storageTimestamp = p.StorageTimestamp;
                    if (storageTimestamp.HasValue)
                    {
                        p.Timestamp = p.StorageTimestamp - firstTimestampValue;
                    }
                    else if (p.Timestamp.HasValue)
                    {
                        p.StorageTimestamp = firstTimestampValue + p.Timestamp;
                    }
                }
            }
        }

        /// <summary>
        /// Fallback order: the model-wide GlobalReferenceTime, then the given description's time,
        /// then the first description that has one, then Process.StartTime.
        /// </summary>
        private bool TryGetReferenceTime(DataDescription dataDescription, out DateTime? referenceTime)
        {
            referenceTime =
                GlobalReferenceTime ?? dataDescription?.ReferenceTime ??
                DataDescriptions.FirstOrDefault(dd => dd.ReferenceTime.HasValue)?.ReferenceTime ??
                Process.StartTime;
            return referenceTime.HasValue;
        }

        /// <summary>
        /// Clock series are skipped, series without a description are included, and empty series
        /// add no entry. Each cached raw first timestamp goes through its series' converter and the
        /// smallest result is the zero time, or TimeSpan.Zero when no series contributes.
        /// </summary>
        private async Task<TimeSpan> GetFirstTimestampAsync()
        {
            if (FirstTimestamps == null)
            {
                FirstTimestamps = new Dictionary<Guid, TimeSpan>();

                foreach (var ds in DataSeries.Where(kv =>
                {
                    DataDescription dataDescription = DataDescriptions.FirstOrDefault(dd => dd.DataSeriesId == kv.Key);
                    return dataDescription == null || dataDescription.Classification != DataClassification.Clock;
                }))
                {
                    var data = await ds.Value.Value;
                    if (data.Count > 0)
                    {
                        FirstTimestamps.Add(ds.Key, data.First().Timestamp);
                    }
                }
            }

            if (FirstTimestamps.Count > 0)
            {
                // Example: series A first at 5s with offset 1s and factor 1 converts to 4s, series
                // B first at 3s with no clock converts to 3s, so the zero is 3s.
                return (await Task.WhenAll(FirstTimestamps.Select(async kv => (await GetTimeConverterFunctionAsync(kv.Key))(kv.Value)))).Min();
            }
            else
            {
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Aligned time is converted time minus the model zero, so the earliest converted sample of
        /// any non-clock series maps to TimeSpan.Zero.
        /// </summary>
        public async Task<Func<TimeSpan, TimeSpan>> GetTimeAlignedFunctionAsync(Guid dataSeriesId)
        {
            TimeSpan firstTimestamp = await FirstTimestamp.Value;
            Func<TimeSpan, TimeSpan> timeConverterFunction = await GetTimeConverterFunctionAsync(dataSeriesId);

            return ts => timeConverterFunction(ts) - firstTimestamp;
        }

        /// <summary>
        /// The reference time comes from TryGetReferenceTime with its fallbacks; if none is found,
        /// the returned function yields null for every input.
        /// </summary>
        public async Task<Func<TimeSpan, DateTime?>> GetCalculatedUtcTimeFunctionAsync(Guid dataSeriesId)
        {
            DataDescription dataDescription = DataDescriptions.FirstOrDefault(dd => dd.DataSeriesId == dataSeriesId);
            TryGetReferenceTime(dataDescription, out DateTime? referenceTime);

            return new Func<TimeSpan, DateTime?>(ts => referenceTime?.Add(ts).ToUniversalTime());
        }

        /// <summary>
        /// Checks run in order: DateTime clock sources and models without clock series pass through
        /// unchanged, a single electronic device id is looked up next, then the external service
        /// key. Found parameters invert clock = offset + factor * time, e.g. offset 2s and factor 2
        /// map 10s to (10000 - 2000) / 2 ms = 4s.
        /// </summary>
        private async Task<Func<TimeSpan, TimeSpan>> GetTimeConverterFunctionAsync(Guid dataSeriesId)
        {
            DataDescription dataDescription = DataDescriptions.FirstOrDefault(dd => dd.DataSeriesId == dataSeriesId);

            if (dataDescription?.ClockSourceType == ClockType.DateTime)
            {
                return ts => ts;
            }

            if (!DataDescriptions.Any(dd => dd.Classification == DataClassification.Clock))
            {
                return ts => ts;
            }

            if (dataDescription?.ElectronicSourceDeviceIds?.Count == 1 && 
                (await TimeConvertFactors.Value).TryGetValue(dataDescription.ElectronicSourceDeviceIds.Single(), out var parameters))
            {
                return ts => TimeSpan.FromMilliseconds((ts - parameters.offset).TotalMilliseconds / parameters.factor);
            }

            if (dataDescription?.ExternalServiceSourceId != null)
            {
                // The key must match the one built in CreateTimeConvertParametersDictionaryAsync;
                // a null sub-source id adds nothing to the string.
                var sourceId = dataDescription.ExternalServiceSourceId.ToString() + dataDescription.ExternalServiceSubSourceId;

                if ((await TimeConvertFactors.Value).TryGetValue(sourceId, out var externalServiceParameters))
                {
                    return ts => TimeSpan.FromMilliseconds((ts - externalServiceParameters.offset).TotalMilliseconds / externalServiceParameters.factor);
                }
            }

            return ts => ts;
        }

        /// <summary>
        /// One entry per clock description whose key is not empty: no points give identity
        /// parameters, one long point gives a pure offset with factor 1, and more points feed
        /// timestamps as the first list and clock values as the second into SimpleLinearRegression,
        /// whose Intercept and Slope become offset and factor.
        /// </summary>
        private async Task<IDictionary<string, (TimeSpan offset, double factor)>> CreateTimeConvertParametersDictionaryAsync()
        {
            Dictionary<string, (TimeSpan offset, double factor)> resultDictionary = new Dictionary<string, (TimeSpan offset, double factor)>();
            foreach (DataDescription clockDataDescription in DataDescriptions.Where(dd => dd.Classification == DataClassification.Clock))
            {
                // SingleOrDefault returns null for an empty device list, falling back to the
                // external source id followed by the sub-source id, and throws if the list holds
                // more than one id.
                string deviceId = clockDataDescription.ElectronicSourceDeviceIds?.SingleOrDefault() ??
                    new string((clockDataDescription.ExternalServiceSourceId?.ToString().Concat(clockDataDescription.ExternalServiceSubSourceId ?? string.Empty) ?? string.Empty).ToArray());
                if (!string.IsNullOrEmpty(deviceId))
                {
                    // Requires the clock description's DataSeriesId to be set and its series to be
                    // present in DataSeries; Dictionary.Add throws if two clock descriptions
                    // produce the same key.
                    IList<IDataPoint> points = await DataSeries[clockDataDescription.DataSeriesId.Value].Value;
                    if (points.Count == 0)
                    {
                        resultDictionary.Add(deviceId, (TimeSpan.Zero, 1.0));
                    }
                    else if (points.Count == 1)
                    {
                        if (points.First() is IDataPoint<long> clockPoint)
                        {
                            // The offset is the clock value in ticks minus the point's timestamp;
                            // a single point that is not a long point adds no entry, so its series
                            // later passes through unconverted.
                            resultDictionary.Add(deviceId, (TimeSpan.FromTicks(clockPoint.Values.First()) - clockPoint.Timestamp, 1.0));
                        }
                    }
                    else
                    {
                        // Points that are not long points are dropped by OfType, and Single throws
                        // for a point holding more than one value; both values are compared in
                        // milliseconds.
                        var unpacked = points.OfType<IDataPoint<long>>()
                        .Select(dp => (time: dp.Timestamp.TotalMilliseconds, clockPoint: TimeSpan.FromTicks(dp.Values.Single()).TotalMilliseconds))
                        .Aggregate(Tuple.Create(new List<double>(points.Count), new List<double>(points.Count)), (unpacked, tuple) =>
                        {
                            unpacked.Item1.Add(tuple.time);
                            unpacked.Item2.Add(tuple.clockPoint);
                            return unpacked;
                        });
                        SimpleLinearRegression solvedLinearProblem = SimpleLinearRegression.Create(unpacked.Item1, unpacked.Item2);
                        resultDictionary.Add(deviceId, (TimeSpan.FromMilliseconds(solvedLinearProblem.Intercept), solvedLinearProblem.Slope));
                    }
                }
            }

            return resultDictionary;
        }

        /// <summary>
        /// Throws if a description has no DataSeriesId or its series is missing from DataSeries.
        /// </summary>
        public IEnumerable<KeyValuePair<DataDescription, Lazy<Task<IList<IDataPoint>>>>> GetAllDataSeriesWithDescriptions()
        {
            return DataDescriptions.Select(dd => new KeyValuePair<DataDescription, Lazy<Task<IList<IDataPoint>>>>(dd, DataSeries[dd.DataSeriesId.Value]));
        }

        public IEnumerable<KeyValuePair<DataDescription, Lazy<Task<IList<IDataPoint>>>>> GetAllDataSeriesByDataTypeId(string dataTypeIdGuidString)
        {
            return GetAllDataSeriesByDataTypeId(Guid.Parse(dataTypeIdGuidString));
        }

        public IEnumerable<KeyValuePair<DataDescription, Lazy<Task<IList<IDataPoint>>>>> GetAllDataSeriesByDataTypeId(Guid dataTypeId)
        {
            return DataDescriptions.Where(dd => dd.DataTypeId == dataTypeId).Select(dd => new KeyValuePair<DataDescription, Lazy<Task<IList<IDataPoint>>>>(dd, DataSeries[dd.DataSeriesId.Value]));
        }

        /// <summary>
        /// A null description returns Guid.Empty with an empty sequence, so lookups by an unknown
        /// id or type id end here without throwing.
        /// </summary>
        public async Task<(Guid dataSeriesId, IEnumerable<KeyValuePair<TimeSpan, double>> data)> GetDataSeriesValuesByDataDescriptionAsync(DataDescription dataDescription)
        {
            if (dataDescription == null)
            {
                return (Guid.Empty, Enumerable.Empty<KeyValuePair<TimeSpan, double>>());
            }

            IList<IDataPoint> dataSeriesValue = await DataSeries[dataDescription.DataSeriesId.Value].Value;
            Func<TimeSpan, TimeSpan> timeAlignmentFunction = await GetTimeAlignedFunctionAsync(dataDescription.DataSeriesId.Value);
            // Values are paired with aligned times, and the description's BufferSize and
            // SamplePeriod are passed on to the conversion.
            return (dataDescription.DataSeriesId.Value, dataSeriesValue.ConvertToKeyValuePair<double>(timeAlignmentFunction, dataDescription.BufferSize, dataDescription.SamplePeriod));
        }

        public Task<(Guid dataSeriesId, IEnumerable<KeyValuePair<TimeSpan, double>> data)> GetDataSeriesValuesByIdAsync(string dataSeriesIdGuidString)
        {
            return GetDataSeriesValuesByIdAsync(Guid.Parse(dataSeriesIdGuidString));
        }

        public Task<(Guid dataSeriesId, IEnumerable<KeyValuePair<TimeSpan, double>> data)> GetDataSeriesValuesByIdAsync(Guid dataSeriesId)
        {
            // SingleOrDefault throws when two descriptions share the same series id.
            return GetDataSeriesValuesByDataDescriptionAsync(DataDescriptions.Where(dd => dd.DataSeriesId == dataSeriesId).SingleOrDefault());
        }

        public Task<(Guid dataSeriesId, IEnumerable<KeyValuePair<TimeSpan, double>> data)> GetFirstDataSeriesValuesByDataTypeIdAsync(string dataTypeIdGuidString)
        {
            return GetFirstDataSeriesValuesByDataTypeIdAsync(Guid.Parse(dataTypeIdGuidString));
        }

        public Task<(Guid dataSeriesId, IEnumerable<KeyValuePair<TimeSpan, double>> data)> GetFirstDataSeriesValuesByDataTypeIdAsync(Guid dataTypeId)
        {
            // Takes the first matching description in list order, or the empty result when none
            // matches.
            return GetDataSeriesValuesByDataDescriptionAsync(DataDescriptions.Where(dd => dd.DataTypeId == dataTypeId).FirstOrDefault());
        }

        /// <summary>
        /// Series are loaded one after another, and the result follows the order of
        /// DataDescriptions.
        /// </summary>
        public async Task<IList<(Guid dataSeriesId, IEnumerable<KeyValuePair<TimeSpan, double>> data)>> GetDataSeriesValuesByDataTypeIdAsync(Guid dataTypeId)
        {
            List<(Guid dataSeriesId, IEnumerable<KeyValuePair<TimeSpan, double>> data)> resultList = new List<(Guid dataSeriesId, IEnumerable<KeyValuePair<TimeSpan, double>> data)>();

            foreach (var dataDescription in DataDescriptions.Where(dd => dd.DataTypeId == dataTypeId))
            {
                resultList.Add(await GetDataSeriesValuesByDataDescriptionAsync(dataDescription));
            }

            return resultList;
        }

        public Task<IList<(Guid dataSeriesId, IEnumerable<KeyValuePair<TimeSpan, double>> data)>> GetDataSeriesValuesByDataTypeIdAsync(string dataTypeIdGuidString)
        {
            return GetDataSeriesValuesByDataTypeIdAsync(Guid.Parse(dataTypeIdGuidString));
        }

        public async Task<ReadOnlyMemory<byte>?> GetImageBytesFromImageDescriptionAsync(ImageDescription imageDescription)
        {
            // A null description or ImageId gives null, while an ImageId not present in Images
            // throws.
            return imageDescription?.ImageId == null ? default(ReadOnlyMemory<byte>?) : await Images[imageDescription.ImageId.Value].Value;
        }

        /// <summary>
        /// A null ImageId is stored under Guid.Empty, and Dictionary.Add throws on a second image
        /// with the same key. The bytes are held in an already completed task.
        /// </summary>
        public void AddImage(ImageDescription imageDescription, ReadOnlyMemory<byte> imageBytes)
        {
            ImageDescriptions.Add(imageDescription);
            Lazy<Task<ReadOnlyMemory<byte>>> imageTask = new Lazy<Task<ReadOnlyMemory<byte>>>(() => Task.FromResult(imageBytes));
            Images.Add(imageDescription.ImageId.GetValueOrDefault(), imageTask);
            IsImageListModified = true;
        }

        /// <summary>
        /// Raw timestamps, without clock conversion or alignment.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<TimeSpan, T>>> GetRawDataSeriesByDataSeriesIdAsync<T>(Guid dataSeriesId)
        {
            var dataSeriesValue = await DataSeries[dataSeriesId].Value;
            return dataSeriesValue.ConvertToKeyValuePairRaw<T>();
        }

        /// <summary>
        /// Applies only the clock conversion, without subtracting the model zero.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<TimeSpan, T>>> GetRawDataSeriesWithTimeConvertByDataSeriesIdAsync<T>(Guid dataSeriesId)
        {
            var dataSeriesValue = await DataSeries[dataSeriesId].Value;
            Func<TimeSpan, TimeSpan> timeConverterFunction = await GetTimeConverterFunctionAsync(dataSeriesId);
            return dataSeriesValue.ConvertToKeyValuePairRaw<T>(timeConverterFunction);
        }

        /// <summary>
        /// Applies clock conversion and subtraction of the model zero, the same time base used by
        /// TrimAsync.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<TimeSpan, T>>> GetRawDataSeriesWithTimeAlignByDataSeriesIdAsync<T>(Guid dataSeriesId)
        {
            var dataSeriesValue = await DataSeries[dataSeriesId].Value;
            Func<TimeSpan, TimeSpan> timeAlignedFunction = await GetTimeAlignedFunctionAsync(dataSeriesId);
            return dataSeriesValue.ConvertToKeyValuePairRaw<T>(timeAlignedFunction);
        }

        /// <summary>
        /// start and end are aligned model times and both bounds are inclusive; clock series are
        /// left whole so their conversion parameters still hold.
        /// </summary>
        public async Task<DataModelSaveResult> TrimAsync(TimeSpan start, TimeSpan end, IProgress<double> progress = null)
        {
            IsTrimming = true;

            // ToList materializes the selection first because the loop replaces entries in
            // DataSeries while iterating.
            foreach (var ds in DataSeries.Where(kv =>
            {
                DataDescription dataDescription = DataDescriptions.FirstOrDefault(dd => dd.DataSeriesId == kv.Key);
                return dataDescription == null || dataDescription.Classification != DataClassification.Clock;
            }).ToList())
            {
                IList<IDataPoint> values = await ds.Value.Value;
                // Every alignment here uses the zero cached before trimming, so all series are cut
                // against the same time base.
                Func<TimeSpan, TimeSpan> timeAlignmentFunction = await GetTimeAlignedFunctionAsync(ds.Key);

                IList<IDataPoint> trimmedValues = values.Where(dp =>
                {
                    TimeSpan timestampInModelTime = timeAlignmentFunction(dp.Timestamp);
                    return timestampInModelTime >= start && timestampInModelTime <= end;
                }).ToList();
                DataSeries[ds.Key] = new Lazy<Task<IList<IDataPoint>>>(() => Task.FromResult(trimmedValues));
            }

            // Uses relative Timestamp values; a null Timestamp compares false both ways, so such
            // points are kept.
            foreach (var poi in PointsOfInterests.Where(poi => poi.Timestamp < start || poi.Timestamp > end).ToList())
            {
                PointsOfInterests.Remove(poi);
            }

            // The latest status before start is kept so the status in effect at the new start
            // survives the cut.
            var newFirstProcessStatus = ProcessStatuses.OrderBy(poi => poi.Timestamp).LastOrDefault(poi => poi.Timestamp < start);
            foreach (var poi in ProcessStatuses.Where(poi => (poi.Timestamp < start || poi.Timestamp > end) && poi != newFirstProcessStatus).ToList())
            {
                ProcessStatuses.Remove(poi);
            }

            // Resetting after the series are replaced makes the next FirstTimestamp read compute
            // the zero from the trimmed data.
            ResetFirstTimestamps();

            // EndTime is set before StartTime moves so both offsets apply to the original start; a
            // null StartTime leaves both null.
            Process.EndTime = Process.StartTime + end;
            Process.StartTime += start;

            // IsTrimming stays true for the whole save and becomes false only after it returns.
            var result = await CutFileOperations.SaveAsync(this, progress);

            IsTrimming = false;

            return result;
        }
    }
}
