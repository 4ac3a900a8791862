namespace Eldatix.Mitedor.Common.Communication
{
    using System;

    /// <summary>
    /// Exposes the property <see cref="State"/> and the event <see cref="ConnectionStateChanged"/>.
    /// </summary>
    public interface INotifyConnectionStateChanged
    {
        /// <summary>
        /// Occurs when connection state is changed.
        /// </summary>
        event EventHandler<ValueChangedEventArgs<ConnectionState>> ConnectionStateChanged;

        /// <summary>
        /// Gets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        ConnectionState State { get; }
    }
}
