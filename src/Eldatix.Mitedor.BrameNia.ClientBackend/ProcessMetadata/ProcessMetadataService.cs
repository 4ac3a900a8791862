/*
 * Keeps the current process metadata for a report, along with a store of reusable presets. Each
 * editable field lives in its own data source, and the matching property reads its Output and
 * writes through AddData. Presets are kept in a LiteDB collection. Pushing a preset id into the
 * selected-preset source makes LoadPreset copy that preset's values into the component, operation,
 * comment and process sources. Machine name and number are not held here but are read from and
 * saved to ReportSettings on each access. PopulateDataModel turns all of this into the Process
 * section of a data model.
 */
using LiteDB;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reactive.Disposables;
using System.Security.Cryptography;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata
{
    public class ProcessMetadataService : IDisposable
    {
        const String PresetCollectionName = "ProcessMetadataPresets";

        private readonly ISettingsManager _settingsManager;
        private readonly Common.IStoragePathProvider _storagePathProvider;
        private readonly ISystemInfoService _systemInfoService;

        private ILiteDatabase _database;

        private readonly CompositeDisposable _cleanup = new CompositeDisposable();

        /// <summary>
        /// Starting values differ: process id and part serial number start as null, and the other
        /// text sources start as empty strings.
        /// </summary>
        private readonly Common.Processing.DataSource<String> _ComponentIdSource = new Common.Processing.DataSource<String>("");
        private readonly Common.Processing.DataSource<String> _ProcessIdSource = new Common.Processing.DataSource<String>(null);
        private readonly Common.Processing.DataSource<String> _BatchNumberSource = new Common.Processing.DataSource<String>("");
        private readonly Common.Processing.DataSource<String> _PartSerialNumberSource = new Common.Processing.DataSource<String>(null);
        private readonly Common.Processing.DataSource<String> _OperationIdSource = new Common.Processing.DataSource<String>("");
        private readonly Common.Processing.DataSource<String> _CommentSource = new Common.Processing.DataSource<String>("");
        private readonly Common.Processing.DataSource<ObjectId> _SelectedPresetIdSource = new Common.Processing.DataSource<ObjectId>(null);

        private ILiteCollection<ProcessMetadataPreset> _PresetCollection;


        /// <summary>
        /// Both public constructors chain to this one, so LoadPreset is subscribed however the
        /// database is supplied. A null id reaching LoadPreset returns before the collection is
        /// used, which matters because the database is not yet set here.
        /// </summary>
        private ProcessMetadataService()
        {
            _cleanup.Add(_SelectedPresetIdSource.Subscribe(LoadPreset));
        }

        public ProcessMetadataService(ISettingsManager settingsManager, Common.IStoragePathProvider storagePathProvider, ISystemInfoService systemInfoService)
            : this()
        {
            this._settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            this._storagePathProvider = storagePathProvider ?? throw new ArgumentNullException(nameof(storagePathProvider));
            this._systemInfoService = systemInfoService ?? throw new ArgumentNullException(nameof(systemInfoService));

            InitializeDatabase();
        }

        /// <summary>
        /// The given database is not added to _cleanup, so disposing this service leaves it open
        /// for the caller to dispose.
        /// </summary>
        public ProcessMetadataService(ISettingsManager settingsManager, ILiteDatabase database)
            : this()
        {
            this._settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            this._database = database ?? throw new ArgumentNullException(nameof(database));
        }

        /// <summary>
        /// Created on first use and then cached; new documents get a LiteDB ObjectId as their _id.
        /// </summary>
        private ILiteCollection<ProcessMetadataPreset> PresetCollection => _PresetCollection ?? (_PresetCollection = _database.GetCollection<ProcessMetadataPreset>(PresetCollectionName, BsonAutoId.ObjectId));

        private void InitializeDatabase()
        {
            var machineId = _systemInfoService.GetSystemId();
            // The password comes from the system id. It is the SHA-512 of the id with a fixed
            // suffix, Base64-encoded, keeping the 8 characters that start at index 10. The same
            // system id therefore reproduces the same password on each start, so the file can be
            // reopened.
            var presetDBPassword = Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(machineId + "cppmpdb"))).Substring(10, 8);
            var jsonDbPath = _storagePathProvider.GetPathForFile(PresetCollectionName);

            // Upgrade lets LiteDB convert a data file stored in an older format when it is opened.
            var cs = new ConnectionString()
            {
                Filename = jsonDbPath,
                Upgrade = true,
                Password = presetDBPassword,
            };

            _database = new LiteDatabase(cs, BsonMapperFactory.CreateDateAndTimeMapper());
            // A database opened here is owned by this service and closed when _cleanup is
            // disposed.
            _cleanup.Add(_database);
        }

        private void LoadPreset(ObjectId presetId)
        {
            var preset = GetPreset(presetId);

            // A cleared selection, or an id with no stored preset, leaves the current values
            // untouched. Batch number and part serial number are not changed by a preset.
            if (preset != null)
            {
                // The preset's Name becomes the component id, matching CopyFromPreset, which
                // writes it to PartNumber.
                ComponentId = preset.Name;
                OperationId = preset.OperationId;
                Comment = preset.ProcessDescription;
                ProcessId = preset.ProcessId;
            }
        }

        public Common.Processing.ISingleDataSource<String> ComponentIdSource => _ComponentIdSource;

        public Common.Processing.ISingleDataSource<String> ProcessIdSource => _ProcessIdSource;

        public Common.Processing.ISingleDataSource<String> BatchNumberSource => _BatchNumberSource;

        public Common.Processing.ISingleDataSource<String> PartSerialNumberSource => _PartSerialNumberSource;

        public Common.Processing.ISingleDataSource<String> OperationIdSource => _OperationIdSource;

        public Common.Processing.ISingleDataSource<String> CommentSource => _CommentSource;

        public Common.Processing.ISingleDataSource<ObjectId> SelectedPresetIdSource => _SelectedPresetIdSource;

        /// <summary>
        /// Read from the ReportSettings on each access; null when there is no settings manager or
        /// no such settings.
        /// </summary>
        public Common.Processing.ISingleDataSource<String> MachineNameSource => _settingsManager?.GetSettings<ReportSettings>()?.MachineNameSource;

        public Common.Processing.ISingleDataSource<String> MachineNumberSource => _settingsManager?.GetSettings<ReportSettings>()?.MachineNumberSource;

        public String PartSerialNumber
        {
            get => _PartSerialNumberSource.Output;

            set => _PartSerialNumberSource.AddData(value);
        }

        public String ComponentId
        {
            get => _ComponentIdSource.Output;
            set => _ComponentIdSource.AddData(value);
        }
        public String ProcessId
        {
            get => _ProcessIdSource.Output;
            set => _ProcessIdSource.AddData(value);
        }

        public String BatchNumber
        {
            get => _BatchNumberSource.Output;
            set => _BatchNumberSource.AddData(value);
        }

        public String OperationId
        {
            get => _OperationIdSource.Output;
            set => _OperationIdSource.AddData(value);
        }

        public String Comment
        {
            get => _CommentSource.Output;
            set => _CommentSource.AddData(value);
        }

        public ProcessMetadataPreset SelectedPreset
        {
            get => GetPreset(_SelectedPresetIdSource.Output);
            set => _SelectedPresetIdSource.AddData(value?.Id);
        }

        public String MachineName
        {
            get => _settingsManager?.GetSettings<ReportSettings>()?.MachineName ?? String.Empty;
            set
            {
                var settings = _settingsManager?.GetSettings<ReportSettings>();
                // Settings are saved only when the value actually changes. If there is no settings
                // object, the value is dropped.
                if (settings != null && !String.Equals(settings.MachineName, value))
                {
                    settings.MachineName = value;
                    _settingsManager.SaveSettings<ReportSettings>(settings);
                }
            }
        }

        public String MachineNumber
        {
            get => _settingsManager?.GetSettings<ReportSettings>()?.MachineNumber ?? String.Empty;
            set
            {
                var settings = _settingsManager?.GetSettings<ReportSettings>();
                if (settings != null && !String.Equals(settings.MachineNumber, value))
                {
                    settings.MachineNumber = value;
                    _settingsManager.SaveSettings<ReportSettings>(settings);
                }
            }
        }

        /// <summary>
        /// Scans every preset in ascending order and returns the first whose ProcessId matches, so
        /// among duplicates the lowest id wins. A null process id returns null without querying.
        /// </summary>
        public ProcessMetadataPreset GetPreset(String processId)
        {
            if (processId == null)
            {
                return null;
            }

            return GetPresets().Where(p => p.ProcessId == processId).FirstOrDefault();
        }

        public ProcessMetadataPreset GetPreset(ObjectId id)
        {
            if (id == null)
            {
                return null;
            }

            return PresetCollection.FindById(id);
        }

        /// <summary>
        /// Only Query.Ascending or Query.Descending is accepted; the order applies to the _id
        /// field.
        /// </summary>
        public IEnumerable<ProcessMetadataPreset> GetPresets(int order = Query.Ascending)
        {
            if (order != Query.Ascending && order != Query.Descending)
            {
                throw new ArgumentOutOfRangeException(nameof(order));
            }

            return PresetCollection.Find(Query.All(order), 0, Int32.MaxValue);
        }

        /// <summary>
        /// Skips offset documents and returns at most count, which allows paging; for example,
        /// offset 20 with count 10 gives the third page of ten.
        /// </summary>
        public IEnumerable<ProcessMetadataPreset> GetPresets(int offset, int count, int order = Query.Ascending)
        {
            if (order != Query.Ascending && order != Query.Descending)
            {
                throw new ArgumentOutOfRangeException(nameof(order));
            }

            return PresetCollection.Find(Query.All(order), offset, count);
        }

        public Int32 PresetCount => PresetCollection.Count();

        public Boolean SavePreset(ProcessMetadataPreset preset)
        {
            // Inserts when the preset's id is not yet stored and replaces the stored document
            // otherwise; LiteDB returns true only for an insert.
            return PresetCollection.Upsert(preset);
        }

        public Boolean DeletePreset(ProcessMetadataPreset preset)
        {
            // Clearing the selection first pushes a null id through the selected-preset source, so
            // SelectedPreset does not point at the deleted document afterwards. The field values
            // already loaded from it stay as they are.
            if (SelectedPresetIdSource.Output == preset.Id)
            {
                SelectedPreset = null;
            }

            return PresetCollection.Delete(preset.Id);
        }

        public void PopulateDataModel(BrameNiaDataModel dataModel, ProcessMetadataPreset preset)
        {
            ArgumentNullException.ThrowIfNull(dataModel, nameof(dataModel));

            // An existing Process section is kept as is; the current field values are used only
            // when a new one is created.
            if (dataModel.Process == null)
            {
                dataModel.Process = new Tooling.DataModel.ProcessMetadata
                {
                    ProcessId = ProcessId,
                    PartNumber = ComponentId,
                    BatchNumber = BatchNumber,
                    PartSerialNumber = PartSerialNumber,
                    OperationId = OperationId,
                    Comment = Comment,
                    MachineName = MachineName,
                    MachineNumber = MachineNumber,
                };
            }

            // A preset then overwrites its fields either way. For example, with Process null,
            // process id "A" here and preset process id "B", the result has ProcessId "B", while
            // batch number, serial number and machine values still come from this service.
            if (preset != null)
            {
                CopyFromPreset(preset, dataModel);
            }
        }

        internal void CopyFromSettings(BrameNiaDataModel target)
        {
            var reportSettings = _settingsManager?.GetSettings<ReportSettings>();

            // Each value is filled only where the target is still null, so values already present
            // win over settings; target.Process must not be null.
            target.Process.MachineName ??= reportSettings?.MachineName;
            target.Process.MachineNumber ??= reportSettings?.MachineNumber;
            target.Process.Location ??= reportSettings?.Location;
            target.Process.Company ??= reportSettings?.Company;
        }

        internal static void CopyFromPreset(ProcessMetadataPreset preset, BrameNiaDataModel target)
        {
            // Every field is overwritten, even with null values from the preset, and
            // target.Process must already exist.
            target.Process.ProcessId = preset.ProcessId;
            target.Process.PartNumber = preset.Name;
            target.Process.OperationId = preset.OperationId;
            target.Process.ComponentName = preset.ComponentName;
            target.Process.Comment = preset.ProcessDescription;
            target.Process.ProgramName = preset.ProgramName;
            target.Process.Material = preset.Material;
            target.Process.CuttingSpeed = preset.CuttingSpeed;
            target.Process.Feed = preset.Feed;
            target.Process.CuttingDepth = preset.CuttingDepth;
            target.Process.CuttingHead = preset.CuttingHead;
            target.Process.InsertCode = preset.Insert;
        }

        #region IDisposable Support
        private Boolean disposedValue = false;

        /// <summary>
        /// Disposing releases the preset subscription and any database opened by
        /// InitializeDatabase; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _cleanup.Dispose();
                    _database = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

}
