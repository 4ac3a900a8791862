/*
 * Adapter settings, with defaults used when configuration and arguments leave them unset.
 */
namespace BrameNia.Machine.MazakApiAdapter.Settings;

public class MazakApiAdapterOptions
{
    public bool IsShutdownAfterDisconnect { get; set; } = false;
    public string NamedPipeName { get; set; } = "MazakApiAdapter";
}
