using Eldatix.Mitedor.BrameNia.Electronics;

namespace Eldatix.Mitedor.BrameNia.Tooling;

/// <summary>
/// Interface for software tools that support the RD/Teeness protocol.
/// </summary>
public interface IRDTeenessProtocolTool
{
    /// <summary>
    /// Gets the client associated with the RD/Teeness protocol tool.
    /// </summary>
    public BrameNiaNetworkClient Client { get; }
}
