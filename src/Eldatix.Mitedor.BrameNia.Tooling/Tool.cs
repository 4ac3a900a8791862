using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling;

/// <summary>
/// A connected tool: the electronics of one tool holder seen as one device, from the first contact
/// (<see cref="InitializeAsync"/>) through firmware check and setup to streaming, processing and recording.
/// </summary>
public abstract class Tool : IDisposable
{
    private IDisposable strainOffsetTriggering;

    protected Tool(Guid toolTypeId)
    {
        ToolTypeId = toolTypeId;
    }

    public Guid ToolTypeId { get; }

    /// <summary>
    /// The tool id (serial number) stored in the electronics.
    /// </summary>
    public string ToolId { get; protected set; }

    /// <summary>
    /// The tool name stored in the electronics.
    /// </summary>
    public string ToolName { get; protected set; }

    /// <summary>
    /// The name the device advertises itself with.
    /// </summary>
    public string DeviceName { get; protected set; }

    protected DataSource<string> PendingNameDataSource { get; } = new DataSource<string>();

    /// <summary>
    /// A tool name that is saved in the tool but not yet advertised by it (it waits for a restart); null when none.
    /// </summary>
    public ISingleDataSource<string> PendingName => PendingNameDataSource;

    protected List<DataSourceDescriptionBundle> AvailableRecordingValues { get; } = new List<DataSourceDescriptionBundle>();

    /// <summary>
    /// Whether the strain offsets are reset automatically (<see cref="StartStrainOffsetTriggering()"/>).
    /// </summary>
    public bool IsAutoStrainReset => strainOffsetTriggering != null;

    /// <summary>
    /// Raised when the tool cannot be used any more and should be disconnected.
    /// </summary>
    public event EventHandler ToolError;

    protected void OnToolError() => ToolError?.Invoke(this, EventArgs.Empty);

    public abstract Task<ToolState> InitializeAsync(CancellationToken cancellationToken);

    public abstract Task<FirmwareState> CheckFirmwareCompatibilityAsync();

    public abstract Task<bool> CheckFirstTimeSetupAsync(string basePath, string encryptionKeyInput, CancellationToken cancellationToken);

    public abstract Task FirstTimeSetupAsync(CancellationToken cancellationToken, string basePath, string encryptionKeyInput, IProgress<double> progress);

    public abstract Task<ToolState> FinishSetupAsync(CancellationToken cancellationToken, string basePath = null, string encryptionKeyInput = null);

    public abstract Task StartStreamAsync(CancellationToken cancellationToken);

    public abstract Task StopStreamAsync();

    public abstract Task RebootAsync();

    public abstract Dictionary<string, string> GetFirmwareVersions();

    public abstract Task<string> GetSerialNumberAsync();

    public abstract Task<string> GetToolNameAsync();

    public abstract Task SaveToolNameAsync(string toolName);

    /// <summary>
    /// Reads the name the device advertises itself with; <paramref name="fallback"/> where the tool has none of its own.
    /// </summary>
    public virtual Task<string> GetDeviceNameAsync(string fallback = null)
    {
        DeviceName = fallback;
        return Task.FromResult(DeviceName);
    }

    /// <summary>
    /// Sets <see cref="PendingName"/> to the tool name when the device still advertises another name.
    /// </summary>
    public Task SetPendingNameAsync()
    {
        PendingNameDataSource.AddData(ToolName == null || ToolName == DeviceName ? null : ToolName);
        return Task.CompletedTask;
    }

    public virtual Task<CheckElectronicsResult> CheckElectronicsAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(new CheckElectronicsResult { State = ElectronicsState.Ok });
    }

    /// <summary>
    /// The number of sensor modules with missing firmware that can be restored from the snapshots in <paramref name="basePath"/>.
    /// </summary>
    public virtual int CanRestoreFirmware(CheckElectronicsResult checkElectronicsResult, string basePath) => 0;

    public virtual Task<bool> TryRestoreFirmwareAsync(CheckElectronicsResult checkElectronicsResult, string basePath, CancellationToken cancellationToken, string encryptionKeyInput, IProgress<double>[] progresses = null)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Creates the firmware updater of this tool, its steps set; the snapshots of the tool are saved in <paramref name="localAppFolder"/>.
    /// </summary>
    public async Task<FirmwareUpdater> PrepareFirmwareUpdateAsync(string localAppFolder = null)
    {
        var firmwareUpdater = new FirmwareUpdater(this) { LocalAppFolder = localAppFolder };
        await SetFirmwareUpdatePropertiesAsync(firmwareUpdater);
        return firmwareUpdater;
    }

    protected abstract Task SetFirmwareUpdatePropertiesAsync(FirmwareUpdater firmwareUpdater);

    protected internal abstract Task<bool> UpdateFirmwareToBundledAsync(FirmwareUpdater firmwareUpdater, CancellationToken cancellationToken, string encryptionKeyInput, IProgress<double> currentProgress = null, IProgress<double> totalProgress = null);

    #region Recording
    /// <summary>
    /// Fills the recording values the tool offers (<see cref="GetRecordingValues"/>).
    /// </summary>
    public abstract void PrefillAvailableRecordingValues();

    /// <summary>
    /// The data type ids recorded by default.
    /// </summary>
    public abstract IEnumerable<Guid> GetRecordingValueGuids();

    /// <summary>
    /// The recording values recorded by default, and those of <paramref name="additionalRecordingValues"/>.
    /// </summary>
    public IEnumerable<DataSourceDescriptionBundle> GetRecordingValues(params Guid[] additionalRecordingValues)
    {
        return GetOnlySpecificRecordingValues(GetRecordingValueGuids().Concat(additionalRecordingValues ?? Array.Empty<Guid>()).ToArray());
    }

    /// <summary>
    /// Only the recording values of the data type ids <paramref name="specificRecordingValues"/>.
    /// </summary>
    public IEnumerable<DataSourceDescriptionBundle> GetOnlySpecificRecordingValues(params Guid[] specificRecordingValues)
    {
        return AvailableRecordingValues.Where(bundle => bundle.Description?.DataTypeId is Guid id && specificRecordingValues.Contains(id)).ToList();
    }

    /// <summary>
    /// Creates the recording sources of the default recording values, so that their buffers fill before a recording starts.
    /// </summary>
    public virtual void InitiateRecordingBuffer()
    {
        foreach (var bundle in GetRecordingValues())
        {
            _ = bundle.DataSource.Value;
        }
    }

    public void AddMetadataToDataModel(BrameNiaDataModel dataModel)
    {
        dataModel.Tool.ToolTypeId = ToolTypeId;
        dataModel.Tool.SerialNumber = ToolId;
        dataModel.Tool.ToolName = ToolName;
        AddSpecificMetadataToDataModel(dataModel);
    }

    protected abstract void AddSpecificMetadataToDataModel(BrameNiaDataModel dataModel);
    #endregion

    #region Strain offset
    /// <summary>
    /// Starts resetting the strain offsets automatically; a tool without strain processing does nothing.
    /// </summary>
    public virtual void StartStrainOffsetTriggering()
    {
    }

    /// <summary>
    /// Resets the offsets of <paramref name="preProcessing"/> each time <paramref name="isOutOfCut"/> turns true.
    /// </summary>
    protected void StartStrainOffsetTriggering(StrainPreProcessingBase preProcessing, IObservable<bool> isOutOfCut)
    {
        StopStrainOffsetTriggering();
        strainOffsetTriggering = isOutOfCut.DistinctUntilChanged().Where(outOfCut => outOfCut).Subscribe(_ => preProcessing.ResetOffsets());
    }

    public void StopStrainOffsetTriggering()
    {
        strainOffsetTriggering?.Dispose();
        strainOffsetTriggering = null;
    }
    #endregion

    public abstract void Dispose();
}
