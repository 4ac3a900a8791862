/*
 * Simulates a connectable device with no real link behind it. Connecting races a configured
 * connect delay against a configured timeout, and both honour the cancellation token. Commands
 * race a delay against the same timeout, then fail at random with the identifier's error
 * probability. Id and Name come from the MockIdentifier given to the constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.Common.Communication.Mock
{
    public class MockConnectableDevice : ConnectableDevice, IMockConnectableDevice
    {
        public MockIdentifier Identifier { get; }

        /// <summary>
        /// The identifier's Id and Name are read at once here, so a null identifier fails in the
        /// constructor.
        /// </summary>
        public MockConnectableDevice(MockIdentifier identifier)
        {
            Identifier = identifier;

            Id = Identifier.Id;
            Name = Identifier.Name;
        }

        public override ConnectableDeviceInterfaceType DeviceInterfaceType { get; } =
            ConnectableDeviceInterfaceType.Mock;

        /// <summary>
        /// When MockDelay is zero or negative, no waiting is done and the result is Connected
        /// straight away; otherwise MockConnectDelay races MockTimeout.
        /// </summary>
        protected override async Task<ConnectionState> ConnectImplementationAsync(CancellationToken cancellationToken)
        {
            if (Identifier.MockDelay.TotalMilliseconds > 0)
            {
                try
                {
                    var delay = Task.Delay(Identifier.MockConnectDelay, cancellationToken);
                    var timeoutTask = Task.Delay(Identifier.MockTimeout, cancellationToken);

                    //Check to see if the delay finished or the timeout task
                    var finishedTask = await Task.WhenAny(delay, timeoutTask);
                    // WhenAny does not throw when its finished task was canceled, so cancellation
                    // is checked here; the exception is caught below and mapped to Canceled.
                    cancellationToken.ThrowIfCancellationRequested();
                    // For example, a 5 s connect delay against a 2 s timeout lets the timeout
                    // finish first and gives Timeout.
                    if (finishedTask == timeoutTask)
                    {
                        return ConnectionState.Timeout;
                    }
                }
                catch (OperationCanceledException)
                {
                    return ConnectionState.Canceled;
                }
            }

            return ConnectionState.Connected;
        }

        protected override Task DisconnectImplementationAsync()
        {
            return Task.CompletedTask;
        }
        protected override void UpdateImplementation(ConnectableDevice connectableDevice)
        {
        }

        /// <summary>
        /// Takes no cancellation token. After the delay wins, one uniform draw in [0,1) decides the
        /// result: ErrorProbability 0.1 errors about one call in ten, 0 never errors, and 1 always
        /// errors.
        /// </summary>
        public async Task<ReplyStatus> ExecuteCommandAsync()
        {
            var delay = Task.Delay(Identifier.MockDelay);
            var timeoutTask = Task.Delay(Identifier.MockTimeout);

            //Check to see if the delay finished or the timeout task
            if ((await Task.WhenAny(delay, timeoutTask)) == timeoutTask)
            {
                return ReplyStatus.Timeout;
            }

            var random = new Random();
            if (random.NextDouble() < Identifier.ErrorProbability)
            {
                return ReplyStatus.Error;
            }

            return ReplyStatus.Success;
        }
    }
}
