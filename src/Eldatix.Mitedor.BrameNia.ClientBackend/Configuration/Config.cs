using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

using ProtoBuf;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;

/// <summary>
/// Represents a configuration object.
/// </summary>
[ProtoContract]
[CompatibilityLevel(CompatibilityLevel.Level300)]
public class Config
{
    #region Constants

    public const int CurrentVersion = 1;
    public const int MinimumAcceptedConfigValidityNumber = 1;

    #endregion

    #region Public Properties

    [ProtoMember(1)]
    public int? Version { get; set; } = CurrentVersion; // this field must be present

    /// <summary>
    /// Represents the date and time when the configuration was last modified.
    /// </summary>
    [ProtoMember(2)]
    public DateTime? LastModified { get; set; }

    /// <summary>
    /// Represents a unique identifier for a configuration.
    /// </summary>
    [ProtoMember(3)]
    public Guid? ConfigId { get; set; }

    /// <summary>
    /// The configuration of a specific tool, replaces DevelopmentSettings
    /// </summary>
    [ProtoMember(4, IsPacked = true)]
    public byte[]? SpecificBytes { get; set; }

    public ISpecificConfig? SpecificConfig { get; set; }

    /// <summary>
    /// The start time for a configuration to be valid
    /// </summary>
    [ProtoMember(6)]
    public DateTime? ValidFrom { get; set; }

    /// <summary>
    /// The time when an existing configuration will expire
    /// </summary>
    [ProtoMember(7)]
    public DateTime? ValidTo { get; set; }

    /// <summary>
    /// The time period for a configuration to be valid
    /// </summary>
    [ProtoMember(9)]
    public TimeSpan? ValidDuration { get; set; }

    /// <summary>
    /// If Value exist and set to true only way to import is with app auto launch (handouts etc)
    /// </summary>
    [ProtoMember(10)]
    public bool? IsSessionOnly { get; set; }

    /// <summary>
    /// Single export to get valid time boundaries, Session Setup inherits last used pw, just importing is enough to get connection
    /// </summary>
    [ProtoMember(11)]
    public bool? IsPasswordRequired { get; set; }

    /// <summary>
    /// Export is invalid if importer exists on newer version number
    /// </summary>
    [ProtoMember(12)]
    public int? ConfigValidityNumber { get; set; }

    /// <summary>
    /// The guid of the object that the blob represents.
    /// </summary>
    [ProtoMember(13)]
    public Guid? SpecificConfigTypeGuid { get; set; }

    /// <summary>
    /// Development settings, superseded by the specific configuration.
    /// </summary>
    [ProtoMember(8)]
    public DevelopmentSettings? Development { get; set; }

    [ProtoMember(14)]
    public AzureCutFileSyncSettings? AzureCutFileSyncSettings { get; set; }

    #endregion

    public void Upgrade()
    {
        for (int i = Version.GetValueOrDefault() + 1; i <= CurrentVersion; i++)
        {
            GetType().GetMethod($"UpgradeTo{i}", BindingFlags.NonPublic)?.Invoke(this, null);
        }

        SpecificConfig?.Upgrade();
    }
}
