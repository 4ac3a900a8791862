namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.MockCutFilePlayground.Models;

/// <summary>
/// Available noise generation algorithms.
/// </summary>
public enum NoiseAlgorithm
{
    /// <summary>
    /// Simple white noise - random values per sample.
    /// </summary>
    WhiteNoise,

    /// <summary>
    /// Gaussian process - smooth noise with configurable correlation.
    /// </summary>
    GaussianProcess,

    /// <summary>
    /// Random walk - noise that accumulates over time.
    /// </summary>
    RandomWalk
}
