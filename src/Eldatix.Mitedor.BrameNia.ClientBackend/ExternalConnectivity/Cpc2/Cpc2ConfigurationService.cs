/*
 * Holds one CPC2 machine configuration that is being edited (CurrentConfiguration) and changes it
 * through add and remove commands for channels, spindles, axes, aux channels and the timestamp.
 * NewConfiguration or a successful TryImportXml fills CurrentConfiguration, and the editing and
 * export methods all work on that object, so one of these must run first. Export serializes it to
 * a time-stamped XML file in a temporary folder and hands that file on for export. Import reads
 * XML back, rejects interface versions below 2.0, computes offsets, and only then replaces the
 * current object. GetCurrentCpc2Configuration is separate: it reads the configuration file named
 * in the stored connectivity settings and never touches CurrentConfiguration.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Xml.Serialization;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Cpc2
{
    public class Cpc2ConfigurationService
    {
        private ISettingsManager settingsManager;

        /// <summary>
        /// The settings manager is used only by GetCurrentCpc2Configuration to find the CPC2
        /// service settings.
        /// </summary>
        public Cpc2ConfigurationService(ISettingsManager settingsManager)
        {
            this.settingsManager = settingsManager;
        }

        #region Properties
        /// <summary>
        /// Null until NewConfiguration or a successful import; the add, remove and export methods
        /// dereference it without a check.
        /// </summary>
        public MachineConfigurationCpc2? CurrentConfiguration { get; set; }
        #endregion

        /// <summary>
        /// Creates a new CPC2 configuration.
        /// </summary>
        public void NewConfiguration()
        {
            // Clear
            CurrentConfiguration = new MachineConfigurationCpc2
            {
                MachineMetaData = new MachineData()
                {
                    InterfaceVersion = "2.0",
                    LengthUnit = (int)LengthUnit.mm,
                    TemperatureUnit = (int)TemperatureUnit.Celsius
                },
                SignalLayout = new SignalLayoutCpc2()
            };
        }

        #region Machine Channel Configuration Commands
        /// <summary>
        /// Adds a channel to the current configuration.
        /// </summary>
        public void AddChannel()
        {
            // A missing signal layout is created here, so adding to a configuration that lacks one
            // still works.
            CurrentConfiguration.SignalLayout ??= new SignalLayoutCpc2();
            CurrentConfiguration.SignalLayout.MachineChannelConfigurations ??= new System.Collections.Generic.List<MachineChannelConfig>();

            // The new channel's index is the count before adding, so indices stay 0..n-1 in list
            // order; with channels 0, 1 and 2 present the new one gets 3.
            int index = CurrentConfiguration.SignalLayout.MachineChannelConfigurations.Count;

            CurrentConfiguration.SignalLayout.MachineChannelConfigurations.Add(new MachineChannelConfig()
            {
                Index = index
            });
        }

        /// <summary>
        /// Removes the last channel from the current configuration.
        /// </summary>
        public void RemoveLastChannel()
        {
            // The null-conditional chain makes the comparison false when the layout or list is
            // missing, so this is a no-op then, as it is for an empty list.
            if (CurrentConfiguration.SignalLayout?.MachineChannelConfigurations?.Count > 0)
            {
                // Only the last entry is removed, which keeps the remaining indices contiguous for
                // the next add.
                CurrentConfiguration.SignalLayout.MachineChannelConfigurations.RemoveAt(CurrentConfiguration.SignalLayout.MachineChannelConfigurations.Count - 1);
            }
        }
        #endregion

        #region Machine Spindle Configuration Commands
        /// <summary>
        /// Adds a spindle to the current configuration.
        /// </summary>
        public void AddSpindle()
        {
            // Same pattern as for channels: layout and list are created on demand and the index
            // equals the count before adding.
            CurrentConfiguration.SignalLayout ??= new SignalLayoutCpc2();
            CurrentConfiguration.SignalLayout.MachineSpindleConfigurations ??= new System.Collections.Generic.List<MachineSpindleConfiguration>();

            int index = CurrentConfiguration.SignalLayout.MachineSpindleConfigurations.Count;

            CurrentConfiguration.SignalLayout.MachineSpindleConfigurations.Add(new MachineSpindleConfiguration()
            {
                Index = index
            });
        }

        /// <summary>
        /// Removes the last spindle from the current configuration.
        /// </summary>
        public void RemoveLastSpindle()
        {
            // False for a missing layout, a missing list or an empty list, so nothing is removed
            // in those cases.
            if (CurrentConfiguration.SignalLayout?.MachineSpindleConfigurations?.Count > 0)
            {
                CurrentConfiguration.SignalLayout.MachineSpindleConfigurations.RemoveAt(CurrentConfiguration.SignalLayout.MachineSpindleConfigurations.Count - 1);
            }
        }
        #endregion

        #region From Machine Axis Commands
        /// <summary>
        /// Adds an axis to the current configuration.
        /// </summary>
        public void AddAxis()
        {
            // Axes follow the same index rule: with two axes (0 and 1) present, the new one gets
            // index 2.
            CurrentConfiguration.SignalLayout ??= new SignalLayoutCpc2();
            CurrentConfiguration.SignalLayout.FromMachineAxesConfigurations ??= new System.Collections.Generic.List<FromMachineAxisConfiguration>();

            int index = CurrentConfiguration.SignalLayout.FromMachineAxesConfigurations.Count;
                
            CurrentConfiguration.SignalLayout.FromMachineAxesConfigurations.Add(new FromMachineAxisConfiguration()
            {
                Index = index
            });
        }

        /// <summary>
        /// Removes the last axis from the current configuration.
        /// </summary>
        public void RemoveLastAxis()
        {
            // Removing the last axis keeps the indices of the rest unchanged and gap free.
            if (CurrentConfiguration.SignalLayout?.FromMachineAxesConfigurations?.Count > 0)
            {
                CurrentConfiguration.SignalLayout.FromMachineAxesConfigurations.RemoveAt(CurrentConfiguration.SignalLayout.FromMachineAxesConfigurations.Count - 1);
            }
        }
        #endregion

        #region Machine Aux Channel Commands
        /// <summary>
        /// Adds an aux channel to the current configuration.
        /// </summary>
        public void AddAuxChannels()
        {
            CurrentConfiguration.SignalLayout ??= new SignalLayoutCpc2();
            CurrentConfiguration.SignalLayout.ToMachineAuxConfigurations ??= new System.Collections.Generic.List<ToMachineAuxConfigurationCpc2>();

            // Aux channels are numbered by their position too; the count before adding becomes the
            // new index.
            int index2 = CurrentConfiguration.SignalLayout.ToMachineAuxConfigurations.Count;

            CurrentConfiguration.SignalLayout.ToMachineAuxConfigurations.Add(new ToMachineAuxConfigurationCpc2()
            {
                Index = index2
            });
        }

        /// <summary>
        /// Removes the last aux channel from the current configuration.
        /// </summary>
        public void RemoveLastAuxChannel()
        {
            // Does nothing when the layout or the aux list is missing or empty.
            if (CurrentConfiguration.SignalLayout?.ToMachineAuxConfigurations?.Count > 0)
            {
                CurrentConfiguration.SignalLayout.ToMachineAuxConfigurations.RemoveAt(CurrentConfiguration.SignalLayout.ToMachineAuxConfigurations.Count - 1);
            }
        }
        #endregion

        #region Timestamp Commands
        /// <summary>
        /// Adds a timestamp to the current configuration.
        /// </summary>
        public void AddTimestamp()
        {
            // Adding is idempotent: an existing timestamp configuration is kept rather than
            // replaced with a new one.
            CurrentConfiguration.SignalLayout ??= new SignalLayoutCpc2();
            CurrentConfiguration.SignalLayout.TimestampConfiguration ??= new TimestampConfiguration();
        }

        /// <summary>
        /// Removes the timestamp from the current configuration.
        /// </summary>
        public void RemoveTimestamp()
        {
            // Only clears an existing timestamp configuration; without a layout or timestamp
            // nothing changes.
            if (CurrentConfiguration.SignalLayout?.TimestampConfiguration != null)
            {
                CurrentConfiguration.SignalLayout.TimestampConfiguration = null;
            }
        }
        #endregion

        #region IO
        public void ExecuteExportToXml(IStoragePathProvider storagePathProvider, IExportFileProvider fileProvider)
        {
            // The name carries the local time to the second, so two exports within the same second
            // get the same name.
            string fileName = $"ToolControlConfig_{DateTime.Now:yyyy-MM-dd--HH-mm-ss}.xml";

            string temporaryExportFilePath = storagePathProvider.GetTempPathForFile(fileName);

            XmlSerializer serializer = new XmlSerializer(typeof(MachineConfigurationCpc2));
            FileStream fs = File.Create(temporaryExportFilePath);
            // The save time is written into the current configuration itself, in round-trip UTC
            // format, before serializing, so the exported XML carries it and it stays set
            // afterwards.
            CurrentConfiguration.FileSavedDate = DateTime.UtcNow.ToString("o");
            serializer.Serialize(fs, CurrentConfiguration);
            fs.Close();

            // The temporary file is only handed to the export provider here; what happens to it
            // next is up to that provider.
            fileProvider.ExportFileAsync(temporaryExportFilePath);
        }

        /// <summary>
        /// Errors from opening the file are not caught here; only failures while deserializing
        /// become a false result.
        /// </summary>
        public bool TryImportXml(string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                return TryImportXml(stream);
            }
        }

        /// <summary>
        /// Attempts to import a CPC2 configuration from an XML file stream.
        /// </summary>
        /// <param name="stream">The file stream to read</param>
        public bool TryImportXml(Stream stream)
        {
            // Try to deserialize the selected file as CPC2 configuration
            MachineConfigurationCpc2? configurationCPC2 = null;
            // Any deserialization exception is logged at information level and turned into false,
            // leaving CurrentConfiguration as it was.
            try
            {
                configurationCPC2 = DeserializeXml(stream);
            }
            catch (Exception ex)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Error deserializing XML configuration: {0}", ex.Message);
                }
                return false;
            }

            if (configurationCPC2 == null)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, "Deserialized configuration is null.");
                }
                return false;
            }

            // The version is read as text and compared as a number: "1.5" parses to 1.5 and is
            // rejected, "2.0" passes, and text that does not parse skips the check and is
            // accepted.
            string interfaceVersionString = configurationCPC2.MachineMetaData!.InterfaceVersion!;
            if (double.TryParse(interfaceVersionString, out double interfaceVersion) && interfaceVersion < 2.0)
            {
                return false;
            }

            // Offsets are computed on the new object before it is published, so
            // CurrentConfiguration never holds an imported configuration without them.
            MachineConfigurationCpc2.CalculateOffsets(configurationCPC2);

            CurrentConfiguration = configurationCPC2;

            return true;
        }

        /// <summary>
        /// Deserialization of a CPC2 configuration XML file.
        /// </summary>
        private MachineConfigurationCpc2 DeserializeXml(Stream stream)
        {
            // A null stream throws here; the caller's catch turns that into a false import.
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            XmlSerializer serializer = new XmlSerializer(typeof(MachineConfigurationCpc2));
            // XmlSerializer throws on malformed XML or a wrong root element, and the caller
            // catches this.
            return (MachineConfigurationCpc2)serializer.Deserialize(stream);
        }
        #endregion

        /// <summary>
        /// Reads the configuration that the CPC2 connectivity service is set up to use, from disk,
        /// instead of the one being edited here.
        /// </summary>
        public IMachineConfigurationCpc2? GetCurrentCpc2Configuration()
        {
            Cpc2Settings? settings = null;
            IMachineConfigurationCpc2? configuration = null;
            // Takes the first service config whose specific settings are CPC2 settings; if there
            // is none, or no settings manager, the result is null.
            if (settingsManager?.GetSettings<ExternalConnectivitySettings>()?.ServiceConfigs.Values
                    .Where(v => v.SpecificConfig is Cpc2Settings)
                    .FirstOrDefault()?.SpecificConfig is Cpc2Settings cpc2Settings)
            {
                settings = cpc2Settings;
                // An empty or missing file path ends the lookup with null and a debug message.
                if (string.IsNullOrEmpty(settings.ConfigurationXmlFilePath))
                {
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "No path set for BrameNia Connected configuration file.");
                    }
                    return null;
                }

                // Reading the file is not guarded, so a missing or unreadable file throws to the
                // caller.
                string xmlConfiguration = File.ReadAllText(settings.ConfigurationXmlFilePath);

                // On a failed parse only a trace line is written; whatever the parser put in
                // configuration is returned.
                if (MachineManagerCpc2.TryParseConfiguration(xmlConfiguration, out configuration))
                {
                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "Configuration read from file {0}", settings.ConfigurationXmlFilePath);
                    }
                }
                else
                {
                    if (Log.CheckLogLevel(LogLevel.Trace))
                    {
                        Log.Write(LogLevel.Trace, "Configuration could not be read from file {0}", settings.ConfigurationXmlFilePath);
                    }
                }
            }
            return configuration;
        }
    }
}
