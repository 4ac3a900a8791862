using Eldatix.Mitedor.BrameNia.Electronics;

namespace Eldatix.Mitedor.BrameNia.Tooling;

/// <summary>
/// Interface for tools that talk the Mivelin protocol through a <see cref="BrameNiaNetworkClient"/>.
/// </summary>
public interface IRDMivelinProtocolTool
{
    /// <summary>
    /// Gets the client associated with the tool.
    /// </summary>
    public BrameNiaNetworkClient Client { get; }
}
