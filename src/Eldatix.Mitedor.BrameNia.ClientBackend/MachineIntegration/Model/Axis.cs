/*
 * Models one machine axis with its motors, raw nullable position and speed feeds, and an output
 * mode. The constructor passes each raw feed through a DistinctOrTimer with the given delay and
 * then a processing unit that maps null to 0, and exposes the results as PositionSource and
 * SpeedSource. Internal code sets the dedicated-channel flags before calling InitializeOutputMode,
 * and UpdateOutputMode can later change the mode only on axes with no dedicated channel. Dispose
 * releases the motors, the chained units and the raw sources, after which the public source
 * properties return null.
 */
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;

/// <summary>
/// Represents a recording axis on a toolsetting machine.
/// </summary>
public class Axis : IDisposable
{
    /// <summary>
    /// The millisecondsInvalidator value, 3000 by default, becomes the delay for both invalidators;
    /// for example, 1500 gives a delay of 1.5 seconds.
    /// </summary>
    internal Axis(int index, string name, AxisType axisType, double millisecondsInvalidator = 3000, bool isSelectedForRecording = false)
    {
        Index = index;
        Name = name;
        AxisType = axisType;
        IsSelectedForRecording = isSelectedForRecording;

        TimeSpan invalidatorDelay = TimeSpan.FromMilliseconds(millisecondsInvalidator);

        DistinctOrTimer<double?> positionRecordingInvalidator = new(_PositionSource, invalidatorDelay, true);
        // Each invalidator and processing unit goes into disposables, so the single
        // disposables.Dispose call in Dispose(bool) releases all four of them.
        disposables.Add(positionRecordingInvalidator);

        DistinctOrTimer<double?> speedRecordingInvalidator = new(_SpeedSource, invalidatorDelay, true);
        disposables.Add(speedRecordingInvalidator);

        // GetValueOrDefault turns a null reading into 0.0, so recording consumers always get a
        // double; a reading of 12.5 passes through unchanged.
        _PositionRecordingSource = new SingleProcessingUnit<double?, double>(positionRecordingInvalidator, i => i.GetValueOrDefault());
        disposables.Add(_PositionRecordingSource);

        _SpeedRecordingSource = new SingleProcessingUnit<double?, double>(speedRecordingInvalidator, i => i.GetValueOrDefault());
        disposables.Add(_SpeedRecordingSource);
    }

    internal List<Motor> _Motors = [];
    internal DataSource<double?> _PositionSource = new(default);
    internal DataSource<double?> _SpeedSource = new(default);
    internal DataSource<PositionOrSpeedOutputMode?> _ModeSource = new();

    internal bool _HasDedicatedPositionChannel {get; set;}
    internal bool _HasDedicatedSpeedChannel {get; set;}

    internal ISingleDataSource<double>? _PositionRecordingSource;
    internal ISingleDataSource<double>? _SpeedRecordingSource;

    private readonly System.Reactive.Disposables.CompositeDisposable disposables = new();

    public IReadOnlyList<Motor> Motors => _Motors;

    public ISingleDataSource<double> PositionSource => _PositionRecordingSource!;

    public ISingleDataSource<double> SpeedSource => _SpeedRecordingSource!;

    public ISingleDataSource<PositionOrSpeedOutputMode?> ModeSource => _ModeSource!;

    public AxisType AxisType { get; }

    public int Index { get; }

    public string Name { get; }

    public bool IsSelectedForRecording { get; set; }

    public PositionOrSpeedOutputMode? Mode
    {
        // The null-conditional operators matter because Dispose sets _ModeSource to null; after
        // disposal the getter returns null and the setter does nothing.
        get => _ModeSource?.Output;
        internal set => _ModeSource?.AddData(value);
    }

    internal void InitializeOutputMode()
    {
        // Both dedicated-channel flags must be set before this runs. An axis with neither flag
        // gets Undefined, and an axis with both flags throws.
        if (_HasDedicatedPositionChannel && _HasDedicatedSpeedChannel)
        {
            throw new InvalidOperationException("Axis cannot have both dedicated position and speed channels.");
        }
        else if (_HasDedicatedPositionChannel)
        {
            Mode = PositionOrSpeedOutputMode.Position;
        }
        else if (_HasDedicatedSpeedChannel)
        {
            Mode = PositionOrSpeedOutputMode.Speed;
        }
        else
        {
            Mode = PositionOrSpeedOutputMode.Undefined;
        }
    }

    internal void UpdateOutputMode(PositionOrSpeedOutputMode mode)
    {
        // An axis with a dedicated channel keeps the mode that InitializeOutputMode chose, so only
        // axes without one follow mode updates.
        if (_HasDedicatedPositionChannel || _HasDedicatedSpeedChannel)
        {
            return; // the axis has predefined output mode that cannot be changed
        }

        Mode = mode;
    }

    #region Dispose

    private bool disposedValue;

    private void DisposeMotors()
    {
        // Each motor is disposed before the list is cleared, which leaves the Motors view empty
        // after disposal.
        foreach (Motor _Motor in _Motors)
        {
            _Motor.Dispose();
        }
        _Motors.Clear();
    }

    protected virtual void Dispose(bool disposing)
    {
        // disposedValue makes repeated calls harmless: the second and later calls do nothing.
        if (!disposedValue)
        {
            if (disposing)
            {
                DisposeMotors();
                disposables.Dispose();

                // These references are only cleared here, because disposables.Dispose has just
                // released the units they point to.
                _PositionRecordingSource = null;
                _SpeedRecordingSource = null;

                _PositionSource?.Dispose();
                _PositionSource = null;

                _SpeedSource?.Dispose();
                _SpeedSource = null;

                _ModeSource?.Dispose();
                _ModeSource = null;
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    #endregion // Dispose
}
