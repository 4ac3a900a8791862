namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.RemoteApi;

public class LimitResponse
{
    /// <summary>
    /// Limit name, tied to what QM limit a limit feeds
    /// </summary>
    public string Name { get; set; } = default!;

    public DateTime Timestamp { get; set; }

    public double? Value { get; set; }

    public string Unit { get; set; } = default!;
}
