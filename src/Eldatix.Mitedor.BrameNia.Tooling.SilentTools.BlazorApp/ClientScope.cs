namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    /// <summary>
    /// Identifies one client of the app (a browser connection of the server, or the window): registered scoped, so that
    /// notifications and requests meant for one client (their ConnectionId) reach only that client.
    /// </summary>
    public class ClientScope
    {
        public Guid ScopeId { get; } = Guid.NewGuid();

        public string ScopeIdString => ScopeId.ToString();
    }
}
