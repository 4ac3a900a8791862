using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

/// <summary>
/// A configuration used by external services to match the data sent to the external service
/// from the machine to a channel in the client software
/// </summary>
public class MachineChannelConfiguration()
{
  public MachineChannelConfiguration(int channel):this()
  {
    Name = $"Channel {channel}";
  }

  public string Name { get; set; }
  public string? XdirectionAxisId { get; set; }
  public string? ZdirectionAxisId { get; set; }
  public string? SpindleId { get; set; }
}
