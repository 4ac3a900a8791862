/*
 * Defines an accelerometer as a multi-channel sensor that passes one fixed type identifier to its
 * base, optionally with a starting channel count.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors
{
  public class Accelerometer : MultiChannelSensor
  {
    public Accelerometer()
      : base(Guid.Parse("f5781a80-5bbc-44cb-9c0a-cfec193d827c"))
    { }

    public Accelerometer(int defaultNumberOfChannelsToInitialize) : 
      base(Guid.Parse("f5781a80-5bbc-44cb-9c0a-cfec193d827c"), defaultNumberOfChannelsToInitialize)
    { }
  }
}
