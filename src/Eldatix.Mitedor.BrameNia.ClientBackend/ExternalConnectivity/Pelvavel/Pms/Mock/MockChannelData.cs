/*
 * Supplies three independent simulated signals, load, speed and position, each from its own noisy
 * sine generator.
 */
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Generators;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms.Mock;

internal class MockChannelData
{
    private readonly SineWithNoise loadSource = new SineWithNoise(10, 1);
    private readonly SineWithNoise speedSource = new SineWithNoise(10, 1);
    private readonly SineWithNoise positionSource = new SineWithNoise(10, 1);

    public void Start()
    {
        // All three generators are started with identical arguments.
        loadSource.Start([0.01], [10000], 2);
        speedSource.Start([0.01], [10000], 2);
        positionSource.Start([0.01], [10000], 2);
    }

    /// <summary>
    /// Callers see the generators only through the single-value data source interface.
    /// </summary>
    public ISingleDataSource<double> Load => loadSource;
    public ISingleDataSource<double> Speed => speedSource;
    public ISingleDataSource<double> Position => positionSource;
}
