/*
 * Contract for a local object with a byte id that answers received commands and lists its virtual
 * attributes.
 */
using TORRELIO.Abcc.Host.message;
using System.Collections.Generic;

namespace TORRELIO.Abcc.Host.local
{
    public interface ILocal
    {
        Message HandleReceivedCommand(Message message);
        byte Id { get; }
        IEnumerable<VirtualAttribute> GetVirtualAttributes();
    }
}
