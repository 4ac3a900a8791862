namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

/// <summary>Data for one sample in a history recording batch.</summary>
public readonly record struct HistorySamplePayload(double Value, double? RefMean, double? RefStd, double? ZScore);
