namespace Eldatix.Mitedor.BrameNia.Tooling;

/// <summary>
/// The result of <see cref="Tool.CheckElectronicsAsync"/>.
/// </summary>
public class CheckElectronicsResult
{
    public ElectronicsState State { get; set; }
}
