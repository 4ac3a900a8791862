/*
 * Exposes a ToolLevelProcessing value that only code in this assembly can set.
 */
using Eldatix.Mitedor.BrameNia.Tooling.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.Bobben
{
    public class BobbenProcessing
    {
        public ToolLevelProcessing ToolLevelAngle { get; internal set; }
    }
}
