/*
 * Holds the live reference view's display, colormap and audio preferences with their defaults, and
 * lets listeners learn of each update through an observable.
 */
using System;
using System.Reactive;
using System.Reactive.Subjects;
using LiteDB;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

public class LiveReferencePreferences : ISettingsContainer
{
    public bool AutoScale { get; set; }
    public VisualCueMode VisualMode { get; set; }
    public double LineWidth { get; set; } = 2;

    /// <summary>
    /// Serialized to JSON under the name "stdScale", not the property name.
    /// </summary>
    [JsonPropertyName("stdScale")]
    public double ToleranceWidth { get; set; } = 2;
    public bool SmoothingEnabled { get; set; } = true;
    public bool AutoTrackEnabled { get; set; } = true;
    public string Colormap { get; set; } = "RdBu";
    public double ColormapVMin { get; set; } = -3;
    public double ColormapVMax { get; set; } = 3;
    public int ColormapLevels { get; set; }
    public bool ColormapReversed { get; set; }
    public bool AudioEnabled { get; set; }
    public double AudioVolume { get; set; } = 0.3;
    public double AudioSilentThreshold { get; set; } = 3;
    public double AudioMaxThreshold { get; set; } = 6;

    public ObjectId Id { get; set; } = null!;

    /// <summary>
    /// Kept out of the stored LiteDB document.
    /// </summary>
    [BsonIgnore]
    bool ISettingsContainer.IsPersistent { get; set; }

    private readonly Subject<Unit> updatedObservable = new Subject<Unit>();

    /// <summary>
    /// Reachable only through ISettingsContainer; each call pushes one Unit to every current
    /// subscriber of UpdatedObservable.
    /// </summary>
    void ISettingsContainer.OnUpdated() => updatedObservable.OnNext(Unit.Default);
    /// <summary>
    /// Not stored in LiteDB; exposes the subject only as an observable.
    /// </summary>
    [BsonIgnore]
    public IObservable<Unit> UpdatedObservable => updatedObservable;
}
