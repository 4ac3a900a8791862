/*
 * Defines what callers can do with a Mazak machine: connect and disconnect, follow the connection
 * status, read and write R registers and macro variables, read machine information, and receive
 * monitored macro variables and tool data through heartbeat observables. MazakApiClient reads the
 * stored settings in Connect and the stored heartbeat setup in StartHeartbeat, so
 * SetConnectionSettings and ConfigureHeartbeat have to be called first.
 */
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using System;

namespace BrameNia.Machine.MazakApiAdapter.ApiClient
{
    /// <summary>
    /// Access to a Mazak machine: the Mazak API (<see cref="MazakApiClient"/>) or its simulation (<see cref="MockMazakApiClient"/>).
    /// </summary>
    public interface IMazakApiClient
    {
        MazakConnectionStatus ConnectionStatus { get; }
        IObservable<MazakConnectionStatus> ConnectionStatusObservable { get; }
        void Connect();
        void Disconnect();
        void SetConnectionSettings(MazakSetupInfo setupInfo);
        MazakSetupInfo GetConnectionSettings();
        MazakRRegister GetRRegister(MazakRRegisterRequest rRegisterRequest);
        bool SetRRegister(MazakRRegister rRegister);
        MazakMacroVariable GetMacroVariable(MazakMacroVariableRequest macroVariableRequest);
        bool SetMacroVariable(MazakMacroVariable macroVariable);
        MazakMachineInformation GetMachineInformation();
        IObservable<MazakMacroVariable> HeartbeatMacroVariablesObservable { get; }
        IObservable<MazakHeartbeatToolData> HeartbeatToolDataObservable { get; }
        bool IsHeartbeatEnabled { get; }
        bool IsHeartbeatConfigured { get; }
        void ConfigureHeartbeat(MazakHeartbeatSetup heartbeatSetup);
        /// <summary>
        /// In MazakApiClient this uses the handler and setup stored by ConfigureHeartbeat, so it
        /// must not be called before that.
        /// </summary>
        void StartHeartbeat();
    }
}
