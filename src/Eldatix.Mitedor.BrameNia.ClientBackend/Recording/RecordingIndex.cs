/*
 * Describes one recording as a LiteDB document: file path, name, timing, tags and optional
 * machining metadata about part, tool and reference model. Its preview is kept in a separate
 * collection.
 */
using System;
using System.Collections.Generic;
using LiteDB;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Recording;

public class RecordingIndex
{
    public LiteDB.ObjectId Id { get; set; }
    public Guid? CutId { get; set; }
    public Guid? PurposeId { get; set; }
    public string Path { get; set; }
    public string Name { get; set; }
    public DateTime? CreationTime { get; set; }
    public TimeSpan? Duration { get; set; }
    /// <summary>
    /// LiteDB stores only the preview's Id here, pointing into the Previews collection; queries
    /// must Include this reference or the loaded preview carries only its Id.
    /// </summary>
    [BsonRef("Previews")]
    public RecordingPreview Preview { get; set; }
    public IList<string> Tags { get; set; }
    public string MachineName { get; set; }
    public string PartNumber { get; set; }
    public string ComponentName { get; set; }
    public string OperationId { get; set; }
    public string BatchNumber { get; set; }
    public string PartSerialNumber { get; set; }
    public string CustomerToolName { get; set; }
    public string CustomerHolderName { get; set; }
    public float? ToolOverhangMm { get; set; }
    public float? ToolDiameterMm { get; set; }
    public string ToolSerialNumber { get; set; }
    public string ToolName { get; set; }
    public int? CncToolId { get; set; }
    public Guid? ReferenceDataModelId { get; set; }
    public bool? IsReference { get; set; }
}
