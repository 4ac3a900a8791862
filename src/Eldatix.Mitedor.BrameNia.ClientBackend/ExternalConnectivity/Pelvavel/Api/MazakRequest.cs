/*
 * Pairs a packet slot with a semaphore that another thread can wait on.
 */
using System.Threading;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;

public class MazakRequest
{
    public SemaphoreSlim WaitSemaphore { get; }

    public MazakPacket? Packet { get; set; }

    public MazakRequest()
    {
        // The count starts at 0 with a maximum of 1, so Wait blocks until one Release; a second
        // Release before a Wait throws SemaphoreFullException.
        WaitSemaphore = new SemaphoreSlim(0, 1); 
    }
}
