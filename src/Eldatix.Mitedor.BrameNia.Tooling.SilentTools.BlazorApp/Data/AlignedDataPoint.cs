/*
 * Holds one sample of five optional sensor readings against a single time value, each reading
 * tagged with a fixed-point format string.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
public class AlignedDataPoint
{
   [FixedPointFormat("F4")] public double? Deflection { get; set; }
   [FixedPointFormat("F4")] public double? Load { get; set; }
   [FixedPointFormat("F4")] public double? SurfaceFinish { get; set; }
   [FixedPointFormat("F4")] public double? Vibration { get; set; }
   [FixedPointFormat("F1")] public double? Temperature { get; set; }
   /// <summary>
   /// Time is not nullable, so every point keeps a time even when all five readings are null.
   /// </summary>
   public double Time { get; set; }
   /// <summary>
   /// Arguments are positional, so callers must pass the readings in this order; swapping two of
   /// them still compiles.
   /// </summary>
   public AlignedDataPoint(double time, double? deflection, double? load, double? surfaceFinish, double? vibration, double? temperature)
   {
       Time = time;
       Deflection = deflection;
       Load = load;
       SurfaceFinish = surfaceFinish;
       Vibration = vibration;
       Temperature = temperature;
   }
}
