/*
 * Customer settings record that serializes to JSON with snake_case names for two fields, is stored
 * in LiteDB by ObjectId, and signals updates through an observable.
 */
using System;
using LiteDB;
using System.Reactive.Subjects;
using System.Text.Json.Serialization;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using System.Reactive;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class CustomerInformation : ISettingsContainer
{
    [JsonPropertyName("customer_number")]
    public string CustomerNumber { get; set; }
    [JsonPropertyName("country_sales_unit_id")]
    public string CountrySalesUnitId { get; set; }
    public string LastAcceptedSlaaVersion { get; set; }
    [JsonIgnore]
    public ObjectId Id { get; set; }
    [JsonIgnore]
    [BsonIgnore]
    bool ISettingsContainer.IsPersistent { get; set; }

    void ISettingsContainer.OnUpdated()
    {
        // Each call emits one Unit; a Subject replays nothing, so only current subscribers see it.
        updatedObservable.OnNext(Unit.Default);
    }

    [JsonIgnore]
    [BsonIgnore]
    public IObservable<Unit> UpdatedObservable => updatedObservable;
    private readonly Subject<Unit> updatedObservable = new();
}
