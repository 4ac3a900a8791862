using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class ConfigurationExportImport
{
    private readonly ISettingsManager settingsManager;
    private readonly IStoragePathProvider storagePathProvider;
    private readonly IExportFileProvider exportFileProvider;
    private readonly ProcessMetadataService metadataService;
    private readonly IToolInformationDatabaseService toolDB;

    private List<string> fileList = [];

    public ConfigurationExportImport(ISettingsManager settingsManager, IStoragePathProvider storagePathProvider,
        IExportFileProvider exportFileProvider, ProcessMetadataService metadataService,
        IToolInformationDatabaseService toolDB)
    {
        this.settingsManager = settingsManager;
        this.storagePathProvider = storagePathProvider;
        this.exportFileProvider = exportFileProvider;
        this.metadataService = metadataService;
        this.toolDB = toolDB;
    }

    /// <summary>
    ///     Stages external service settings as a JSON file and adds the path to the fileList.
    /// </summary>
    /// <param name="notificationService">User notification service.</param>
    /// <param name="externalServices">External service instances.</param>
    public async Task StageExternalServicesAsync(INotificationService notificationService, params IExternalService[] externalServices)
    {
        foreach (IExternalService externalService in externalServices)
        {
            if (!settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs
                    .TryGetValue(externalService.Id.ToString(), out var externalServiceSettings))
                continue;

            var clonedExportConfig =
                JsonSerializer.Deserialize<ServiceConfig>(
                    JsonSerializer.Serialize(externalServiceSettings)); //clone or the external service config
            if (clonedExportConfig == null) return;

            //Is service specific settings type known?
            if (SpecificServiceConfigMap.ServiceConfigTypeMap.TryGetValue(clonedExportConfig.ServiceType,
                    out var type))
            {
                //when we hit this point the SpecificSettings property is of type JsonElement, so we need to deserialize the element into the known type
                clonedExportConfig.SpecificConfig = JsonSerializer.Deserialize(
                    JsonSerializer.Serialize(clonedExportConfig.SpecificConfig), type)!;
            }

            //does the object have properties tagged secret with values set?
            if (clonedExportConfig.SpecificConfig != null && clonedExportConfig.SpecificConfig.GetType()
                    .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Any(p => p.CanRead && p.GetCustomAttribute<SecretAttribute>() != null &&
                              p.GetValue(clonedExportConfig.SpecificConfig) != null))
                //this means that the served specific settings were deserialized into a known type (line above)
                //otherwise we cannot really inspect its properties
                if (await notificationService.NotifyRequestBoolAsync(null, null, "Export configuration",
                        "The configuration ({0}) contains secret values (e.g. passwords or API keys). Do you want to remove them in the export? WARNING! If not, they will be exported as plain text.",
                        NotificationPriority.CustomerConfirmation,
                        "Remove secrets", "Export secrets in plain text", CancellationToken.None, externalService.Name))
                {
                    //make a copy of the object, but with "secret" properties emptied
                    var specificExportSettingsWithoutSecrets = Activator.CreateInstance(clonedExportConfig.SpecificConfig.GetType())!;
                    foreach (var prop in clonedExportConfig.SpecificConfig.GetType()
                                 .GetProperties(BindingFlags.Instance | BindingFlags.Public))
                        if (prop.CanRead && prop.CanWrite)
                        {
                            var value = prop.GetValue(clonedExportConfig.SpecificConfig);
                            if (prop.GetCustomAttribute<SecretAttribute>() != null)
                                prop.SetValue(specificExportSettingsWithoutSecrets, null);
                            else
                                prop.SetValue(specificExportSettingsWithoutSecrets, value);
                        }

                    clonedExportConfig.SpecificConfig = specificExportSettingsWithoutSecrets;
                }

            var tempPath = storagePathProvider.GetTempPathForFile($"IExternalService-{externalService.Name}-configuration.json");
            await using (var fs = File.Create(tempPath))
            {
                JsonSerializer.Serialize(fs, clonedExportConfig);
                await fs.FlushAsync();
                fs.Close();
                fileList.Add(tempPath);
            }
        }
    }
    
    /// <summary>
    ///     Stages any ISettingsContainer type as a JSON file and adds the path to the fileList.
    /// </summary>
    /// <param name="settings">Settings (ISettingsContainer types).</param>
    public async Task StageSettingsAsync(params ISettingsContainer[] settings)
    {
        foreach (var setting in settings)
        {
            Type type = setting.GetType();
            MethodInfo? genericMethod = typeof(ConfigurationExportImport)
                .GetMethod("ExportSettingsContainer", BindingFlags.NonPublic | BindingFlags.Instance)?
                .MakeGenericMethod(type);

            if (genericMethod == null)
                continue;

            Task<string?>? task = (Task<string?>?)genericMethod.Invoke(this, null);
            if (task == null) continue;
            
            string tmpPath = await task;
            fileList.Add(tmpPath);
        }
    }

    /// <summary>
    ///     Stages user metadata configurations as a JSON file and adds the path to the fileList.
    /// </summary>
    /// <returns>True if the metadata configuration was successfully staged, otherwise false.</returns>
    public async Task<bool> StageMetadataPresets()
    {
        try
        {
            var result =
                JsonSerializer.Serialize(metadataService.GetPresets());
            if (string.IsNullOrEmpty(result))
                return false;

            var tmpPath = storagePathProvider.GetTempPathForFile("ProcessMetadataService.json");
            await File.WriteAllTextAsync(tmpPath, result);
            this.fileList.Add(tmpPath);

            return true;
        }
        catch (Exception e)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
                Log.Write(LogLevel.Error, "Exporting metadata presets failed: {0}", e.Message);
        }

        return false;
    }

    /// <summary>
    ///     Stages tool information from the tool information database as a list of JSON files and adds their paths to the fileList.
    /// </summary>
    /// <returns>True if the tool information was successfully staged, otherwise false.</returns>
    public async Task<bool> StageToolInformationAsync()
    {
        try
        {
            Guid stPlusGuid = Guid.Parse("7e0ccbab-011c-4635-99ae-3417c40a6bdb");
            Guid jalvonoGuid = Guid.Parse("ddccd7cf-a847-4b54-b228-a572166871d7");

            #region STPlus
            
            var dbToolsSt = toolDB.FetchAllItems<ToolInformation>(stPlusGuid);
            var tmpPath = storagePathProvider.GetTempPathForFile("ToolInformation-STPlus.json");
            var toolList = JsonSerializer.Serialize(dbToolsSt);
            await File.WriteAllTextAsync(tmpPath, toolList);
            this.fileList.Add(tmpPath);
            
            #endregion

            #region CTPlus

            var dbToolsCt = toolDB.FetchAllItems<ToolInformation>(jalvonoGuid);
            tmpPath = storagePathProvider.GetTempPathForFile("ToolInformation-CTPlus.json");
            toolList = JsonSerializer.Serialize(dbToolsCt);
            await File.WriteAllTextAsync(tmpPath, toolList);
            this.fileList.Add(tmpPath);
            
            #endregion

            return true;
        }
        catch (Exception e)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
                Log.Write(LogLevel.Error, "Export of tool information failed: {0}", e.Message);
        }

        return false;
    }

    /// <summary>
    ///     Stages the CPC1 service's XML configuration file (if it exists) and adds the path to the fileList.
    /// </summary>
    /// <param name="id">String representation of the external service ID</param>
    /// <returns>True if the file was found and staged, otherwise false.</returns>
    public bool StageCpc1XmlConfiguration(string id)
    {
        try
        {
            var tmpPath = storagePathProvider.GetTempPathForFile($"MachineConfiguration-Cpc1-{id}.xml");

            if (settingsManager?.GetSettings<ExternalConnectivitySettings>()
                    .ServiceConfigs.TryGetValue(id, out var setting) == true)
                if (setting.SpecificConfig is MachineManagerCpc1Settings cpc1Setting &&
                    !string.IsNullOrEmpty(cpc1Setting.ConfigurationXmlFilePath))
                {
                    File.Copy(cpc1Setting.ConfigurationXmlFilePath, tmpPath, true);
                    this.fileList.Add(tmpPath);
                    return true;
                }
        }
        catch (Exception e)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
                Log.Write(LogLevel.Error, "Exporting CPC1 XML configuration failed: {0}", e.Message);
        }

        return false;
    }

    /// <summary>
    ///     Exports the staged files in fileList (zipped if there is more than one) and clears the fileList.
    /// </summary>
    public async Task ExportStagedFilesAsync()
    {
        if (this.fileList.Count == 0)
            return;

        if (this.fileList.Count == 1)
        {
            await exportFileProvider.ExportFileAsync(this.fileList[0]);
        }
        else
        {
            var zipArchivePath =
                storagePathProvider.GetTempPathForFile($"Configurations-{DateTime.Now:yyyyMMdd_HHmmss}.zip");

            await using (var zipStream = File.Create(zipArchivePath))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
            {
                foreach (string file in fileList)
                {
                    var entry = archive.CreateEntry(Path.GetFileName(file));
                    await using var entryStream = entry.Open();
                    await using var fs = File.OpenRead(file);
                    await fs.CopyToAsync(entryStream);
                }

                await zipStream.FlushAsync();
            }

            await exportFileProvider.ExportFileAsync(zipArchivePath);
        }

        this.fileList.Clear();
    }

    /// <summary>
    ///     Imports external service configurations from a JSON file and loads them into the external services.
    /// </summary>
    /// <param name="notificationService">User notification service.</param>
    /// <param name="externalConnectivity">ExternalConnectivity backend service.</param>
    public async Task ImportExternalServicesAsync(INotificationService notificationService,
        IExternalConnectivity externalConnectivity)
    {
        var files = (await notificationService.NotifyRequestFileAsync(null, null, "Import from config file",
            "Select configuration file to import.", new[] { ".zip" }, isMultiFile: true))?.ToList() ?? [];
        
        if (files.Count == 0)
            return;

        var jsonFilesToImport = new List<FileRequestInfo>();
        var xmlFilesToImport = new List<FileRequestInfo>();

        // extract all zip files and add their contents to a new list of files to import
        foreach (FileRequestInfo file in files.Where(f => f.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
        {
            await using var zipStream = file.FileStream;
            using ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (entry.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    var tempFile = Path.GetTempFileName();
                    entry.ExtractToFile(tempFile, overwrite: true);
                    jsonFilesToImport.Add(new FileRequestInfo(entry.FullName, File.OpenRead(tempFile)));
                }
                // Special case: the CPC1 config can come as a normal xml file if its corresponding service setting is in the zip as well
                else if (entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    var tempFile = Path.GetTempFileName();
                    entry.ExtractToFile(tempFile, overwrite: true);
                    xmlFilesToImport.Add(new FileRequestInfo(entry.FullName, File.OpenRead(tempFile)));
                }
            }
        }
        
        jsonFilesToImport.AddRange(files.Where(f => f.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)));
    

        var importedCpc1XmlFiles = new Dictionary<Guid, string>();
        // save all cpc1-xml files we are about to import for later re-use in the new ExternalConnectivity instance
        foreach (var file in xmlFilesToImport)
        {
            try
            {
                //get the id from the xml file name
                var component = file.FileName; //MachineConfiguration-Cpc1-{id}.xml
                var machineConfigurationCpc1 = "MachineConfiguration-Cpc1-";
                var id = component.Substring(machineConfigurationCpc1.Length, component.Length - 4 - machineConfigurationCpc1.Length);
                
                // get a new xml path using the service id
                var newConfigFilePath = storagePathProvider.GetPathForFile("MachineConfiguration.xml", "ExternalServices", "MachineManagerCpc1", id);
                
                await using (var stream = file.FileStream)
                await using (var fileStream = File.Create(newConfigFilePath))
                {
                    await stream.CopyToAsync(fileStream);

                    try
                    {
                        Guid serviceId = Guid.Parse(id);

                        // save a map from the service id to the new config path to fix up the the ServiceConfigs later
                        importedCpc1XmlFiles[serviceId] = newConfigFilePath;
                    }
                    catch
                    {
                        if (Log.CheckLogLevel(LogLevel.Information))
                        {
                            Log.Write(LogLevel.Information, "Importing CPC1 config file: could not parse id as guid: {0}", id);
                            Log.Write(LogLevel.Information, "- xml path in settings might be wrong if export was made from another machine or user.");
                        }
                    }
                }
            }
            catch 
            {
                
            }
        }
        
        foreach (var file in jsonFilesToImport)
        {
            try
            {
                if (file.FileName.StartsWith("ISettingsContainer-", StringComparison.OrdinalIgnoreCase))
                    if (await TryImportSettingsAsync(file))
                        continue;

                if (file.FileName.StartsWith("ProcessMetadataService", StringComparison.OrdinalIgnoreCase))
                    if (await TryImportMetadataSettingsAsync(file))
                        continue;

                if (file.FileName.StartsWith("IExternalService-", StringComparison.OrdinalIgnoreCase))
                    await TryImportExternalServiceAsync(notificationService, externalConnectivity, file, importedCpc1XmlFiles);
            }
            finally
            {   
                file.FileStream?.Dispose();
            }
        }
    }

    /// <summary>
    ///     Imports metadata preset settings from a staged export file.
    /// </summary>
    /// <param name="file">Import file wrapped in a FileRequestInfo instance.</param>
    /// <returns>True on success, otherwise False.</returns>
    private async Task<bool> TryImportMetadataSettingsAsync(FileRequestInfo file)
    {
        try
        {
            using var memoryStream = new MemoryStream();
            await file.FileStream.CopyToAsync(memoryStream);
            file.FileStream.Position = 0;
            memoryStream.Position = 0;

            var fileContent = JsonSerializer.Deserialize<List<ProcessMetadataPreset>>(memoryStream);
            Dictionary<string, string> setKeys = new Dictionary<string, string>();

            if (fileContent is not null)
            {
                foreach (var preset in fileContent)
                {
                    var existing = metadataService.GetPreset(preset.ProcessId);
                    if (existing == null)
                        if (preset.ProcessId == null || setKeys.TryAdd(preset.ProcessId, ""))
                            metadataService.SavePreset(preset);
                }
            }

            return true;
        }
        catch (Exception e)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
                Log.Write(LogLevel.Error, "Importing metadata presets failed: {0}", e.Message);
        }

        return false;
    }

    /// <summary>
    ///     Imports general settings from a staged export file.
    /// </summary>
    /// <param name="file">Import file wrapped in a FileRequestInfo instance.</param>
    /// <returns>True on success, otherwise False.</returns>
    private async Task<bool> TryImportSettingsAsync(FileRequestInfo file)
    {
        try
        {
            // Just making sure the stream is at the beginning
            using var memoryStream = new MemoryStream();
            await file.FileStream.CopyToAsync(memoryStream);
            file.FileStream.Position = 0;
            memoryStream.Position = 0;

            //Decrypt the stream before deserializing it
            (byte[] IV, byte[] Key) encryptionParameters = GetEncryptionParameters();
            using var decryptStream =
                EncryptedFile.ReadStream(memoryStream, encryptionParameters.IV, encryptionParameters.Key);
            using var reader = new StreamReader(decryptStream);
            var data = (await reader.ReadToEndAsync()).Trim('\0');

            if (file.FileName.Contains("CustomerInformation", StringComparison.OrdinalIgnoreCase) &&
                TryImportSettings<CustomerInformation>(data))
                return true;

            if (file.FileName.Contains("UserPreferences", StringComparison.OrdinalIgnoreCase) &&
                TryImportSettings<UserPreferences>(data))
                return true;

            if (file.FileName.Contains("ReportSettings", StringComparison.OrdinalIgnoreCase) &&
                TryImportSettings<ReportSettings>(data))
                return true;

            if (file.FileName.Contains("ExternalConnectivitySettings", StringComparison.OrdinalIgnoreCase) &&
                TryImportExternalConnectivitySettings(data))
                return true;
            
            if (file.FileName.Contains("ToolsMachineSettings", StringComparison.OrdinalIgnoreCase) &&
                TryImportSettings<ToolsMachineSettings>(data))
                return true;
        }
        catch (Exception ex)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
                Log.Write(LogLevel.Error, "Importing settings failed: {0}", ex.Message);
        }

        return false;
    }

    /// <summary>
    ///     Imports a serialized external service configuration from a backup file.
    /// </summary>
    /// <param name="notificationService">User notification service.</param>
    /// <param name="externalConnectivity">External connectivity backend service.</param>
    /// <param name="file">Import file wrapped in a FileRequestInfo instance.</param>
    /// <param name="importedCpc1XmlFiles">Map of the imported cpc1 xml files with service ids as keys with their import path as values</param> <remarks>This is only relevant for imports with zip files</remarks>
    /// <returns>True on success, otherwise False.</returns>
    private async Task<bool> TryImportExternalServiceAsync(INotificationService notificationService,
        IExternalConnectivity externalConnectivity, FileRequestInfo file, Dictionary<Guid, string>? importedCpc1XmlFiles = null)
    {
        try
        {
            await using var stream = file.FileStream;
            var importConfig = await JsonSerializer.DeserializeAsync<ServiceConfig>(stream);
            if (importConfig == null)
            {
                notificationService.Notify(null, "Invalid format",
                    $"Could not import configuration from file {file.FileName}.");
                return false;
            }

            //Is service specific settings type known?
            if (SpecificServiceConfigMap.ServiceConfigTypeMap.TryGetValue(importConfig.ServiceType,
                    out var type))
            {
                //when we hit this point the SpecificSettings property is of type JsonElement, so we need to deserialize the element into the known type
                importConfig.SpecificConfig = JsonSerializer.Deserialize(
                    JsonSerializer.Serialize(importConfig.SpecificConfig), type)!;

                //if it's a cpc1 setting and we have a map of cpc1 xml files and this service id is in it
                //then we need to fix up the path to the xml file
                if (importConfig.SpecificConfig is MachineManagerCpc1Settings cpc1Settings 
                    && importedCpc1XmlFiles != null 
                    && importedCpc1XmlFiles.TryGetValue(importConfig.ServiceId, out var newPath))
                {
                    cpc1Settings.ConfigurationXmlFilePath = newPath;       
                }
            }

            var replace = false;
            if (settingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs
                    .ContainsKey(importConfig.ServiceId.ToString()))
            {
                replace = await notificationService.NotifyRequestBoolAsync(null, null, "Duplicate service",
                    "An external service with the same ID already exists. Do you want to overwrite it?", NotificationPriority.Info, "Button_Overwrite", "Button_Cancel");

                if (!replace) return false;
            }

            externalConnectivity.AddServiceFromConfig(importConfig, replace);
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }
    
    private (byte[] IV, byte[] Key) GetEncryptionParameters()
    {
        byte[] IV = ConfigurationHelper.GetSeed(0, 16, "<encryption-seed-placeholder>");
        byte[] Key = ConfigurationHelper.GetSeed(0, 32, "<encryption-seed-placeholder>");
        return (IV, Key);
    }

    private async Task<string?> ExportSettingsContainer<T>() where T : ISettingsContainer, new()
    {
        var fileName = typeof(T)?.Name ?? "unknown";
        var tempPath = storagePathProvider.GetTempPathForFile($"ISettingsContainer-{fileName}-configuration.json");
        await using var fs = File.Create(tempPath);

        var settings = settingsManager.GetSettings<T>();
        (byte[] IV, byte[] Key) encryptionParameters = GetEncryptionParameters();
        using (CryptoStream cryptoStream =
               EncryptedFile.OpenStreamForWrite(fs, encryptionParameters.IV, encryptionParameters.Key))
        {
            JsonSerializer.Serialize(cryptoStream, settings);
            await cryptoStream.FlushAsync();
            cryptoStream.Close();
        }

        return tempPath;
    }
    
    private bool TryImportExternalConnectivitySettings(string json)
    {
        try
        {
            var deserialized = JsonSerializer.Deserialize<ExternalConnectivitySettings>(json);
            if (deserialized == null) return false;

            var settings = settingsManager.GetSettings<ExternalConnectivitySettings>();
            settings.IsMachineConnectivityEnabled = deserialized.IsMachineConnectivityEnabled;
            settings.IsAutoConnectEnabled = deserialized.IsAutoConnectEnabled;
            settings.IsExternalServiceWatchdogEnabled = deserialized.IsExternalServiceWatchdogEnabled;
            settings.PreRecordingBufferLength = deserialized.PreRecordingBufferLength;
            settings.ExternalServiceWatchdogInterval = deserialized.ExternalServiceWatchdogInterval;
            settingsManager.SaveSettings(settings);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Re-usable method to deserialize settings and apply matching properties
    private bool TryImportSettings<T>(string json) where T : ISettingsContainer, new()
    {
        try
        {
            var deserialized = JsonSerializer.Deserialize<T>(json);
            var current = settingsManager.GetSettings<T>();

            foreach (var prop in current.GetType().GetProperties())
            {
                var value = deserialized?.GetType()?.GetProperty(prop.Name)?.GetValue(deserialized);
                if (value != null && prop.CanWrite)
                    prop.SetValue(current, value);
            }

            settingsManager.SaveSettings(current);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
