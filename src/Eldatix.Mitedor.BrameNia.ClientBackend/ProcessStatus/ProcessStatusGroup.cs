/*
 * Internal group names for process statuses, with implicit values 0 to 11 in declaration order, so
 * reordering changes their numbers.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;

/// <summary>
/// Represents the group names of all possible events.
/// </summary>
enum ProcessStatusGroup
{
    Ready,
    CutIn,
    CutOut,
    Load,
    Vibration,
    Temperature,
    Insert,
    Battery,
    Connection,
    Calibration,
    MachineInterrupt,
    MachineNotification
}
