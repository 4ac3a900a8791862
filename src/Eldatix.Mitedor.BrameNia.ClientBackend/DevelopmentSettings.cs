/*
 * Holds developer-only switches: the playground and beta pages, Renreria development and a debug
 * log level, some with expiration dates. All values are nullable, so an unset value can be told
 * apart from false. Protobuf serializes only the four numbered members, while LiteDB also stores
 * the dates and Id. Calling OnUpdated through the interface pushes a signal to UpdatedObservable
 * subscribers.
 */
using System;
using System.Reactive;
using System.Reactive.Subjects;
using LiteDB;
using ProtoBuf;
using Eldatix.Mitedor.Common.Logging;
using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    [ProtoContract]
    [CompatibilityLevel(CompatibilityLevel.Level300)]
    public class DevelopmentSettings : ISettingsContainer
    {
        [JsonIgnore]
        public ObjectId Id { get; set; }

        [ProtoMember(1)]
        public bool? IsPlaygroundPageEnabled { get; set; }
        /// <summary>
        /// Has no ProtoMember, so protobuf skips it, but JSON and LiteDB still carry it.
        /// </summary>
        public DateTime? PlaygroundPageExpirationDate { get; set; }
        /// <summary>
        /// Ignored by both JSON and BSON, so it is never persisted and is only reachable through
        /// ISettingsContainer.
        /// </summary>
        [JsonIgnore]
        [BsonIgnore]
        bool ISettingsContainer.IsPersistent { get; set; }
        [ProtoMember(2)]
        public Common.Logging.LogLevel? DebugLogLevel { get; set; }
        public DateTime? DebugLogLevelExpirationDate { get; set; }
        [ProtoMember(3)]
        public bool? IsRenreriaDevelopmentEnabled { get; set; }

        private readonly Subject<Unit> updatedObservable = new Subject<Unit>();
        [JsonIgnore]
        [BsonIgnore]
        public IObservable<Unit> UpdatedObservable => updatedObservable;

        /// <summary>
        /// Sends one Unit per call and carries no data, so subscribers must reread the properties
        /// themselves.
        /// </summary>
        void ISettingsContainer.OnUpdated()
        {
            updatedObservable.OnNext(Unit.Default);
        }
        
        /// <summary>
        /// Tag numbers fix the protobuf wire format, so a new member needs the next unused number.
        /// </summary>
        [ProtoMember(4)]
        public bool? IsBetaPageEnabled { get; set; }
    }
}
