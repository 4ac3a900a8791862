using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Text.Json.Serialization;
using LiteDB;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class SessionSettings : ISettingsContainer
{
    public int? BlobSettingsCurrentPresetIndex { get; set; }
    public bool ReportIsAutoscale { get; set; }
    public bool ReportIsScaleToActiveArea { get; set; }
    public bool ReportIsScaleGraphsIndividually { get; set; }
    public bool ReportShowReference { get; set; }
    
    [JsonIgnore]
    public ObjectId Id { get; set; }
    
    [BsonIgnore]
    [JsonIgnore]
    bool ISettingsContainer.IsPersistent { get; set; }
    
    /// <summary>
    /// Keep all the settings in one container, to simplify persistence, and make
    /// it easy to just pass the single object to subscribers. 
    /// </summary>
    private readonly Subject<Unit> updatedObservable = new Subject<Unit>();
    
    /// <summary>
    /// Inform the outside world about changes, through a set of observables.
    /// Since we are testing interactive slider changes, these will not be throttled by a focus-change or similar event.
    /// </summary>
    [BsonIgnore]
    [JsonIgnore]
    public IObservable<Unit> UpdatedObservable => updatedObservable;
    
    void ISettingsContainer.OnUpdated()
    {
        this.updatedObservable.OnNext(Unit.Default);
    }
}
