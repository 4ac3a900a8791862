namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools
{
    /// <summary>The backend of the SilentTools tools, as the pages and the tool representations reach it.</summary>
    public interface ISilentToolsBackend : IBrameNiaBackend
    {
    }
}

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono
{
    /// <summary>The backend of the Jalvono tools, as the pages and the tool representations reach it.</summary>
    public interface IJalvonoBackend : IBrameNiaBackend
    {
    }
}

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Bobben
{
    /// <summary>The backend of the Bobben tools.</summary>
    public interface IBobbenBackend : IBrameNiaBackend
    {
    }
}
