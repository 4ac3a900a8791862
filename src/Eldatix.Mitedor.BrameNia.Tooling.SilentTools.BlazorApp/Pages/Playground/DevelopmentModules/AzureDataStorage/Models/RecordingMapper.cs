/*
 * Converts between the local recording index and the remote recording form, and builds blob
 * storage paths. ToRecording combines the local index's own fields with metadata read from the
 * .cut file at the index's path. PopulateFromRemote goes the other way and writes a downloaded
 * remote copy's values onto an existing local index. GetToolName supplies the partition value, and
 * GetBlobPath turns a tool name and a file name into a sanitized "tool/file" path. IsValidCutFile
 * is a standalone check on the file extension.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

/// <summary>
/// Maps from local RecordingIndex (BrameNia.ClientBackend) to RemoteRecordingIndex (Playground).
/// </summary>
internal static class RecordingMapper
{
    /// <summary>
    /// Converts a local RecordingIndex to a RemoteRecordingIndex for upload to Azure.
    /// </summary>
    public static RemoteRecordingIndex ToRecording(RecordingIndex index)
    {
        // The .cut metadata read blocks on an async call. When it yields null, every Process, Tool
        // and System field comes out null except CustomFields, which becomes an empty dictionary.
        // A missing CutId gets a fresh random Guid, a missing CreationTime becomes the current UTC
        // time, and IsReference defaults to false. GetToolName throws when neither tool name nor
        // serial number is set.
        ArgumentNullException.ThrowIfNull(index);

        // Try to get metadata from the .cut file
        BrameNiaDataModel? metadata = CutFileOperations.ReadMetadataFromFileAsync(index.Path).GetAwaiter().GetResult();

        // Map core fields from RecordingIndex
        var recording = new RemoteRecordingIndex
        {
            CutId = index.CutId?.ToString() ?? Guid.NewGuid().ToString(),
            Name = index.Name,
            ToolName = GetToolName(index),
            Description = null, // RecordingIndex doesn't have Description field
            CreationTime = index.CreationTime ?? DateTime.UtcNow,
            Duration = index.Duration,
            Tags = index.Tags?.ToList() ?? new(),
            IsReference = index.IsReference ?? false,
            ReferenceDataModelId = index.ReferenceDataModelId,
            PurposeId = index.PurposeId,

            // Process metadata from CutFileOperations metadata
            Process = new ProcessMetadata
            {
                StartTime = metadata?.Process.StartTime,
                EndTime = metadata?.Process.EndTime,
                PartNumber = metadata?.Process.PartNumber,
                OperationId = metadata?.Process.OperationId,
                BatchNumber = metadata?.Process.BatchNumber,
                SubOperationNumber = metadata?.Process.SubOperationNumber,
                InsertCode = metadata?.Process.InsertCode,
                ProgramName = metadata?.Process.ProgramName,
                Company = metadata?.Process.Company,
                Location = metadata?.Process.Location,
                MachineNumber = metadata?.Process.MachineNumber,
                MachineName = metadata?.Process.MachineName,
                Material = metadata?.Process.Material,
                CuttingSpeed = metadata?.Process.CuttingSpeed,
                Feed = metadata?.Process.Feed,
                CuttingDepth = metadata?.Process.CuttingDepth,
                CutLength = metadata?.Process.CutLength,
                Comment = metadata?.Process.Comment,
                ComponentName = metadata?.Process.ComponentName,
                CuttingHead = metadata?.Process.CuttingHead,
                CustomerToolName = metadata?.Process.CustomerToolName,
                CustomerHolderName = metadata?.Process.CustomerHolderName,
                ToolOverhangMm = metadata?.Process.ToolOverhangMm,
                ToolDiameterMm = metadata?.Process.ToolDiameterMm,
                Counter = metadata?.Process.Counter,
                CustomerToolId = metadata?.Process.CustomerToolId,
                PartSerialNumber = metadata?.Process.PartSerialNumber,
                ProcessId = metadata?.Process.ProcessId,
                CustomFields = metadata?.Process.CustomFields != null
                    ? metadata.Process.CustomFields.ToDictionary(kv => kv.Key, kv => kv.Value)
                    : new Dictionary<string, string>()
            },

            // Tool metadata from RecordingIndex + metadata
            Tool = new ToolMetadata
            {
                ToolTypeId = metadata?.Tool.ToolTypeId,
                SerialNumber = metadata?.Tool.SerialNumber,
                ProductCode = metadata?.Tool.ProductCode,
                ProductionDate = metadata?.Tool.ProductionDate,
                ToolName = metadata?.Tool.ToolName,
                RootNodeAddress = metadata?.Tool.RootNodeAddress
            },

            // System metadata from CutFileOperations metadata
            System = new SystemMetadata
            {
                SoftwareVersion = metadata?.System.SoftwareVersion?.ToNormalizedString(),
                OperatingSystem = metadata?.System.OperatingSystem,
                DeviceId = metadata?.System.DeviceId,
                SoftwareName = metadata?.System.SoftwareName,
                DeviceName = metadata?.System.DeviceName
            }
        };

        // Tags and CustomFields are new collections built from the sources, so later changes to
        // the index's tag array do not show up here.
        return recording;
    }

    /// <summary>
    /// Populates a local <see cref="RecordingIndex"/> with metadata from a freshly-downloaded remote copy,
    /// preserving local-only runtime fields such as <see cref="RecordingIndex.Path"/>.
    /// </summary>
    /// <param name="index">Local recording index to update in place.</param>
    /// <param name="remote">Remote recording to copy metadata from.</param>
    public static void PopulateFromRemote(this RecordingIndex index, RemoteRecordingIndex remote)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(remote);

        // Every field is overwritten, so a null remote value clears the local one. Fields not
        // assigned below, such as Path, keep their local values.
        index.Name = remote.Name;
        // Copied into a new array; null remote tags leave Tags null.
        index.Tags = remote.Tags?.ToArray();
        index.CreationTime = remote.CreationTime;
        index.Duration = remote.Duration;
        index.IsReference = remote.IsReference;
        index.PurposeId = remote.PurposeId;
        index.ReferenceDataModelId = remote.ReferenceDataModelId;

        index.PartNumber = remote.Process.PartNumber;
        index.ComponentName = remote.Process.ComponentName;
        index.PartSerialNumber = remote.Process.PartSerialNumber;
        index.OperationId = remote.Process.OperationId;
        index.BatchNumber = remote.Process.BatchNumber;
        index.CustomerToolName = remote.Process.CustomerToolName;
        index.CustomerHolderName = remote.Process.CustomerHolderName;
        index.ToolOverhangMm = remote.Process.ToolOverhangMm;
        index.ToolDiameterMm = remote.Process.ToolDiameterMm;
        index.MachineName = remote.Process.MachineName;
        // The remote CustomerToolId is stored under the local CncToolId name.
        index.CncToolId = remote.Process.CustomerToolId;

        // Tool info extracted from .cut file's internal structure
        index.ToolSerialNumber = remote.Tool.SerialNumber;
        // ToolName is taken from the nested Tool block, not from the top-level ToolName that
        // ToRecording filled through GetToolName.
        index.ToolName = remote.Tool.ToolName;
    }

    /// <summary>
    /// Prefers the tool name and falls back to the serial number, skipping blank or whitespace
    /// values. For example, a ToolName of "  " with serial "SN1" yields "SN1".
    /// </summary>
    private static string GetToolName(RecordingIndex index)
    {
        if (!String.IsNullOrWhiteSpace(index.ToolName))
        {
            return index.ToolName;
        }

        if (!String.IsNullOrWhiteSpace(index.ToolSerialNumber))
        {
            return index.ToolSerialNumber;
        }

        // Both values blank means there is no partition value, so the conversion fails rather than
        // guessing one.
        throw new InvalidOperationException($"Recording '{index.Name}' has no ToolName or ToolSerialNumber. Cannot determine partition key.");
    }

    /// <summary>
    /// Checks only the name. The file's existence and contents are never examined.
    /// </summary>
    public static bool IsValidCutFile(string filePath)
    {
        if (String.IsNullOrWhiteSpace(filePath))
            return false;

        // The extension match ignores case, so "run.CUT" passes, while "run.cut.bak" fails because
        // its extension is ".bak".
        return Path.GetExtension(filePath).Equals(".cut", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Get the blob storage path for a recording based on tool name.
    /// </summary>
    /// <param name="toolName">The tool name from the recording</param>
    /// <param name="fileName">The original file name</param>
    /// <returns>Blob path like: ToolName_123/recording.cut</returns>
    public static string GetBlobPath(string toolName, string fileName)
    {
        // The tool name and file name are cleaned by different rules. For example, toolName "A:B"
        // with fileName "x.cut" gives "A_B/x.cut".
        string sanitizedToolName = SanitizePathSegment(toolName);
        string sanitizedFileName = SanitizeFileName(fileName);

        // The separator is always a forward slash. A '/' inside the tool name is not replaced, so
        // it adds further path levels.
        return $"{sanitizedToolName}/{sanitizedFileName}";
    }

    private static string SanitizePathSegment(string segment)
    {
        // A blank tool name puts the file under the "unknown/" folder.
        if (String.IsNullOrWhiteSpace(segment))
            return "unknown";

        // Adds the reserved Windows name characters to the platform's invalid path characters;
        // duplicates in the combined set are harmless.
        var invalid = Path.GetInvalidPathChars()
            .Concat(new[] { '\\', '<', '>', ':', '"', '|', '?', '*' });

        string sanitized = segment;
        foreach (char c in invalid)
        {
            // Each invalid character becomes '_', so the length is unchanged before trimming.
            sanitized = sanitized.Replace(c, '_');
        }

        // Trim runs after replacement, and the result is never empty because blank input returned
        // earlier.
        return sanitized.Trim();
    }

    private static string SanitizeFileName(string fileName)
    {
        // A blank name falls back to "recording.cut", so the path still ends in a .cut file.
        if (String.IsNullOrWhiteSpace(fileName))
            return "recording.cut";

        // This set depends on the platform, so the same name may be sanitized differently on
        // Windows and Linux.
        var invalid = Path.GetInvalidFileNameChars();
        string sanitized = fileName;

        foreach (char c in invalid)
        {
            sanitized = sanitized.Replace(c, '_');
        }

        // Only outer whitespace is removed; inner spaces stay in the file name.
        return sanitized.Trim();
    }
}
