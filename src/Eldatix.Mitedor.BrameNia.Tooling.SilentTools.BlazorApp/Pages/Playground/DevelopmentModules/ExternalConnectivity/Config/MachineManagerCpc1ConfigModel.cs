using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;
public class MachineManagerCpc1ConfigModel: ConfigModelBase
{
    public List<int> AvailableChannels { get; private set; } = [];

    /// <summary>
    /// Current main configuration file (permanently saved)
    /// </summary>
    public string ConfigurationXmlFilePath { get; set; }

    /// <summary>
    /// Temporary configuration file before the user saves (or discards) the changes
    /// </summary>
    public string TempConfigurationXmlFilePath { get; set; }

    public string HostName { get; set; }

    /// <summary>
    /// User is required to choose the Action Channel number since the machine 
    /// configuration can contain units from multiple channels
    /// </summary>
    public int? ActiveChannelIndex { get; set; }

    /// <summary>
    /// This is only the name from the configuration, it does not tell if units should be read from channel
    /// </summary>
    public string Manufacturer { get; set; }

    /// <summary>
    /// This is only the name from the configuration, it does not tell if units should be read from channel
    /// </summary>
    public string ModelNumber { get; set; }

    public bool? IsUnitsReadFromConfigFile { get; set; }

    /// <summary>
    /// Physical length unit for this machine
    /// </summary>
    public LengthUnit LengthUnit { get; set; }

    public TemperatureUnit TemperatureUnit { get; set; }

    public override void FillFromSettings(ISettingsManager settingsManager, IExternalService externalService)
    {
        if (settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var serviceConfig))
        {
            if (serviceConfig.SpecificConfig is MachineManagerCpc1Settings settings)
            {
                HostName = settings.HostName;
                ActiveChannelIndex = settings.ActionChannelIndex;
                LengthUnit = settings.LengthUnit.GetValueOrDefault();
                TemperatureUnit = settings.TemperatureUnit.GetValueOrDefault();
                IsUnitsReadFromConfigFile = settings.IsUnitsReadFromConfigFile;
                ConfigurationXmlFilePath = settings.ConfigurationXmlFilePath;
            }
        }
    }

    public override void SaveSettings(ISettingsManager settingsManager, IExternalService externalService, IStoragePathProvider storagePathProvider)
    {
        // When the user saves, we want to replace the old file with the updated one
        if (TempConfigurationXmlFilePath != null)
        {
            var targetPath = storagePathProvider.GetPathForFile("MachineConfiguration.xml", ["ExternalServices", externalService.GetType().Name, externalService.Id.ToString()]);
            File.Copy(TempConfigurationXmlFilePath, targetPath, true);
            ConfigurationXmlFilePath = targetPath;
            try
            {
                File.Delete(TempConfigurationXmlFilePath);
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                    Log.Write(LogLevel.Warning, "Could not delete file: " + ex.Message);
            }
        }

        // Load the settings (sync locally)
        var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        if (settings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var serviceConfig))
        {
            serviceConfig.SpecificConfig ??= new MachineManagerCpc1Settings();
            if (serviceConfig.SpecificConfig is MachineManagerCpc1Settings c)
            {
                c.HostName = HostName;
                c.ActionChannelIndex = ActiveChannelIndex;
                c.LengthUnit = LengthUnit;
                c.TemperatureUnit = TemperatureUnit;
                c.IsUnitsReadFromConfigFile = IsUnitsReadFromConfigFile;
                c.ConfigurationXmlFilePath = ConfigurationXmlFilePath;
            }
        }

        // Save the settings
        settingsManager.SaveSettings(settings);
    }
}
