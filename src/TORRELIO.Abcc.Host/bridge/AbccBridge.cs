/*
 * Connects a host to a remote bridge and, through it, to an ABCC module. The constructor sets up a
 * command channel and remote bridge objects, and starts a heartbeat loop. ConnectToAbcc then
 * builds the Abcc object and starts three background loops: one for messages, one that sends
 * process data on a fixed interval, and one that receives process data. All loops share one
 * cancellation source that disposal cancels. A loop that hits an error raises CommunicationError
 * and ends, unless cancellation caused the error.
 */
using TORRELIO.AnybusNetBridge.Communication;
using TORRELIO.Common;
using TORRELIO.Abcc.Host.abcc;
using TORRELIO.Abcc.Host.enums;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TORRELIO.Abcc.Host.bridge
{
    public sealed class AbccBridge : IDisposable
    {
        /// <summary>
        /// Cancelled by DisposeManaged, and its token is passed to every background loop. It is
        /// disposed only after those loops have been waited on.
        /// </summary>
        private readonly CancellationTokenSource bridgeDisposingTaskCanceller;
        /// <summary>
        /// Set only by ConnectToAbcc, so the message and process data tasks stay null until a
        /// connection is made; disposal skips the null ones.
        /// </summary>
        private Task abccMessageReceiverTask;
        private Task abccSendProcessDataTask;
        private Task abccReceiveProcessDataTask;
        private readonly Task heartbeatTask;
        private readonly int heartbeatIntervalMS;

        private bool isDisposed;

        private IPAddress localAddress;
        private IPAddress remoteAddress;

        /// <summary>
        /// Stays null until ConnectToAbcc succeeds; the Abcc property throws while it is null, and
        /// ConnectToAbcc uses it to refuse a second connection.
        /// </summary>
        private abcc.Abcc abcc;
        private int abccMessageChannelRemotePort;
        private int abccMessageResponseTimeout;
        private int abccDataChannelLocalPort;
        private int abccDataChannelRemotePort;
        private IODataChannelTransferProtocol abccDataChannelTransferProtocol;

        public CommandChannel CommandChannel { get; private set; }
        public RemoteBridge BridgeObject { get; private set; }
        public RemoteAbccMessageInstance AbccMessageInstance { get; private set; }
        public RemoteAbccIODataInstance AbccIODataInstance { get; private set; }
        public RemoteStatisticsInstance StatisticsInstance { get; private set; }
        public RemoteLedInstance StateLedInstance { get; private set; }

        /// <summary>
        /// Gets the <see cref="Host.abcc.Abcc"/> instance.
        /// </summary>
        public abcc.Abcc Abcc 
        {
            get
            {
                if (abcc == null)
                    throw new InvalidOperationException("A connection to the ABCC is not established.");
                
                return abcc;
            }
            private set => abcc = value;
        }

        /// <summary>
        /// Guards sendProcessDataDelayCanceller, which the send loop swaps each cycle while
        /// PostProcessDataOutOfBand may cancel it from another thread.
        /// </summary>
        private readonly object sendProcessDataDelayLock = new object();

        private int abccDataSendIntervalMS;
        /// <summary>
        /// Holds a new source for each send cycle and is null between cycles. Cancelling it cuts
        /// that cycle's wait short without stopping the loop.
        /// </summary>
        private CancellationTokenSource sendProcessDataDelayCanceller;

        /// <summary>
        /// Gets or sets whether the transmission and reception of process data is performed or not.
        /// </summary>
        public bool SendAndReceiveProcessData { get; set; }

        /// <summary>
        /// Occurs when a heartbeat has been received by the TORRELIO bridge.
        /// </summary>
        public event EventHandler<HeartbeatAcknowledgedEventArgs> HeartbeatAcknowledged;

        /// <summary>
        /// Raises the HeartbeatAcknowledged event.
        /// </summary>
        /// <param name="e">The event data.</param>
        private void OnHeartbeatAcknowledged(HeartbeatAcknowledgedEventArgs e) =>
            HeartbeatAcknowledged?.Invoke(this, e);

        /// <summary>
        /// Represents the method that will handle communication error events.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> CommunicationError;

        /// <summary>
        /// Raises the CommunicationError event.
        /// </summary>
        /// <param name="e">The event data.</param>
        private void OnCommunicationError(ExceptionEventArgs e) =>
            CommunicationError?.Invoke(this, e);

        /// <summary>
        /// Creates CommandChannel first because every remote object below is built on it. Each
        /// bridge setting is pushed to the bridge as soon as its object exists. A negative
        /// BridgeHeartbeatTimeout makes Convert.ToUInt32 throw OverflowException, which reaches the
        /// catch below.
        /// </summary>
        internal AbccBridge(AbccBridgeBuilder abccBridgeBuilder)
        {
            if (abccBridgeBuilder == null)
                throw new ArgumentNullException(nameof(abccBridgeBuilder));

            try
            {
                bridgeDisposingTaskCanceller = new CancellationTokenSource();

                CommandChannel = new CommandChannel(abccBridgeBuilder.RemoteAddress, abccBridgeBuilder.BridgeCommandChannelRemotePort, abccBridgeBuilder.BridgeMessageResponseTimeout);
                // Forwards channel errors to this bridge's own CommunicationError event, so
                // subscribers only need to watch the bridge.
                CommandChannel.CommunicationError += (sender, eventArgs) => OnCommunicationError(eventArgs);

                BridgeObject = new RemoteBridge(CommandChannel);
                BridgeObject.SetHeartbeatTimeout(Convert.ToUInt32(abccBridgeBuilder.BridgeHeartbeatTimeout));

                AbccMessageInstance = new RemoteAbccMessageInstance(new RemoteAbccMessage(CommandChannel));
                AbccMessageInstance.SetReceivePortNumber((UInt16) abccBridgeBuilder.AbccMessageChannelRemotePort);

                AbccIODataInstance = new RemoteAbccIODataInstance(new RemoteAbccIOData(CommandChannel));
                AbccIODataInstance.SetReceivePortNumber((UInt16) abccBridgeBuilder.AbccProcessDataChannelRemotePort);
                AbccIODataInstance.SetTransmitPortNumber((UInt16) abccBridgeBuilder.AbccProcessDataChannelLocalPort);
                AbccIODataInstance.SetTransferProtocol(abccBridgeBuilder.AbccProcessDataTransferProtocol);

                StatisticsInstance = new RemoteStatisticsInstance(new RemoteStatistics(CommandChannel));
                StateLedInstance = new RemoteLed(CommandChannel).LedInstanceFiveState;

                heartbeatIntervalMS = abccBridgeBuilder.HeartbeatInterval;
                // The heartbeat starts here, before any ABCC connection, and uses only
                // heartbeatIntervalMS and BridgeObject. Both are assigned above, so the fields set
                // below can come after the task starts.
                heartbeatTask = Task.Run(() => Heartbeat(bridgeDisposingTaskCanceller.Token), bridgeDisposingTaskCanceller.Token);

                localAddress = abccBridgeBuilder.LocalAddress;
                remoteAddress = abccBridgeBuilder.RemoteAddress;
                abccMessageChannelRemotePort = abccBridgeBuilder.AbccMessageChannelRemotePort;
                abccMessageResponseTimeout = abccBridgeBuilder.BridgeMessageResponseTimeout;
                abccDataChannelLocalPort = abccBridgeBuilder.AbccProcessDataChannelLocalPort;
                abccDataChannelRemotePort = abccBridgeBuilder.AbccProcessDataChannelRemotePort;
                abccDataChannelTransferProtocol = abccBridgeBuilder.AbccProcessDataTransferProtocol;
                abccDataSendIntervalMS = abccBridgeBuilder.AbccSendProcessDataInterval;
            }
            catch (Exception)
            {
                // Releases whatever was created before the failure, such as the channel or the
                // heartbeat task, and then rethrows the original exception.
                Dispose();
                throw;
            }
        }

        ~AbccBridge()
        {
            // Only marks the object disposed; managed objects such as tasks and channels are not
            // touched from the finalizer thread.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
            
            isDisposed = true;
        }

        /// <summary>
        /// Each member is null-checked because this also runs from the constructor's catch after a
        /// partial build.
        /// </summary>
        private void DisposeManaged()
        {
            if (BridgeObject != null)
            {
                try
                {
                    // Stops the bridge first, while the command channel is still open; a failure
                    // here must not block the cleanup that follows.
                    BridgeObject.Stop(false);
                }
                catch (Exception)
                {
                    // Intentionally ignore exceptions during cleanup
                }
            }

            if (bridgeDisposingTaskCanceller != null)
            {
                try
                {
                    // Cancels the token before the channels are disposed. That way, errors the
                    // loops then hit are turned into cancellation by their catch blocks and are
                    // not reported as communication errors.
                    bridgeDisposingTaskCanceller.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // Intentionally ignore exceptions during cleanup
                }
            }

            if (abcc != null)
            {
                abcc.Dispose();
            }

            if (CommandChannel != null)
            {
                CommandChannel.Dispose();
            }

            if (abccMessageReceiverTask != null)
            {
                try
                {
                    // Waits on the tasks only after cancelling and disposing the channels. The
                    // tasks usually end in a cancellation or a fault, which the empty catch
                    // ignores.
                    abccMessageReceiverTask.Wait();
                }
                catch (Exception)
                {
                    // Intentionally ignore exceptions during cleanup
                }
            }

            if (abccSendProcessDataTask != null)
            {
                try
                {
                    abccSendProcessDataTask.Wait();
                }
                catch (Exception)
                {
                    // Intentionally ignore exceptions during cleanup
                }
            }
            
            if (abccReceiveProcessDataTask != null)
            {
                try
                {
                    abccReceiveProcessDataTask.Wait();
                }
                catch (Exception)
                {
                    // Intentionally ignore exceptions during cleanup
                }
            }

            if (heartbeatTask != null)
            {
                try
                {
                    heartbeatTask.Wait();
                }
                catch (Exception)
                {
                    // Intentionally ignore exceptions during cleanup
                }
            }

            if (bridgeDisposingTaskCanceller != null)
            {
                // Disposed last, after all tasks are done, so no loop can still be reading its
                // token.
                bridgeDisposingTaskCanceller.Dispose();
            }
        }

        /// <summary>
        /// Attempts to establish a connection to the ABCC module.
        /// </summary>
        /// <param name="resetAbcc">True to reset the ABCC module, otherwise false.</param>
        public void ConnectToAbcc(bool resetAbcc)
        {
            // Checked before the other guards, so a disposed bridge reports disposal rather than a
            // connection state.
            if (isDisposed)
                throw new ObjectDisposedException(GetType().FullName);

            if (abcc != null)
                throw new InvalidOperationException("A connection to the ABCC has already been established.");

            if (resetAbcc)
                BridgeObject.ResetMountedModule();

            // Starts the bridge before the Abcc object is built. The initial state is then read
            // from the bridge with GetMountedModuleState.
            BridgeObject.Start();
            abcc = new abcc.Abcc.Builder()
                .SetLocalAddress(localAddress)
                .SetRemoteAddress(remoteAddress)
                .SetMessageChannelRemotePort(abccMessageChannelRemotePort)
                .SetMessageResponseTimeout(abccMessageResponseTimeout)
                .SetDataChannelLocalPort(abccDataChannelLocalPort)
                .SetDataChannelRemotePort(abccDataChannelRemotePort)
                .SetDataTransferProtocol(abccDataChannelTransferProtocol)
                .Build();
            abcc.State = State.GetById(BridgeObject.GetMountedModuleState());

            // Registers a local object on the command channel so state updates pushed by the
            // bridge reach localAbccInstance, whose handler copies them into abcc.State.
            // UpdateState runs after registration so it starts from the bridge's current value.
            LocalAbcc localAbcc = new LocalAbcc();
            LocalAbccInstance localAbccInstance = new LocalAbccInstance();
            localAbccInstance.AbccStateChanged += (sender, e) => abcc.State = State.GetById((int) localAbccInstance.AbccState);
            localAbcc.RegisterInstance(localAbccInstance);
            CommandChannel.RegisterLocalObject(localAbcc);
            localAbccInstance.UpdateState(BridgeObject);

            // Turns on the process data loops when the ABCC leaves Setup, whatever state it moves
            // to. The flag is never turned off here.
            abcc.StateChanged += (sender, e) =>
            {
                if (e.PreviousState == State.Setup)
                    SendAndReceiveProcessData = true;
            };

            // The loops start last because each one reads the abcc field without a null check.
            abccMessageReceiverTask = Task.Run(() => ReceiveAbccMessagesAsync(bridgeDisposingTaskCanceller.Token), bridgeDisposingTaskCanceller.Token);
            abccSendProcessDataTask = Task.Run(() => SendAbccProcessDataAsync(bridgeDisposingTaskCanceller.Token), bridgeDisposingTaskCanceller.Token);
            abccReceiveProcessDataTask = Task.Run(() => ReceiveAbccProcessData(bridgeDisposingTaskCanceller.Token), bridgeDisposingTaskCanceller.Token);
        }

        /// <summary>
        /// Attempts to start process data exchange with the ABCC module. A connection to the ABCC must have been established with the ConnectToAbcc method.
        /// </summary>
        public void EnableProcessDataExchange()
        {
            if (isDisposed)
                throw new ObjectDisposedException(GetType().FullName);

            // Goes through the Abcc property, so calling this before ConnectToAbcc throws
            // InvalidOperationException.
            Abcc.EnableProcessDataExchange();
        }

        /// <summary>
        /// Transmits process data out of band which means that it doesn't wait for the next process data interval.
        /// </summary>
        public void PostProcessDataOutOfBand()
        {
            // Under the lock, the source is either the current cycle's source or null. Calling
            // this between cycles does nothing, and calling it during a send cuts short the wait
            // that follows it.
            lock (sendProcessDataDelayLock)
            {
                sendProcessDataDelayCanceller?.Cancel();
            }
        }

        /// <summary>
        /// Keeps a fixed period measured from start to start. For example, with a 1000 ms interval
        /// and a heartbeat that took 150 ms, it waits 850 ms. If the heartbeat took 1200 ms, no
        /// wait happens and the next one is sent at once.
        /// </summary>
        private async Task Heartbeat(CancellationToken cancellationToken)
        {
            if (isDisposed)
                throw new ObjectDisposedException(GetType().FullName);

            using (TimedOperation heartbeatAcknowledgmentTimer = new TimedOperation()) while (true)
            {
                Stopwatch timeoutTimer = new Stopwatch();
                timeoutTimer.Start();

                // Checked inside the timed section, so the check itself counts toward the
                // interval.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    DateTime sendTime = DateTime.Now;
                    heartbeatAcknowledgmentTimer.Restart();
                    // Any exception here ends the loop after it is reported. A failed heartbeat
                    // therefore stops all later heartbeats for this bridge.
                    BridgeObject.HeartBeat();
                    heartbeatAcknowledgmentTimer.Stop();
                    OnHeartbeatAcknowledged(new HeartbeatAcknowledgedEventArgs(sendTime, TimeSpan.FromMilliseconds(heartbeatAcknowledgmentTimer.ElapsedMilliseconds)));
                }
                catch (Exception exception)
                {
                    // During disposal this throws OperationCanceledException, so errors caused by
                    // shutdown are not reported to subscribers.
                    cancellationToken.ThrowIfCancellationRequested();
                    OnCommunicationError(new ExceptionEventArgs(exception));
                    throw;
                }

                timeoutTimer.Stop();
                TimeSpan timeout = TimeSpan.FromMilliseconds(heartbeatIntervalMS) - timeoutTimer.Elapsed;

                if (timeout > TimeSpan.Zero)
                {
                    await Threading.BusySpinOrSleep(timeout, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Loops on abcc.ReceiveMessagesAsync until cancelled. A failure that is not caused by
        /// cancellation is reported and then ends the task.
        /// </summary>
        private async Task ReceiveAbccMessagesAsync(CancellationToken cancellationToken)
        {
            if (isDisposed)
                throw new ObjectDisposedException(GetType().FullName);

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    await abcc.ReceiveMessagesAsync(cancellationToken);
                }
                catch (Exception exception)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    OnCommunicationError(new ExceptionEventArgs(exception));
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends on a fixed start-to-start period. For example, with a 10 ms interval and a send
        /// that took 3 ms, it waits 7 ms. PostProcessDataOutOfBand can end that wait early.
        /// </summary>
        private async Task SendAbccProcessDataAsync(CancellationToken cancellationToken)
        {
            if (isDisposed)
                throw new ObjectDisposedException(GetType().FullName);
            
            TimeSpan processDataInterval = TimeSpan.FromMilliseconds(abccDataSendIntervalMS);
            
            while (true)
            {
                Stopwatch timer = new Stopwatch();
                timer.Start();

                cancellationToken.ThrowIfCancellationRequested();

                lock (sendProcessDataDelayLock)
                {
                    // A new source is created each cycle because a cancelled source cannot be
                    // reset.
                    sendProcessDataDelayCanceller = new CancellationTokenSource();
                }

                try
                {
                    try
                    {
                        // While the flag is false, the loop still runs its timing, so it keeps the
                        // interval without sending.
                        if (SendAndReceiveProcessData)
                            abcc.SendProcessData(cancellationToken);
                    }
                    catch (Exception exception)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        OnCommunicationError(new ExceptionEventArgs(exception));
                        throw;
                    }

                    // Links the disposal token with this cycle's source, so either one can end the
                    // wait.
                    using (CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, sendProcessDataDelayCanceller.Token))
                    {
                        timer.Stop();
                        TimeSpan remainingTime = processDataInterval - timer.Elapsed;

                        if (remainingTime > TimeSpan.Zero)
                        {
                            await Threading.BusySpinOrSleep(remainingTime, linkedTokenSource.Token);
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // This exception can be thrown when PostProcessDataOutOfBand is called and now ignored in order to transmit process data out of order.
                }
                catch (Exception exception)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    OnCommunicationError(new ExceptionEventArgs(exception));
                    throw;
                }
                finally
                {
                    // Nulls the field under the lock, so PostProcessDataOutOfBand never cancels a
                    // source that has already been disposed.
                    lock (sendProcessDataDelayLock)
                    {
                        sendProcessDataDelayCanceller.Dispose();
                        sendProcessDataDelayCanceller = null;
                    }
                }
            }
        }

        /// <summary>
        /// Process data is read only after the ABCC has left Setup. Until then, the loop checks the
        /// flag once every send interval.
        /// </summary>
        private async Task ReceiveAbccProcessData(CancellationToken cancellationToken)
        {
            if (isDisposed)
                throw new ObjectDisposedException(GetType().FullName);

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    if (SendAndReceiveProcessData)
                        await abcc.ReceiveProcessDataAsync(cancellationToken);
                    else
                        await Threading.BusySpinOrSleep(TimeSpan.FromMilliseconds(abccDataSendIntervalMS), cancellationToken);
                }
                catch (Exception exception)
                {
                    // Same rule as the other loops: errors caused by cancellation end the task
                    // quietly, and all other errors are reported and then end it.
                    cancellationToken.ThrowIfCancellationRequested();
                    OnCommunicationError(new ExceptionEventArgs(exception));
                    throw;
                }
            }
        }
    }
}
