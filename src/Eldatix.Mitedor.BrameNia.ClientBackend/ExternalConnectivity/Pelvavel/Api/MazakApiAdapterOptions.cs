/*
 * Settings for the named-pipe link to the adapter, with a default pipe name and a request timeout.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;

public class MazakApiAdapterOptions
{
    public const string MazakApiAdapter = "MazakApiAdapter";

    /// <summary>
    /// Defaults to the same text as the constant, "MazakApiAdapter".
    /// </summary>
    public string NamedPipeName { get; set; } = MazakApiAdapter;
    
    public int RequestTimeoutMilliseconds { get; set; } = 5000;
}
