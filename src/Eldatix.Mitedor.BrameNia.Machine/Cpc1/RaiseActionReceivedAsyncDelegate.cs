/*
 * Async callback type that passes a received action's event arguments on.
 */
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1
{
    public delegate Task RaiseActionReceivedAsyncDelegate(ActionReceivedEventArgs args);
}
