/*
 * Groups seven processing stages, from tool level angle through power, as properties anyone can
 * read but only code in this assembly can assign.
 */
using System.Collections.Concurrent;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools;

public class SilentToolsProcessing
{
    public ToolLevelProcessing ToolLevelAngle { get; internal set; }
    public SurfaceQualityProcessing SurfaceQuality { get; internal set; }
    public DeflectionProcessing Deflection { get; internal set; }
    public LoadProcessing Load { get; internal set; }
    public TemperatureProcessing Temperature { get; internal set; }
    public InCutProcessing InCut { get; internal set; }
    public PowerProcessing Power { get; internal set; }
}
