/*
 * Builds an in-memory model of a machine's tool carriers, axes and motors from a configuration,
 * then routes incoming machine samples into per-channel data sources. CreateFromConfiguration
 * walks the signal layout in three groups (feed, position/speed, load/power/torque) and appends
 * one sink per configured channel to a private list, in that order. Update reads the three sample
 * sequences in the same order and pairs each value with the sink at the same running index. For
 * recording, axes are selected, lazy recording sources are prepared for them, then forced into
 * existence while a buffer clock starts. Disposal releases carriers, axes and dual-mode adders,
 * after which Update throws.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.Machine;
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Math;
using System.ComponentModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;

/// <summary>
/// Model for Machine.
/// </summary>
public class MachineModel : IDisposable {
    /// <summary>
    /// Sinks in configuration order; Update addresses them purely by position, so the sample counts
    /// and order in FromMachineData must match the channel configurations this list was built from.
    /// </summary>
    private readonly List<IAddData<double?>> _updateDataSources = [];
    public List<DataSourceDescriptionBundle> AvailableRecordingValues { get; } = [];
    private MachineModel() {
        // Ten seconds is the cap that GetCurrentRecordingBufferLength reports once the buffer has
        // been filling long enough.
        PreRecordingBufferLength = TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// All tool carriers.
    /// </summary>
    public IReadOnlyList<ToolCarrier> ToolCarriers { get; private set; }
    /// <summary>
    /// All axes.
    /// </summary>
    public IReadOnlyList<Axis> Axes { get; private set; }
    /// <summary>
    ///     Indicates the used metric unit for dimensions.
    /// </summary>
    public LengthUnit LengthUnit { get; set; }
    /// <summary>
    ///     Indicates the used unit for temperature.
    /// </summary>
    public TemperatureUnit TemperatureUnit { get; set; }

    /// <summary>
    /// Updates the <see cref="MachineModel"/>.
    /// </summary>
    /// <param name="data">Data for update.</param>
    /// <exception cref="InvalidOperationException"><see cref="MachineModel"/> was disposed</exception>
    public void Update(FromMachineData data) {
        ArgumentNullException.ThrowIfNull(data);

        if (this.disposedValue is true) {
            throw new InvalidOperationException("Cannot update the model after it has been disposed.");
        }
        
        // The index is not reset between the three loops. For example, with 2 feeds, 3
        // position/speed channels and 1 load channel, feeds use sinks 0–1, positions 2–4 and the
        // load value sink 5.
        int i = 0;
        // ToBinary packs the DateTime kind together with the ticks, so every sink receives the
        // same serialized timestamp for this sample set.
        var ticks = data.Timestamp.ToBinary();

        foreach (var actualFeed in data.ActualFeedRates) {
            this._updateDataSources[i].AddData(actualFeed.Value, ticks);
            i++;
        }
        foreach (var actualPositionOrSpeed in data.ActualPositionsOrSpeeds) {
            this._updateDataSources[i].AddData(actualPositionOrSpeed.Value, ticks);
            i++;
        }
        foreach (var actualLPT in data.ActualLoadPowerTorques) {
            this._updateDataSources[i].AddData(actualLPT.Value, ticks);
            i++;
        }
    }

    /// <summary>
    /// Bit n−1 of the mask selects the mode for the axis with index n: a set bit means Position and
    /// a clear bit means Speed. For example, modes = 5 (binary 101) sets axis 1 to Position, axis 2
    /// to Speed and axis 3 to Position. Axes that fail the 1–32 range check keep their mode.
    /// </summary>
    public void UpdateAxisOutputModes(int modes) {
        foreach (Axis axis in this.Axes) {
            if (NumberOperations.IsInRange(axis.Index, 1, 32)) {
                var mode = ((modes & (1 << (axis.Index - 1))) == 0) ? PositionOrSpeedOutputMode.Speed : PositionOrSpeedOutputMode.Position;
                axis.UpdateOutputMode(mode);
            }
        }
    }

    public static MachineModel CreateFromConfiguration(IMachineConfiguration config) {
        ArgumentNullException.ThrowIfNull(config);

        // Units are nullable in the configuration; a missing unit falls back to the enum's default
        // value.
        MachineModel model = new MachineModel() {
            LengthUnit = config.MachineData.LengthUnit == null ? default : (LengthUnit)config.MachineData.LengthUnit,
            TemperatureUnit = config.MachineData.TemperatureUnit == null ? default : (TemperatureUnit)config.MachineData.TemperatureUnit,
        };

        // ToolCarriers
        var toolCarriers = new List<ToolCarrier>();
        // One carrier per feed configuration; appending its feed source here lines up with
        // ActualFeedRates in Update.
        foreach (var feedConfiguration in config.SignalLayout.FromMachineActualFeedConfigurations) {
            var toolCarrier = new ToolCarrier(feedConfiguration.Index, feedConfiguration.Description);
            toolCarriers.Add(toolCarrier);
            model._updateDataSources.Add(toolCarrier._ActualFeedSource);
        }
        model.ToolCarriers = toolCarriers;

        // Axes
        var axesDict = new Dictionary<int, Axis>();
        // Several configurations may share an axis index. The first one creates the axis and later
        // ones add channels to it, but every configuration appends exactly one sink.
        foreach (var posConfiguration in config.SignalLayout.FromMachineActualPositionOrSpeedConfigurations) {
            if (!axesDict.TryGetValue(posConfiguration.Index, out var axis)) {
                axis = new Axis(
                    posConfiguration.Index,
                    posConfiguration.PhysicalName,
                    posConfiguration.Type
                );
                axesDict.Add(posConfiguration.Index, axis);
            }
            switch (posConfiguration.OutputMode) {
                case PositionOrSpeedOutputMode.Position:
                    axis._HasDedicatedPositionChannel = true;
                    model._updateDataSources.Add(axis._PositionSource);
                    break;
                case PositionOrSpeedOutputMode.Speed:
                    axis._HasDedicatedSpeedChannel = true;
                    model._updateDataSources.Add(axis._SpeedSource);
                    break;
                // Dual mode sets neither dedicated flag and registers a single adder wrapping the
                // axis for this channel.
                case PositionOrSpeedOutputMode.Dual:
                    model._updateDataSources.Add(new AxisDataAdder(axis));
                    break;
                default:
                    // An unknown mode rejects the whole configuration; TryCreateFromConfiguration
                    // turns this into a false result.
                    throw new ArgumentException("Invalid position/speed configuration.", nameof(config));
            }
        }
        model.Axes = axesDict.Values.ToList();

        // This runs only after every position/speed configuration has set the dedicated-channel
        // flags above.
        foreach (var axis in model.Axes) {
            axis.InitializeOutputMode();
        }

        // A load/power/torque channel must name an axis index already created by a position/speed
        // configuration, otherwise the configuration is rejected.
        foreach (var lptConfiguration in config.SignalLayout.FromMachineActualLPTConfigurations) {
            if (!axesDict.TryGetValue(lptConfiguration.Index, out var axis)) {
                throw new ArgumentException("Invalid load/power/torque configuration.", nameof(config));
            }
            Motor motor;
            // Motors are reused by MotorIndex within an axis, so one motor can collect load, power
            // and torque channels from separate configurations.
            if (axis.Motors.Any(m => m.Index == lptConfiguration.MotorIndex)) {
                motor = axis.Motors.First(m => m.Index == lptConfiguration.MotorIndex); 
            }
            else {
                motor = new Motor(lptConfiguration.MotorIndex, lptConfiguration.Description);
                axis._Motors.Add(motor);
            }
            switch (lptConfiguration.OutputMode) {
                case LoadPowerTorqueOutputMode.Load:
                    motor.HasLoad = true;
                    model._updateDataSources.Add(motor._LoadSource);
                    break;
                case LoadPowerTorqueOutputMode.Power:
                    motor.HasPower = true;
                    model._updateDataSources.Add(motor._PowerSource);
                    break;
                case LoadPowerTorqueOutputMode.Torque:
                    motor.HasTorque = true;
                    model._updateDataSources.Add(motor._TorqueSource);
                    break;
                default:
                    throw new ArgumentException("Invalid load/power/torque configuration.", nameof(config));
            }
        }

        return model;
    }

    /// <summary>
    /// Only argument errors from configuration checks yield false with a null model; any other
    /// exception propagates to the caller.
    /// </summary>
    public static bool TryCreateFromConfiguration(IMachineConfiguration configuration, out MachineModel? model) {
        try {
            model = CreateFromConfiguration(configuration);
            return true;
        }
        catch (ArgumentNullException) {
            model = null;
            return false;
        }
        catch (ArgumentException) {
            model = null;
            return false;
        }
    }

    public TimeSpan PreRecordingBufferLength { get; protected set; }

    public void SelectAxisForRecording(IEnumerable<RecordingAxis> recordingAxes) {
        foreach (var axis in this.Axes) {
            // An axis is selected only when a recording entry matches both its index and its name;
            // axes without a match are deselected.
            axis.IsSelectedForRecording = recordingAxes.Any(r => r.Index == axis.Index && r.Name == axis.Name);

        }
    }

    DateTime prefillBufferStartTime;
    public TimeSpan GetCurrentRecordingBufferLength() {
        // Elapsed time since InitiateRecordingBuffer, capped at PreRecordingBufferLength. For
        // example, 4 s after the start this gives 4 s, and 25 s after it gives 10 s. Before the
        // first start the field holds DateTime's default, so the cap is returned.
        return TimeSpan.FromSeconds(Math.Min((DateTime.UtcNow - this.prefillBufferStartTime).TotalSeconds, this.PreRecordingBufferLength.TotalSeconds));
    }


    /// <summary>
    /// Rebuilds the recording list from the axes currently selected. Reading Value on each old
    /// entry constructs any source not yet created before disposing it.
    /// </summary>
    public void PrefillAvailableRecordingValues() {
        this.AvailableRecordingValues.ForEach(r => {
            r.DataSource.Value.Dispose();
        });

        this.AvailableRecordingValues.Clear();

        foreach (var axis in this.Axes.Where(a => a.IsSelectedForRecording).ToList()) {
            var dataSourceBundle = new DataSourceDescriptionBundle();
            var dataDescription = DataDescription.CreateNew();
            dataDescription.Description = axis.Name;
            dataDescription.ClockSourceType = ClockType.Timespan;
            dataDescription.Classification = DataClassification.Raw;

            // The unit and data type depend on the axis's output mode at the moment of prefill.
            // Position uses the length unit's name for linear axes and degrees otherwise.
            if (axis.ModeSource.Output == PositionOrSpeedOutputMode.Position) {
                if (axis.AxisType == AxisType.Linear) {
                    dataDescription.UnitOfMeasurement = this.LengthUnit.ToString();
                }
                else {
                    dataDescription.UnitOfMeasurement = "degrees";
                }
                dataDescription.DataTypeId =
                    Guid.Parse(ExternalServiceDataTypeIds.MachineLinearPositionGuid);

                // The recording source is built lazily with a 10-second window, so nothing is
                // buffered until InitiateRecordingBuffer reads Value.
                dataSourceBundle.DataSource = new Lazy<RecordingSource>(() =>
                {
                    return new RecordingSource(axis.PositionSource, dataDescription, TimeSpan.FromSeconds(10));
                });
            }
            else {
                // Speed uses m/min for linear axes in millimetres, SFM for other length units and
                // 1/min for non-linear axes.
                if (axis.AxisType == AxisType.Linear) {
                    if (this.LengthUnit == LengthUnit.mm) {
                        dataDescription.UnitOfMeasurement = "m/min";
                    }
                    else {
                        dataDescription.UnitOfMeasurement = "SFM";
                    }
                }
                else {
                    dataDescription.UnitOfMeasurement = "1/min";
                }
                dataDescription.DataTypeId =
                    Guid.Parse(ExternalServiceDataTypeIds.MachineLinearSpeedGuid);

                dataSourceBundle.DataSource = new Lazy<RecordingSource>(() =>
                {
                    return new RecordingSource(axis.SpeedSource, dataDescription, TimeSpan.FromSeconds(10));
                });
            }

            dataSourceBundle.Description = dataDescription;
            this.AvailableRecordingValues.Add(dataSourceBundle);
        }
    }

    public void InitiateRecordingBuffer() {
        foreach (var availableValue in this.AvailableRecordingValues) {
            // Reading Value forces every lazy source to be constructed here, so all of them start
            // buffering together.
            var src = availableValue.DataSource.Value;
        }
        // The clock is set only after the sources exist, so the reported buffer length does not
        // count time before they started.
        this.prefillBufferStartTime = DateTime.UtcNow;
    }

    private bool disposedValue = false;

    private void DisposeToolCarriers() {
        foreach (var toolCarrier in this.ToolCarriers) {
            toolCarrier.Dispose();
        }
    }
    private void DisposeAxes() {
        foreach (var axis in this.Axes) {
            axis.Dispose();
        }
    }

    /// <summary>
    /// Dual-mode adders are held only in the sink list, so they are disposed from it.
    /// </summary>
    private void DisposeAxisDataAdders() {
        var axisDataAdders = this._updateDataSources.Where(a => a is AxisDataAdder).Cast<AxisDataAdder>();
        foreach (var axisDataAdder in axisDataAdders) {
            axisDataAdder.Dispose();
        }
    }

    private void DisposeUpdateDataSources() {
        this._updateDataSources.Clear();
    }
    /// <summary>
    /// Adders are disposed before the list is cleared, because clearing first would lose the only
    /// references to them.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (!this.disposedValue) {
            if (disposing) {
                this.DisposeToolCarriers();
                this.DisposeAxes();
                this.DisposeAxisDataAdders();
                this.DisposeUpdateDataSources();
            }

            // The flag is set even when disposing is false, so any later Update call throws.
            disposedValue = true;
        }
    }

    public void Dispose() {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
