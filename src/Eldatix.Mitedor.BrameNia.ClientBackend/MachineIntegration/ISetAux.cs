/*
 * Writes auxiliary channel values either singly, returning a result, or as a batch of requests
 * returning nothing, and reports the channel count and indices.
 */
using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.Machine.Cpc1;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

public interface ISetAux
{
    ToMachineDataUpdateResult SetAux(int channelIndex, double value);

    void SetAux(params ToMachineDataUpdateRequest[] updateRequests);

    int AuxChannelCount { get; }

    List<int> AuxChannelIndices { get; }
}
