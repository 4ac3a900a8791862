/*
 * Holds nullable connection and retry values for blob storage and a Cosmos DB container, kept as a
 * LiteDB document and serialized with protobuf-net. A call to the explicit
 * ISettingsContainer.OnUpdated pushes a signal through a private Subject exposed as
 * UpdatedObservable. A Subject does not replay, so only subscribers present at that call hear it.
 */
using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Text.Json.Serialization;

using LiteDB;

using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;

/// <summary>
/// Represents the settings for Azure cut file sync.
/// </summary>
[ProtoContract]
[CompatibilityLevel(CompatibilityLevel.Level300)]
public class AzureCutFileSyncSettings : ISettingsContainer
{
    #region Public Properties

    public ObjectId? Id { get; set; }

    [BsonIgnore]
    bool ISettingsContainer.IsPersistent { get; set; }

    [BsonIgnore]
    public IObservable<Unit> UpdatedObservable => updatedObservable;

    void ISettingsContainer.OnUpdated()
    {
        updatedObservable.OnNext(Unit.Default);
    }

    /// <summary>
    /// Field numbers 1 to 10 name these values in protobuf data, so renumbering one breaks reading
    /// data written before.
    /// </summary>
    [ProtoMember(1)]
    public string? AzureBlobStorageAccountName { get; set; }

    [ProtoMember(2)]
    public string? AzureBlobStorageContainerName { get; set; }

    [ProtoMember(3)]
    public string? AzureBlobStorageBlobServiceEndpoint { get; set; }

    [ProtoMember(4)]
    public string? CosmosDbEndpoint { get; set; }

    [ProtoMember(5)]
    public string? CosmosDbDatabaseName { get; set; }

    [ProtoMember(6)]
    public string? CosmosDbContainerName { get; set; }

    [ProtoMember(7)]
    public string? CosmosDbPartitionKeyPath { get; set; }

    [ProtoMember(8)]
    public int? CosmosDbMaxRetryAttempts { get; set; }

    [ProtoMember(9)]
    public int? CosmosDbMaxRetryWaitTimeSeconds { get; set; }

    /// <summary>
    /// Nullable, so an unset flag can be told apart from false.
    /// </summary>
    [ProtoMember(10)]
    public bool? IsEnabled { get; set; }

    #endregion

    #region Readonly Fields

    readonly Subject<Unit> updatedObservable = new Subject<Unit>();

    #endregion
}
