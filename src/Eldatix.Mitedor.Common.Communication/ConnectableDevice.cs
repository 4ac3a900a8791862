using System;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.Common.Communication
{
    /// <summary>
    /// A device that a <see cref="DeviceWatcher"/> finds and that can be connected and disconnected.
    /// </summary>
    public abstract class ConnectableDevice : INotifyConnectionStateChanged, IDisposable
    {
        private ConnectionState state = ConnectionState.Disconnected;

        /// <summary>
        /// Occurs when the connection state is changed.
        /// </summary>
        public event EventHandler<ValueChangedEventArgs<ConnectionState>> ConnectionStateChanged;

        /// <summary>
        /// Occurs when the information of the device (name, signal strength, ...) is updated.
        /// </summary>
        public event EventHandler<InformationUpdatedEventArgs> InformationUpdated;

        public string Id { get; protected set; }

        public string Name { get; set; }

        public abstract ConnectableDeviceInterfaceType DeviceInterfaceType { get; }

        public DateTime? LastSeen { get; protected set; }

        public DateTime? LastConnected { get; protected set; }

        /// <summary>
        /// Whether a connection to the device has been tried.
        /// </summary>
        public bool HasTriedConnecting { get; private set; }

        public ConnectionState State
        {
            get => state;
            protected set
            {
                var oldState = state;
                if (oldState == value)
                {
                    return;
                }

                state = value;
                ConnectionStateChanged?.Invoke(this, new ValueChangedEventArgs<ConnectionState>(oldState, value));
            }
        }

        /// <summary>
        /// Connects the device; the returned and the new <see cref="State"/> tell the result
        /// (<see cref="ConnectionState.Connected"/>, <see cref="ConnectionState.Timeout"/>, <see cref="ConnectionState.Canceled"/>, ...).
        /// </summary>
        public async Task<ConnectionState> ConnectAsync(CancellationToken cancellationToken = default)
        {
            if (State == ConnectionState.Connected)
            {
                return State;
            }

            HasTriedConnecting = true;
            State = ConnectionState.Connecting;
            try
            {
                await PreConnectAsync(cancellationToken);
                State = await ConnectImplementationAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                State = ConnectionState.Canceled;
            }
            catch
            {
                State = ConnectionState.Failed;
                throw;
            }

            return State;
        }

        /// <summary>
        /// Disconnects the device and releases its connection.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (State > ConnectionState.Disconnected)
            {
                State = ConnectionState.Disconnecting;
            }

            await DisconnectImplementationAsync();
            State = ConnectionState.Disconnected;
        }

        /// <summary>
        /// Updates this device from a newer reading of the same device.
        /// </summary>
        public void Update(ConnectableDevice connectableDevice)
        {
            UpdateImplementation(connectableDevice);
            OnInformationUpdated();
        }

        protected virtual Task PreConnectAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        protected abstract Task<ConnectionState> ConnectImplementationAsync(CancellationToken cancellationToken);

        protected abstract Task DisconnectImplementationAsync();

        protected abstract void UpdateImplementation(ConnectableDevice connectableDevice);

        protected void OnInformationUpdated()
        {
            InformationUpdated?.Invoke(this, new InformationUpdatedEventArgs(this));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
