/*
 * Declares configuration import: a numeric result enum, an async import service raising two
 * imported events, and versioned configuration sections.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;

using System.Threading.Tasks;

public enum ConfigImportResult
{
    NotSet = 0,
    Success = 1,
    InvalidFormat = 2,
    InvalidSignature = 3,
    InvalidTime = 4,
    UpgradeFailed = 5,
    Error = 6,
    WrongConfigValidityNumber = 7,
}

public interface IConfigurationImportService
{
    Task ImportFileAsync();

    event EventHandler<ConfigurationImportedEventArgs> ConfigurationImported;

    event EventHandler<SpecificConfigurationImportedEventArgs> SpecificConfigurationImported;
}

public interface ISpecificConfig
{
    int? Version { get; set; }

    int CurrentVersion { get; }

    Guid ConfigType { get; }

    /// <summary>
    /// Internal, so only code in this assembly can call Upgrade through the interface.
    /// </summary>
    internal void Upgrade();
}
