/*
 * Holds the four sensor start-up parameter groups as a protobuf contract and flattens them into
 * one byte sequence, in accelerometer, strain gauge, environment, fuel gauge order.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono
{
  [ProtoContract]
  [CompatibilityLevel(CompatibilityLevel.Level300)]
  public class JalvonoStartStreamParameters : IStartStreamParameters
  {
    [ProtoMember(1)]
    public AccelerometerStartupParameters AccelerometerParameters { get; set; }

    [ProtoMember(2)]
    public Ad7124StartupParameters StrainGaugeParameters { get; set; }

    [ProtoMember(3)]
    public EnvironmentStartupParameters EnvironmentParameters { get; set; }

    [ProtoMember(4)]
    public FuelGaugeStartupParameters FuelGaugeParameters { get; set; }

    /// <summary>
    /// Any group left null is replaced by its type's Default bytes, so the output always contains
    /// all four sections in fixed order; the environment group is read with the false argument in
    /// both branches.
    /// </summary>
    public byte[] GetBytes()
    {
      List<byte> ret = new List<byte>();

      ret.AddRange(this.AccelerometerParameters?.GetBytes() ?? AccelerometerStartupParameters.Default.GetBytes());
      ret.AddRange(this.StrainGaugeParameters?.GetBytes() ?? Ad7124StartupParameters.Default.GetBytes());
      ret.AddRange(this.EnvironmentParameters?.GetBytes(false) ?? EnvironmentStartupParameters.Default.GetBytes(false));
      ret.AddRange(this.FuelGaugeParameters?.GetBytes() ?? FuelGaugeStartupParameters.Default.GetBytes());

      return ret.ToArray();
    }
  }
}
