/*
 * Holds named series of preview values as a LiteDB document that recordings reference by its Id.
 */
using System.Collections.Generic;
using LiteDB;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Recording;

public class RecordingPreview
{
    public ObjectId Id { get; set; }
    public Dictionary<string, List<double>> PreviewSeries { get; set; } = new Dictionary<string, List<double>>();
}
