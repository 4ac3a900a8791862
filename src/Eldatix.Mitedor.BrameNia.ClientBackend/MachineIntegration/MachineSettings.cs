using LiteDB;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;
using Eldatix.Mitedor.Common.Processing;
using System.Reactive;
using System.Reactive.Subjects;
using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

public class MachineSettings : ISettingsContainer
{
    [JsonIgnore]
    public ObjectId? Id { get; set; }

    private readonly DataSource<int?> _ActionChannelIndexSource = new();

    [JsonIgnore]
    [BsonIgnore]
    public ISingleDataSource<int?> ActionChannelIndexSource => _ActionChannelIndexSource;

    /// <summary>
    /// Gets or sets the communication channel index used for CPC (Mitedor Process Controller) operation.
    /// <para>
    /// <b>Valid values:</b> 1-based positive integers for specific channels.
    /// <br/>
    /// The <c>null</c> value has special meaning in different contexts:
    /// <list type="bullet">
    /// <item><description>In the settings UI, it may indicate "All channels".</description></item>
    /// <item><description>When used by measurement features like "Meas to Machine", it means "Do not use CPC communication via 2020 channels".</description></item>
    /// </list>
    /// </para>
    /// <para>
    /// <b>Important change:</b>
    /// With CPC1 version 3.13+, the file-based execution path (<c>cp_StatusFile.txt</c> and <c>cp_ActionFile.txt</c>)
    /// has been removed. The <c>cp_ActionChannel</c> is now the only mechanism for remote measurement instructions,
    /// regardless of whether the measurement was initiated from the machine itself or from BrameNia.
    /// </para>
    /// </summary>
    public int? ActionChannelIndex { get => _ActionChannelIndexSource.Output; set => _ActionChannelIndexSource.AddData(value); }

    /// <summary>
    /// Gets the source of <see cref="HostName"/>.
    /// </summary>
    private readonly DataSource<string?> _HostNameSource = new();

    /// <summary>
    /// Gets the source of <see cref="HostName"/>.
    /// </summary>
    [JsonIgnore]
    [BsonIgnore]
    public ISingleDataSource<string?> HostNameSource => _HostNameSource;


    public string? HostName { get => _HostNameSource.Output; set => _HostNameSource.AddData(value); }

    /// <summary>
    /// Gets the source of <see cref="IsAutoConnectEnabled"/>.
    /// </summary>
    private readonly DataSource<bool> _IsAutoConnectEnabledSource = new(true);

    /// <summary>
    /// Gets the source of <see cref="IsAutoConnectEnabled"/>.
    /// </summary>
    [JsonIgnore]
    [BsonIgnore]
    public ISingleDataSource<bool> IsAutoConnectEnabledSource => _IsAutoConnectEnabledSource;


    public bool IsAutoConnectEnabled { get => _IsAutoConnectEnabledSource.Output; set => _IsAutoConnectEnabledSource.AddData(value); }


    /// <summary>
    /// Gets the source of <see cref="IsMachineConnectivityEnabled"/>.
    /// </summary>
    private readonly DataSource<bool> _IsMachineConnectivityEnabledSource = new();

    /// <summary>
    /// Gets the source of <see cref="IsMachineConnectivityEnabled"/>.
    /// </summary>
    [JsonIgnore]
    [BsonIgnore]
    public ISingleDataSource<bool> IsMachineConnectivityEnabledSource => _IsMachineConnectivityEnabledSource;

    /// <summary>
    /// Gets or sets a value indicating whether machine connectivity is enabled.
    /// When true, BrameNia will communicate with the machine for translating measured tools as well as
    /// getting information of withdrawn tools.
    /// The default value is false.
    /// </summary>
    public bool IsMachineConnectivityEnabled { get => _IsMachineConnectivityEnabledSource.Output; set => _IsMachineConnectivityEnabledSource.AddData(value); }

    public LengthUnit LengthUnit { get; set; }

    /// <summary>
    /// Gets or sets the temperature unit used by the machine.
    /// </summary>
    public TemperatureUnit TemperatureUnit { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the units configuration has been read from the configuration file.
    /// </summary>
    public bool IsUnitsReadFromConfigFile { get; set; }

    [JsonIgnore]
    [BsonIgnore]
    bool ISettingsContainer.IsPersistent { get; set; }

    public List<RecordingAxis> RecordingAxes { get; set; } = [];

    private readonly Subject<Unit> updatedObservable = new();
    [JsonIgnore]
    [BsonIgnore]
    public IObservable<Unit> UpdatedObservable => updatedObservable;

    void ISettingsContainer.OnUpdated()
    {
        updatedObservable.OnNext(Unit.Default);
    }
}
