/*
 * Moves the CPC2 connection settings of one external service between the shared
 * external-connectivity settings and these editable properties. FillFromSettings copies the host
 * name and the configuration XML path out of the service's entry. SaveSettings first moves a
 * staged XML file, if there is one, into the service's storage folder. It then writes host name
 * and path back into the same entry and saves the whole settings object.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Cpc2;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using System.IO;
using Eldatix.Mitedor.Common.Logging;
using LogLevel = Eldatix.Mitedor.Common.Logging.LogLevel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;

public class MachineManagerCpc2ConfigModel : ConfigModelBase
{
    public List<int> AvailableChannels { get; private set; } = new List<int>();
    
    public string? ConfigurationXmlFilePath { get; set; }
    
    /// <summary>
    /// When set, SaveSettings copies this file into storage, points ConfigurationXmlFilePath at the
    /// copy and deletes this file; when null, ConfigurationXmlFilePath is saved as it is.
    /// </summary>
    public string? TempConfigurationXmlFilePath { get; set; }

    public string? HostName { get; set; }
    
    public LengthUnit   LengthUnit { get; set; }
    
    public TemperatureUnit TemperatureUnit { get; set; }
    
    public string? Manufacturer { get; set; }
    
    public string? ModelNumber { get; set; }

    public override void FillFromSettings(ISettingsManager settingsManager, IExternalService externalService)
    {
        var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        // Entries are keyed by the service id as a string. If there is no entry, or the entry's
        // specific config is not Cpc2Settings, the properties keep their current values.
        if (!settings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var serviceConfig))
            return;

        if (serviceConfig.SpecificConfig is not Cpc2Settings cpc2Settings)
            return;

        HostName = cpc2Settings.HostName;
        ConfigurationXmlFilePath = cpc2Settings.ConfigurationXmlFilePath;
    }

    public override void SaveSettings(ISettingsManager settingsManager, IExternalService externalService, IStoragePathProvider storagePathProvider)
    {
        if (TempConfigurationXmlFilePath is not null)
        {
            // The path is built from the file name plus folder parts for the service type name and
            // the id, so each service instance gets its own copy; Copy with overwrite true
            // replaces an earlier one.
            var targetPath = storagePathProvider.GetPathForFile("MachineConfiguration.xml", "ExternalServices", externalService.GetType().Name,
                externalService.Id.ToString());
            // If the copy throws, the exception leaves the method before anything is saved. The
            // temp file is deleted only after a successful copy, and a failed delete is only
            // logged.
            File.Copy(TempConfigurationXmlFilePath!, targetPath, true);
            ConfigurationXmlFilePath = targetPath;
            try
            {
                File.Delete(TempConfigurationXmlFilePath);
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "Could not delete file: " + e.Message);
            }
        }

        var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        // Only an existing entry is updated; a service without an entry gets nothing written,
        // though the settings object is still saved.
        if (settings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var serviceConfig))
        {
            // An empty SpecificConfig gets a new Cpc2Settings; a config of another type fails the
            // check below and is left unchanged.
            serviceConfig.SpecificConfig ??= new Cpc2Settings();

            if (serviceConfig.SpecificConfig is Cpc2Settings cpc2Settings)
            {
                cpc2Settings.HostName = HostName;
                cpc2Settings.ConfigurationXmlFilePath = ConfigurationXmlFilePath;
            }
        }

        settingsManager.SaveSettings(settings);
    }

}
