/*
 * Gives one motor's load, power and torque readings as three nullable double sources, each created
 * with null. Code inside the assembly uses the internal fields, while outside callers read them
 * only through the ISingleDataSource properties. The Has flags record which of the three readings
 * the motor offers. Disposing disposes all three sources and sets them to null.
 */
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.Common.Processing;
using System.Reactive.Disposables;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;

public class Motor : IDisposable {
    internal DataSource<double?> _LoadSource = new(null);
    internal DataSource<double?> _PowerSource = new(null);
    internal DataSource<double?> _TorqueSource = new(null);

    internal Motor(int index, string description) {
        Index = index;
        Description = description;
    }

    /// <summary>
    /// After Dispose these getters return null, because the backing fields are cleared.
    /// </summary>
    public ISingleDataSource<double?> LoadSource { get => this._LoadSource; }
    public ISingleDataSource<double?> PowerSource { get => this._PowerSource; }
    public ISingleDataSource<double?> TorqueSource { get => this._TorqueSource; }

    public int Index { get; }
    public string Description { get; }

    public bool HasLoad { get; internal set; }
    public bool HasPower { get; internal set; }
    public bool HasTorque { get; internal set; }

    /// <summary>
    /// Makes Dispose idempotent, so a second call does nothing and no source is disposed twice.
    /// </summary>
    private bool disposedValue = false;
    protected virtual void Dispose(bool disposing) {
        if (!this.disposedValue) {
            if (disposing) {
                //Dispose managed objects
                this._LoadSource?.Dispose();
                this._LoadSource = null;
                this._PowerSource?.Dispose();
                this._PowerSource = null;
                this._TorqueSource?.Dispose();
                this._TorqueSource = null;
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
