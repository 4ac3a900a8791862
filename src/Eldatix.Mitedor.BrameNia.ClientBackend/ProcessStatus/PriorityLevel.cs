/*
 * Internal priority levels from Normal to OperationCritical, with implicit values 0 to 4 in
 * declaration order.
 */
using System.Reactive.Linq;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;

enum PriorityLevel
{
    Normal,
    Process,
    ProcessWarning,
    ProcessCritical,
    OperationCritical
}
