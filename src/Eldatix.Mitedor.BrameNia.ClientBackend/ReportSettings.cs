/*
 * Holds report settings that are stored with LiteDB and serialized to JSON. Most values are backed
 * by a DataSource, so consumers can observe changes through the exposed ISingleDataSource
 * properties. Setting a property hands the value to its source through AddData, and reading it
 * returns the source's Output. The source objects and the update observable are marked JsonIgnore
 * and BsonIgnore, so only plain values are stored. OnUpdated, reached through ISettingsContainer,
 * pushes a Unit through UpdatedObservable.
 */
using System.Reactive;
using System.Reactive.Subjects;
using System.Text.Json.Serialization;
using LiteDB;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    public class ReportSettings : ISettingsContainer
    {
        /// <summary>
        /// LiteDB document id, stored in the database but kept out of JSON.
        /// </summary>
        [JsonIgnore]
        public ObjectId Id { get; set; }

        /// <summary>
        /// Implemented explicitly and ignored by both serializers, so it is never persisted and can
        /// be reached only through ISettingsContainer.
        /// </summary>
        [JsonIgnore]
        [BsonIgnore]
        bool ISettingsContainer.IsPersistent { get; set; }

        private readonly DataSource<string> _CompanySource = new();
        [JsonIgnore]
        [BsonIgnore]
        public ISingleDataSource<string> CompanySource => _CompanySource;

        public string Company
        {
            get => _CompanySource.Output;
            set => _CompanySource.AddData(value);
        }

        private readonly DataSource<string> _LocationSource = new();
        [JsonIgnore]
        [BsonIgnore]
        public ISingleDataSource<string> LocationSource => _LocationSource;

        public string Location
        {
            get => _LocationSource.Output;
            set => _LocationSource.AddData(value);
        }

        private readonly DataSource<bool> _IsAutoRecordEnabledSource = new();
        [JsonIgnore]
        [BsonIgnore]
        public ISingleDataSource<bool> IsAutoRecordEnabledSource => _IsAutoRecordEnabledSource;

        public bool IsAutoRecordEnabled
        {
            get => _IsAutoRecordEnabledSource.Output;
            set => _IsAutoRecordEnabledSource.AddData(value);
        }

        private readonly DataSource<bool> _IsAutoStopRecordEnabledSource = new();
        [JsonIgnore]
        [BsonIgnore]
        public ISingleDataSource<bool> IsAutoStopRecordEnabledSource => _IsAutoStopRecordEnabledSource;

        public bool IsAutoStopRecordEnabled
        {
            get => _IsAutoStopRecordEnabledSource.Output;
            set => _IsAutoStopRecordEnabledSource.AddData(value);
        }

        /// <summary>
        /// A plain auto-property with no backing source, so changing it gives nothing to observe.
        /// </summary>
        public int? AutoStopDelaySeconds { get; set; }

        private readonly DataSource<string> _MachineNameSource = new();
        [JsonIgnore]
        [BsonIgnore]
        public ISingleDataSource<string> MachineNameSource => _MachineNameSource;
        /// <summary>
        /// Declared nullable even though its source is typed DataSource&lt;string&gt;.
        /// </summary>
        public string? MachineName
        {
            get => _MachineNameSource.Output;
            set => _MachineNameSource.AddData(value);
        }

        private readonly DataSource<string> _MachineNumberSource = new();
        [JsonIgnore]
        [BsonIgnore]
        public ISingleDataSource<string> MachineNumberSource => _MachineNumberSource;

        public string? MachineNumber
        {
            get => _MachineNumberSource.Output;
            set => _MachineNumberSource.AddData(value);
        }

        /// <summary>
        /// A plain Subject with no replay, so subscribers only see updates raised after they
        /// subscribe.
        /// </summary>
        private readonly Subject<Unit> updatedObservable = new();

        [JsonIgnore]
        [BsonIgnore]
        public IObservable<Unit> UpdatedObservable => updatedObservable;

        /// <summary>
        /// Explicit, so only code holding the object as ISettingsContainer can signal an update.
        /// </summary>
        void ISettingsContainer.OnUpdated()
        {
            updatedObservable.OnNext(Unit.Default);
        }
    }
}
