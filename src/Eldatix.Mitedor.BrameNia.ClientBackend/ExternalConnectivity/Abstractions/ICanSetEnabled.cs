/*
 * Declares two enabled flags for implementing types, plus a default setter for one of them.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface ICanSetEnabled
{
  bool IsEnabled { get; set; }
  bool IsServiceEnabled { get; set; }

  public void SetIsEnabled(bool isEnabled)
  {
    // Only IsEnabled changes here; IsServiceEnabled keeps its value.
    IsEnabled = isEnabled;
  }
}
