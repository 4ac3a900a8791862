/*
 * Immutable value pair tying one sample of any type to its timestamp in seconds.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

public readonly record struct DataPoint<T>(double TimestampSeconds, T Value);
