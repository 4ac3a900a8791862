using System;
using Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;
using Eldatix.Mitedor.Common.Logging;
using ProtoBuf;
using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools
{
    [ProtoContract]
    [CompatibilityLevel(CompatibilityLevel.Level300)]
    public class SilentToolsConfig : ISpecificConfig
    {
        public const string ConfigTypeGuid = "7ac900e5-3ae3-4b6c-82d0-1cd58a509242";

        public Guid ConfigType => Guid.Parse(ConfigTypeGuid);

        public const int CurrentVersion = 1;
        int ISpecificConfig.CurrentVersion => CurrentVersion;

        [ProtoMember(1)]
        public int? Version { get; set; } = CurrentVersion;
        [ProtoMember(2)]
        public bool? IsAuxSignalExportEnabled { get; set; }

        void ISpecificConfig.Upgrade()
        {
            // Assumes upgrade methods are named "UpgradeToN" where is N is the version number.
            // The upgrade methods are supposed to be private, so BindingFlags.NonPublic is used
            // when looking up the method.
            for (var i = Version.GetValueOrDefault() + 1; i <= CurrentVersion; i++)
            {
                GetType().GetMethod($"UpgradeTo{i}", BindingFlags.NonPublic)?.Invoke(this, null);
            }
        }
    }
}
