/*
 * Builds preview series from a recorded data model, returned as lists of doubles keyed by name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Recording;

public interface IRecordPreviewGenerator
{
    Task<Dictionary<string, List<double>>> GeneratePreviewSeriesAsync(BrameNiaDataModel dataModel);
}
