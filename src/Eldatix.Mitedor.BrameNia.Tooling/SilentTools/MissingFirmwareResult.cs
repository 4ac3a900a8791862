/*
 * Pairs a missing-firmware state with the port GUID responses involved; MissingFirmwareGuids stays
 * null until assigned.
 */
using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.Electronics.CustomResponses;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools
{
    internal class MissingFirmwareResult
    {
        public MissingFirmwareState State { get; set; }
        public IEnumerable<GuidFromPortResponse> MissingFirmwareGuids { get; set; }
    }
}
