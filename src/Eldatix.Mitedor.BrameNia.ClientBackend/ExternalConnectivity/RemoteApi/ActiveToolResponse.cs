/*
 * Holds a tool carrier index, an optional tool index and a timestamp.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.RemoteApi;

public class ActiveToolResponse
{
    public int ToolCarrierIndex { get; set; }
    public int? ToolIndex { get; set; }
    public DateTime Timestamp { get; set; }
}
