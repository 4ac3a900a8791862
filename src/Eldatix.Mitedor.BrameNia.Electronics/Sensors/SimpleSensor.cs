/*
 * Single-channel sensor whose Output is the channel value passed through a caller-supplied
 * conversion function inside a processing unit.
 */
using Eldatix.Mitedor.Common.Processing;
using System;
namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors;

public class SimpleSensor : SingleChannelSensor
{
    public SimpleSensor(Guid dataTypeId, Func<double, double> conversionFunction) : base(dataTypeId)
    {
        OutputConverted = new SingleProcessingUnit<double, double>(Channel, conversionFunction);
    }

    public ISingleDataSource<double> OutputConverted { get; }

    public override double Output => OutputConverted.Output;
}
