/*
 * Wraps one YmzApi instance to connect to a Mazak machine, read and write R registers and macro
 * variables, read machine information and pass on heartbeat data. Settings must be stored with
 * SetConnectionSettings before Connect, which moves ConnectionStatus through Connecting to
 * Connected or Error and reports each step through the ConnectionStatusChanged event and its
 * observable. Reads return null and writes return false when a required request field is missing,
 * without calling the API. The heartbeat first needs ConfigureHeartbeat, which registers the
 * monitored macro blocks with the API and forwards the handler's updates into two subjects, and
 * then StartHeartbeat.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ymzAPICore;

namespace BrameNia.Machine.MazakApiAdapter.ApiClient
{
    /// <summary>
    /// Access to a Mazak machine through the Mazak API (ymzAPICore).
    /// </summary>
    public class MazakApiClient : IMazakApiClient
    {
        /// <summary>
        /// Created once per client and used by every call, including the heartbeat started in
        /// StartHeartbeat.
        /// </summary>
        private readonly YmzApi api = new YmzApi();
        private MazakSetupInfo mazakSetupInfo;
        private MazakConnectionStatus connectionStatus;

        #region Observable access to connection status

        public MazakConnectionStatus ConnectionStatus
        {
            get => connectionStatus;
            // Raises the event on every assignment, also when the value does not change, and
            // passes the previous value along.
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

        /// <summary>
        /// ConnectionStatusObservable attaches to this event separately for each subscriber and
        /// emits only NewValue, so a subscriber receives later changes but not the status current
        /// when it subscribed.
        /// </summary>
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
        /// Connects to the machine using the current setup info.
        /// </summary>
        public void Connect()
        {
            // Set before the check, so a failed attempt still reports Connecting and then Error.
            ConnectionStatus = MazakConnectionStatus.Connecting;
            // No stored settings fail before the API is called; a missing port is passed as 0.
            if (mazakSetupInfo == null || !api.Connect(mazakSetupInfo.HostName, mazakSetupInfo.Port ?? 0))
            {
                Console.WriteLine("Connect Mazak API failed, host name: " + mazakSetupInfo?.HostName);
                ConnectionStatus = MazakConnectionStatus.Error;
                return;
            }
            ConnectionStatus = MazakConnectionStatus.Connected;
        }

        public void Disconnect()
        {
            ConnectionStatus = MazakConnectionStatus.Disconnecting;
            api.Disconnect();
            // Only the enabled flag is cleared; the handler and setup are kept, so
            // IsHeartbeatConfigured stays true after disconnecting.
            isHeartbeatEnabled = false;
            ConnectionStatus = MazakConnectionStatus.Disconnected;
        }

        public void SetConnectionSettings(MazakSetupInfo setupInfo)
        {
            this.mazakSetupInfo = setupInfo;
        }

        public MazakSetupInfo GetConnectionSettings()
        {
            return mazakSetupInfo;
        }

        public MazakRRegister GetRRegister(MazakRRegisterRequest rRegisterRequest)
        {
            // Both ends of the range are needed; the result keeps only StartAddress, and the
            // length of the value array gives the range.
            if (rRegisterRequest.StartAddress == null || rRegisterRequest.EndAddress == null)
            {
                return null;
            }
            short[] values = api.ReadRRegisters(rRegisterRequest.StartAddress.Value, rRegisterRequest.EndAddress.Value);
            if (values == null)
            {
                return null;
            }
            return new MazakRRegister
            {
                StartAddress = rRegisterRequest.StartAddress,
                RRegisters = values
            };
        }

        public bool SetRRegister(MazakRRegister rRegister)
        {
            if (rRegister.RRegisters == null || rRegister.StartAddress == null)
            {
                return false;
            }
            return api.WriteRRegisters(rRegister.StartAddress.Value, rRegister.RRegisters);
        }

        public MazakMacroVariable GetMacroVariable(MazakMacroVariableRequest macroVariableRequest)
        {
            if (macroVariableRequest.BlockStart == null || macroVariableRequest.BlockEnd == null)
            {
                return null;
            }
            // A missing machine head defaults to 1.
            YmzMacroVariableBlock block = api.ReadMacroVariables(macroVariableRequest.MachineHead ?? 1,
                macroVariableRequest.BlockStart.Value, macroVariableRequest.BlockEnd.Value);
            return block == null ? null : ToMazakMacroVariable(block);
        }

        public bool SetMacroVariable(MazakMacroVariable macroVariable)
        {
            if (macroVariable.Variables == null || macroVariable.BlockStart == null)
            {
                return false;
            }
            // BlockEnd is derived from the array length: BlockStart 100 with 12 values gives 100 +
            // 12 - 1 = 111.
            return api.WriteMacroVariables(new YmzMacroVariableBlock
            {
                MachineHead = macroVariable.MachineHead ?? 1,
                BlockStart = macroVariable.BlockStart.Value,
                BlockEnd = (short)(macroVariable.BlockStart.Value + macroVariable.Variables.Length - 1),
                Values = macroVariable.Variables
            });
        }

        public MazakMachineInformation GetMachineInformation()
        {
            // Both reads must succeed; if either returns null, no partial information is returned.
            string serialNumber = api.ReadSerialNumber();
            bool? isInchSystem = api.ReadIsInchSystem();
            if (serialNumber == null || isInchSystem == null)
            {
                return null;
            }
            // ControllerType is not read from the machine: it comes from the stored settings and
            // is Smooth when there are no settings or they name no controller.
            return new MazakMachineInformation
            {
                SerialNumber = serialNumber,
                ControllerType = mazakSetupInfo?.Controller ?? MazakControllerType.Smooth,
                SystemUnits = isInchSystem.Value ? MazakSystemUnits.Inch : MazakSystemUnits.Mm
            };
        }

        /// <summary>
        /// Used both for direct reads and for heartbeat updates, so both paths produce the same
        /// shape of result.
        /// </summary>
        private static MazakMacroVariable ToMazakMacroVariable(YmzMacroVariableBlock block)
        {
            return new MazakMacroVariable
            {
                BlockStart = block.BlockStart,
                BlockEnd = block.BlockEnd,
                MachineHead = block.MachineHead,
                Variables = block.Values
            };
        }

        #region Heartbeat
        /// <summary>
        /// The subjects live as long as the client and are never completed, so subscriptions to the
        /// heartbeat observables keep working when ConfigureHeartbeat is called again.
        /// </summary>
        readonly Subject<MazakMacroVariable> heartbeatMacroVariablesSubject = new Subject<MazakMacroVariable>();
        readonly Subject<MazakHeartbeatToolData> heartbeatToolDataSubject = new Subject<MazakHeartbeatToolData>();
        CompositeDisposable heartbeatSubscriptions;
        HeartbeatHandler heartbeatHandler;
        MazakHeartbeatSetup heartbeatSetup;
        bool isHeartbeatEnabled;

        public IObservable<MazakMacroVariable> HeartbeatMacroVariablesObservable =>
            heartbeatMacroVariablesSubject.AsObservable();

        public IObservable<MazakHeartbeatToolData> HeartbeatToolDataObservable =>
            heartbeatToolDataSubject.AsObservable();

        public bool IsHeartbeatEnabled => isHeartbeatEnabled;

        /// <summary>
        /// Both fields are set only by ConfigureHeartbeat.
        /// </summary>
        public bool IsHeartbeatConfigured => heartbeatHandler != null && heartbeatSetup != null;

        /// <summary>
        /// Sets up what the heartbeat of the Mazak API monitors; its changes are emitted through the observables.
        /// </summary>
        /// <param name="heartbeatSetup">What to monitor by the heartbeat</param>
        public void ConfigureHeartbeat(MazakHeartbeatSetup heartbeatSetup)
        {
            this.heartbeatSetup = heartbeatSetup;
            // Disposing the earlier subscriptions detaches the previous handler, so only the new
            // handler feeds the subjects.
            heartbeatSubscriptions?.Dispose();
            heartbeatSubscriptions = new CompositeDisposable();
            heartbeatHandler = new HeartbeatHandler();
            // A null list registers nothing; a request without values monitors machine head 1,
            // block 1 to 12.
            api.SetupMonitorMacroVars((heartbeatSetup.MonitoredMacroVariables ?? [])
                .Select(request => (request.MachineHead ?? 1, request.BlockStart ?? 1, request.BlockEnd ?? 12)));
            heartbeatSubscriptions.Add(heartbeatHandler.MacroVariablesUpdated
                .Subscribe(data => heartbeatMacroVariablesSubject.OnNext(ToMazakMacroVariable(data.currentMacros))));
            heartbeatSubscriptions.Add(heartbeatHandler.ToolInfoUpdated
                .Subscribe(data => heartbeatToolDataSubject.OnNext(new MazakHeartbeatToolData { ToolNumber = data.currentTool.ToolNumber })));
        }

        /// <summary>
        /// Starts the background heartbeat process of the Mazak API.
        /// </summary>
        public void StartHeartbeat()
        {
            // Needs ConfigureHeartbeat first, because heartbeatSetup is dereferenced here; the
            // interval is 1000 when the setup gives none.
            api.StartHeartbeat(heartbeatHandler, heartbeatSetup.HeartbeatInterval ?? 1000);
            isHeartbeatEnabled = true;
        }

        #endregion
    }
}
