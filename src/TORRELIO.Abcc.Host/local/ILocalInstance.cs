/*
 * Contract for a local instance with a ushort id that answers received commands and lists its
 * virtual attributes.
 */
using TORRELIO.Abcc.Host.message;
using System.Collections.Generic;

namespace TORRELIO.Abcc.Host.local
{
    public interface ILocalInstance
    {
        Message HandleReceivedCommand(Message command);
        ushort Id { get; }
        IEnumerable<VirtualAttribute> GetVirtualAttributes();
    }
}
