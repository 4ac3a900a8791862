/*
 * Describes a machine service that publishes its status through a data source, plus a status item.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

/// <summary>
/// An interface used for a MachineService
/// </summary>
public interface IMachineService
{
  ISingleDataSource<MachineStatus> StatusSource { get; }
  /// <summary>
  /// Default getter reads StatusSource.Output on every access, so implementers only need to supply
  /// StatusSource.
  /// </summary>
  MachineStatus Status => StatusSource.Output;
  MachineStatusItem StatusItem { get; }
}
