/*
 * Result of validating a machine packet, including the case that none arrived.
 */
using System.Diagnostics.CodeAnalysis;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

public enum MachinePacketValidationResult
{
    Valid,
    InvalidMachineId,
    InvalidManufacturerId,
    NotReceived
}
