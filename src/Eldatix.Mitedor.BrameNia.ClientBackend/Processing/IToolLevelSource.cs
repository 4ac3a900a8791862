/*
 * Provides the measured tool angle with a validity flag and the target angle as data sources, and
 * saves a new target asynchronously.
 */
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Processing;

public interface IToolLevelSource
{
    /// <summary>
    /// Target angle in degrees.
    /// </summary>
    Task SaveTargetAngleAsync(double targetAngle);
    ISingleDataSource<double> Angle { get; }
    ISingleDataSource<bool> AngleValid { get; }
    ISingleDataSource<double> TargetAngle { get; }
}
