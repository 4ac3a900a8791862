/*
 * Flattens process, tool and system metadata into one immutable export record, copying each value
 * at construction. Most process fields carry a MetadataKey naming a key for that field, while the
 * times, cut length, tool and software fields carry none. The tool serial number is the only value
 * transformed, through a function the caller supplies.
 */
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class ExportMetaData
{
    /// <summary>
    /// Arguments are used without null checks, so a null process, tool, system or function throws
    /// NullReferenceException.
    /// </summary>
    public ExportMetaData(ProcessMetadata process, ToolMetadata tool, SystemMetadata system, Func<string, string> convertSerialNumberToDisplayFunction)
    {
        StartTime = process.StartTime;
        EndTime = process.EndTime;
        PartNumber = process.PartNumber;
        OperationId = process.OperationId;
        BatchNumber = process.BatchNumber;
        SubOperationNumber = process.SubOperationNumber;
        InsertCode = process.InsertCode;
        CuttingHead = process.CuttingHead;
        ProgramName = process.ProgramName;
        Company = process.Company;
        Location = process.Location;
        MachineNumber = process.MachineNumber;
        MachineName = process.MachineName;
        Material = process.Material;
        CuttingSpeed = process.CuttingSpeed;
        Feed = process.Feed;
        CuttingDepth = process.CuttingDepth;
        CutLength = process.CutLength;
        Comment = process.Comment;
        CustomerToolId = process.CustomerToolId;
        PartSerialNumber = process.PartSerialNumber;


        // Conversion happens once here; the property keeps the converted string, not the raw
        // serial number.
        ToolSerialNumber = convertSerialNumberToDisplayFunction(tool.SerialNumber);
        ToolName = tool.ToolName;

        SoftwareName = system.SoftwareName;
        SoftwareVersionString = system.SoftwareVersionString;
    }

    public DateTime? StartTime { get; }
    public DateTime? EndTime { get; }
    [MetadataKey("Metadata_ComponentId")]
    public string PartNumber { get; }
    [MetadataKey("Metadata_OperationIdLabel")]
    public string OperationId { get; }
    [MetadataKey("Metadata_BatchNo")]
    public string BatchNumber { get; }
    [MetadataKey("Metadata_ComponentSerialNumber")]
    public string PartSerialNumber { get; }
    [MetadataKey("SubOperationNumber")]
    public int? SubOperationNumber { get; }
    [MetadataKey("Metadata_InsertLabel")]
    public string InsertCode { get; }
    [MetadataKey("Metadata_CuttingHeadLabel")]
    public string CuttingHead { get; }
    [MetadataKey("Metadata_ProgramNameLabel")]
    public string ProgramName { get; }
    [MetadataKey("Common_Company")]
    public string Company { get; }
    [MetadataKey("Metadata_Location")]
    public string Location { get; }
    [MetadataKey("Metadata_MachineNumber")]
    public string MachineNumber { get; }
    [MetadataKey("Metadata_MachineName")]
    public string MachineName { get; }
    [MetadataKey("Metadata_MaterialLabel")]
    public string Material { get; }
    [MetadataKey("Metadata_CuttingSpeedLabel")]
    public string CuttingSpeed { get; }
    [MetadataKey("Metadata_FeedLabel")]
    public string Feed { get; }
    [MetadataKey("Metadata_CuttingDepthLabel")]
    public string CuttingDepth { get; }
    /// <summary>
    /// Unlike the neighbouring process fields, CutLength has no MetadataKey, so code that selects
    /// properties by that attribute will not find it.
    /// </summary>
    public string CutLength { get; }
    [MetadataKey("Metadata_Description")]
    public string Comment { get; }
    /// <summary>
    /// Nullable, so a missing tool id stays null rather than becoming zero.
    /// </summary>
    [MetadataKey("CNC_Tool_number")]
    public int? CustomerToolId { get; }
    public string ToolSerialNumber { get; }
    public string ToolName { get; }
    public string SoftwareName { get; }
    public string SoftwareVersionString { get; }

    /// <summary>
    /// Nested attribute, allowed once per property and not inherited by overriding properties; it
    /// only stores the key string passed to it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public sealed class MetadataKeyAttribute : Attribute
    {
        public string Name { get; }
        public MetadataKeyAttribute(string name)
        {
            Name = name;
        }
    }
}
