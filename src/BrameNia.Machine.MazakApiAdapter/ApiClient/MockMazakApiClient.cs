/*
 * Simulates a Mazak machine connection entirely in memory: R registers and macro variables live in
 * two arrays that the get and set methods read and write by address. Every change to the
 * connection status raises an event, which the observable turns into a stream of new values. The
 * heartbeat needs a call to ConfigureHeartbeat before StartHeartbeat. A timer then calls the
 * heartbeat generator on each tick, and a subscription forwards the generator's macro variable
 * updates into a subject that callers observe.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;

namespace BrameNia.Machine.MazakApiAdapter.ApiClient
{
    public class MockMazakApiClient : IMazakApiClient
    {
        /// <summary>
        /// Sized ushort.MaxValue + 1, which is 65536 entries, so every ushort address is a valid
        /// index; higher addresses throw IndexOutOfRangeException.
        /// </summary>
        private readonly short[] mockRRegister = new short[ushort.MaxValue+1];
        private readonly double[] mockMacroVariable = new double[ushort.MaxValue + 1];
        private MazakSetupInfo mazakSetupInfo;
        private MazakConnectionStatus connectionStatus;

        #region Observable access to connection status

        public MazakConnectionStatus ConnectionStatus
        {
            get => connectionStatus;
            // The event fires on every assignment, even when the new value equals the old one.
            private set
            {
                var old = connectionStatus;
                connectionStatus = value;
                OnConnectionStatusChanged(old, value);
            }
        }

        private void OnConnectionStatusChanged(MazakConnectionStatus oldStatus, MazakConnectionStatus newStatus)
        {
            ConnectionStatusChanged?.Invoke(this, new ValueChangedEventArgs<MazakConnectionStatus>(oldStatus, newStatus));
        }

        public event EventHandler<ValueChangedEventArgs<MazakConnectionStatus>> ConnectionStatusChanged;

        /// <summary>
        /// Observable for access to connection status
        /// </summary>
        public IObservable<MazakConnectionStatus> ConnectionStatusObservable =>
            Observable.FromEventPattern<ValueChangedEventArgs<MazakConnectionStatus>>(
                    h => ConnectionStatusChanged += h,
                    h => ConnectionStatusChanged -= h)
                .Select(e => e.EventArgs.NewValue);

        #endregion

        /// <summary>
        /// Simulates a connection to the machine using the current setup info.
        /// </summary>
        public void Connect()
        {
            // Subscribers always see Connecting first, then either Error or Connected.
            ConnectionStatus = MazakConnectionStatus.Connecting;
            if (mazakSetupInfo == null)
            {
                Console.WriteLine("Connect Mock API failed, no setup info available");
                ConnectionStatus = MazakConnectionStatus.Error;
                return;
            }
            Console.WriteLine("Connecting to Mock API Client using host name: " + mazakSetupInfo.HostName);
            // Simulate that we worked out of the box and are connected succesfully
            
            ConnectionStatus = MazakConnectionStatus.Connected;
        }

        public void Disconnect()
        {
            ConnectionStatus = MazakConnectionStatus.Disconnecting;
            // The null-conditional lets Disconnect run without any setup info; the host name then
            // prints as empty.
            Console.WriteLine("Disconnecting Mock API Client with host name: " + mazakSetupInfo?.HostName);
            ConnectionStatus = MazakConnectionStatus.Disconnected;
        }

        public void SetConnectionSettings(MazakSetupInfo setupInfo)
        {
            // Only stored here; it takes effect at the next Connect.
            this.mazakSetupInfo = setupInfo;
        }

        public MazakSetupInfo GetConnectionSettings()
        {
            return mazakSetupInfo;
        }

        public MazakRRegister GetRRegister(MazakRRegisterRequest rRegisterRequest)
        {
            // A missing start or end address returns null instead of throwing.
            if (rRegisterRequest.StartAddress == null)
            {
                return null;
            }
            if (rRegisterRequest.EndAddress==null)
            {
                return null;
            }

            // For start 10 and end 12 the array holds 3 entries. With end one below start it is
            // empty and the loop is skipped.
            var mazakRRegister = new MazakRRegister
            {
                StartAddress = rRegisterRequest.StartAddress,
                RRegisters = new short[rRegisterRequest.EndAddress.Value - rRegisterRequest.StartAddress.Value + 1]
            };
            for (int address = rRegisterRequest.StartAddress.Value; address <= rRegisterRequest.EndAddress.Value; address++)
            {
                // Passes the absolute address to the result's indexer, unlike GetMacroVariable,
                // which computes the offset into Variables itself.
                mazakRRegister[address] = mockRRegister[address];
            }
            return mazakRRegister;
        }

        public bool SetRRegister(MazakRRegister rRegister)
        {
            if (rRegister.RRegisters == null)
            {
                return false;
            }
            if (rRegister.StartAddress == null)
            {
                return false;
            }
            // Writes consecutively from StartAddress. A block that runs past address 65535 throws
            // partway through, leaving the earlier entries written.
            for (int i=0; i<rRegister.RRegisters.Length; i++)
            {
                mockRRegister[rRegister.StartAddress.Value+i] = rRegister.RRegisters[i];
            }
            return true;
        }

        public MazakMacroVariable GetMacroVariable(MazakMacroVariableRequest macroVariableRequest)
        {
            // There are no null checks here, so a missing BlockStart or BlockEnd throws
            // InvalidOperationException from Nullable.Value. MachineHead is always 1.
            var mazakMacroVariable = new MazakMacroVariable
            {
                BlockStart = macroVariableRequest.BlockStart,
                BlockEnd = macroVariableRequest.BlockEnd,
                MachineHead = 1,
                Variables = new double[macroVariableRequest.BlockEnd.Value - macroVariableRequest.BlockStart.Value + 1]
            };
            for (int address = macroVariableRequest.BlockStart.Value; address <= macroVariableRequest.BlockEnd.Value; address++)
            {
                // Translates to a zero-based index: with BlockStart 100 and BlockEnd 102,
                // Variables[0..2] receive mockMacroVariable[100..102].
                mazakMacroVariable.Variables[address-macroVariableRequest.BlockStart.Value] = mockMacroVariable[address];
            }
            return mazakMacroVariable;
        }

        public bool SetMacroVariable(MazakMacroVariable macroVariable)
        {
            if (macroVariable.Variables == null)
            {
                return false;
            }
            if (macroVariable.BlockStart == null)
            {
                return false;
            }
            for (int i = 0; i < macroVariable.Variables.Length; i++)
            {
                mockMacroVariable[macroVariable.BlockStart.Value + i] = macroVariable.Variables[i];
            }
            return true;
        }

        /// <summary>
        /// Returns a new object with the same fixed serial number and millimetre units on every
        /// call.
        /// </summary>
        public MazakMachineInformation GetMachineInformation()
        {
            // Simulate that we managed read machine information
            return new MazakMachineInformation
            {
                SerialNumber = "123456789",
                SystemUnits = MazakSystemUnits.Mm

            };
        }

        #region Heartbeat
        /// <summary>
        /// Readonly and kept for the object's lifetime, so subscriptions taken before a
        /// reconfiguration keep receiving data from the new generator.
        /// </summary>
        readonly Subject<MazakMacroVariable> heartbeatMacroVariablesSubject = new Subject<MazakMacroVariable>();
        readonly Subject<MazakHeartbeatToolData> heartbeatToolDataSubject = new Subject<MazakHeartbeatToolData>();
        CompositeDisposable heartbeatSubscriptions;
        Timer heartbeatTimer;

        public IObservable<MazakMacroVariable> HeartbeatMacroVariablesObservable =>
            heartbeatMacroVariablesSubject.AsObservable();

        public IObservable<MazakHeartbeatToolData> HeartbeatToolDataObservable =>
            heartbeatToolDataSubject.AsObservable();

        /// <summary>
        /// True between StartHeartbeat and StopHeartbeat, whether or not the heartbeat has been
        /// configured.
        /// </summary>
        public bool IsHeartbeatEnabled => heartbeatTimer != null;

        MazakHeartbeatSetup heartbeatSetup;
        MockHeartbeatGenerator mockHeartbeatGenerator;
        public bool IsHeartbeatConfigured => mockHeartbeatGenerator!=null && heartbeatSetup != null;

        /// <summary>
        /// The heartbeat is rather comprehensive and has a setup of what to monitor
        /// The feedback from machine is then emmited through observable events
        /// It is implemented by a mechanism known as the heartbeat which is called
        /// periodically and initiates data collection from the machine.
        /// </summary>
        /// <param name="heartbeatSetup">What to monitor by the heartbeat</param>
        public void ConfigureHeartbeat(MazakHeartbeatSetup heartbeatSetup)
        {
            this.heartbeatSetup = heartbeatSetup;
            // Disposing the old subscriptions stops the previous generator's updates from reaching
            // the subject before the new generator is wired up.
            heartbeatSubscriptions?.Dispose();
            heartbeatSubscriptions = new CompositeDisposable();
            mockHeartbeatGenerator = new MockHeartbeatGenerator(heartbeatSetup);
            heartbeatSubscriptions.Add(mockHeartbeatGenerator.MacroVariablesUpdated
                .Subscribe(data =>
                {
                    heartbeatMacroVariablesSubject.OnNext(data);
                }));
        }

        void HeartbeatTimerCallback(object state)
        {
            // Runs on a thread-pool thread. It reads the field at each tick, so a running timer
            // picks up a generator replaced by ConfigureHeartbeat. It throws
            // NullReferenceException if the heartbeat was never configured.
            mockHeartbeatGenerator.Generate();
        }

        /// <summary>
        /// Starts the background heartbeat process. 
        ///
        /// </summary>
        public void StartHeartbeat()
        {
            // Requires ConfigureHeartbeat first, or heartbeatSetup is null. The interval, 1000 ms
            // when unset, serves as both the first delay and the period: an interval of 250 ticks
            // after 250 ms and then every 250 ms.
            heartbeatTimer = new System.Threading.Timer(HeartbeatTimerCallback, null, heartbeatSetup.HeartbeatInterval ?? 1000,
                heartbeatSetup.HeartbeatInterval ?? 1000);
        }

        public void StopHeartbeat()
        {
            // Has no effect if the heartbeat was never started. Per Timer semantics, a callback
            // already in progress may still finish after Dispose.
            heartbeatTimer?.Dispose();
            heartbeatTimer = null;
        }

        #endregion
    }
}
