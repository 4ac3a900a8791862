using System;
using TORRELIO.Abcc.Host.application;
using TORRELIO.Abcc.Host.bridge;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// What all bridges to an Anybus fieldbus module offer: start, stop, reset and the status of the connection.
    /// </summary>
    public interface IBridgeBase : IDisposable
    {
        int ConnectionPort { get; }

        int MessagePort { get; }

        int RemoteDataPort { get; }

        int LocalDataPort { get; }

        BridgeStatus BridgeStatus { get; }

        event EventHandler<BridgeStatusChangedEventArgs> BridgeStatusChanged;

        event EventHandler<HeartbeatAcknowledgedEventArgs> HeartbeatAcknowledged;

        event EventHandler<ExceptionEventArgs<Exception>> CommunicationException;

        event EventHandler<ResetEventArgs> NetworkResetReceived;

        event EventHandler<ResetRequestEventArgs> NetworkResetRequestReceived;

        void Start();

        void Stop();

        void Reset();
    }
}
