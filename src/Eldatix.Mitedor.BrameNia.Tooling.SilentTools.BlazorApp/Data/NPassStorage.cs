/*
 * Holds the n-pass setup, its data and three workflow flags as one settings object for JSON and
 * LiteDB storage. Id is kept out of JSON, the persistence flag is kept out of both formats, and
 * the update stream is excluded too. Calling OnUpdated through ISettingsContainer pushes a signal
 * to every current subscriber of UpdatedObservable.
 */
using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Text.Json.Serialization;
using LiteDB;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data
{
    /// <summary>
    /// Serializable container for n-pass settings
    /// </summary>
    public class NPassStorage : ISettingsContainer
    {
        public NPassSetup_Data Setup { get; set; }
        public NPassData_Data Data { get; set; }
        public bool ResetOnLoad { get; set; }
        public bool IsRadialWorkflowSelected { get; set; }
        public bool IsNegativeCutsideSelected { get; set; }
        [JsonIgnore]
        public ObjectId Id { get; set; }
        [JsonIgnore]
        [BsonIgnore]
        bool ISettingsContainer.IsPersistent { get; set; }

        private readonly Subject<Unit> updatedObservable = new Subject<Unit>();
        [BsonIgnore]
        [JsonIgnore]
        public IObservable<Unit> UpdatedObservable => updatedObservable;

        /// <summary>
        /// Explicit interface member, so only code holding the object as ISettingsContainer can
        /// raise the signal; each call emits one Unit.
        /// </summary>
        void ISettingsContainer.OnUpdated()
        {
            updatedObservable.OnNext(Unit.Default);
        }
    }
}
