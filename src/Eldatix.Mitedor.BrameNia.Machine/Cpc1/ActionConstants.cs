namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1;

/// <summary>
/// Constants for action types and their expected responses.
/// </summary>
public static class ActionConstants
{
    // Action Types
    public const int PingActionType = 1;
    public const int ActiveToolIdActionType = 2;
    public const int RequestActiveToolIdActionType = 3;
    public const int MachineResetActionType = 4;
    public const int AxesModeActionType = 17;
    public const int RequestActiveAxesModeActionType = 19;
    
    // Error acknowledgement codes
    public const int ActionUnsupportedErrorAck = 0x60000001;
    public const int ActionValueOutOfRangeErrorAck = 0x60000002;
    
    // Timing constants for non-acknowledged actions
    public const int ActionHoldTime = 250; // milliseconds
    public const int ActionResetTime = 200; // milliseconds
} 
