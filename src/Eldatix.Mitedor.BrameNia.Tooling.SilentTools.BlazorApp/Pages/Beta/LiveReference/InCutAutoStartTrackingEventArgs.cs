/*
 * Event payload carrying a single required timestamp, in seconds.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

public class InCutAutoStartTrackingEventArgs : EventArgs
{
    public required double TimestampSeconds { get; init; }
}
