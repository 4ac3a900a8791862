/*
 * Describes an editable configuration model for an external service in the playground, with flags,
 * string-keyed maps and a load/save pair whose behaviour is left to implementations.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.Common;
using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config
{
    public interface IConfigModel
    {
        string Name { get; set; }
        string Description { get; set; }
        bool IsEnabled { get; set; }
        bool IsAutoConnectEnabled { get; set; }
        bool IsIncludedInWatchdog { get; set; }
        bool IsRecordingEnabled { get; set; }
        /// <summary>
        /// Both maps pair a string key with an on/off flag.
        /// </summary>
        Dictionary<string, bool> EnabledFunctions { get; set; }
        Dictionary<string, bool> EnabledRecordings { get; set; }
        /// <summary>
        /// Holds one time span for each string key.
        /// </summary>
        Dictionary<string, TimeSpan> SendDataMinimumPeriodBetweenUpdates { get; set; }

        void FillFromSettings(ISettingsManager settingsManager, IExternalService externalService);
        /// <summary>
        /// Saving takes the same two arguments as loading, plus a storage path provider.
        /// </summary>
        void SaveSettings(ISettingsManager settingsManager, IExternalService externalService, IStoragePathProvider storagePathProvider);
    }
}
