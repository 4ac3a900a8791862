/*
 * Exposes an array of sensor sources for processing code to read.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing;

internal interface ISensorInputSource
{
    public ISensorSource[] InputSource { get; }
}
