/*
 * Turns raw feed values, which are written to the internal nullable source, into a non-null
 * recording stream. Values pass through DistinctOrTimer with the pause period and then a mapping
 * that turns null into zero. The mapped stream is exposed as ActualFeedSource. Both derived units
 * are kept in one CompositeDisposable, so they are released together.
 */
using Eldatix.Mitedor.Common.Processing;
using System.Reactive.Disposables;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;

public class ToolCarrier : IDisposable {
    internal DataSource<double?> _ActualFeedSource = new(null);
    internal ISingleDataSource<double> _ActualFeedRecordingSource;
    private readonly CompositeDisposable disposables = [];
    internal ToolCarrier(int index, string description, double millisecondsInvalidator = 3000) {
        Index = index;
        Description = description;

        // With the default of 3000, the pause period is three seconds.
        var pausePeriod = TimeSpan.FromMilliseconds(millisecondsInvalidator);
        var distinctOrTimer = new DistinctOrTimer<double?>(_ActualFeedSource, pausePeriod);
        disposables.Add(distinctOrTimer);

        // GetValueOrDefault maps a missing feed (null) to 0.0, so readers of ActualFeedSource
        // always get a plain double.
        _ActualFeedRecordingSource = new SingleProcessingUnit<double?, double>(distinctOrTimer, i => i.GetValueOrDefault());
        disposables.Add(_ActualFeedRecordingSource);
    }

    /// <summary>
    /// For example, index 2 gives "F2".
    /// </summary>
    public string Name => $"F{Index}";
    public int Index { get; }
    public string Description { get; }
    public ISingleDataSource<double> ActualFeedSource { get => this._ActualFeedRecordingSource; }

    private bool disposedValue = false;

    protected virtual void Dispose(bool disposing) {
        if (!this.disposedValue) {
            if (disposing) {
                //Dispose managed objects
                this._ActualFeedSource?.Dispose();
                this._ActualFeedSource = null;

                // The raw source is disposed first, and then the timer and mapping units are
                // disposed through the composite.
                this.disposables.Dispose();
            }

            this.disposedValue = true;
        }
    }
    public void Dispose() {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        this.Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
