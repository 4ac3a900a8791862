/*
 * Packet kinds numbered 0 to 16 in order, ResultResponse being 0; since values are implicit, only
 * appending keeps existing numbers.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;

public enum MazakPacketType
{
    ResultResponse,
    Connect,
    Disconnect,
    ConnectionSetup,
    ConnectionSetupRequest,
    RRegister,
    RRegisterRequest,
    MacroVariable,
    MacroVariableRequest,
    Status,
    StatusRequest,
    Shutdown,
    MachineInformation,
    HeartbeatSetup,
    HeartbeatStart,
    HeartbeatStop,
    HeartbeatToolData
}
