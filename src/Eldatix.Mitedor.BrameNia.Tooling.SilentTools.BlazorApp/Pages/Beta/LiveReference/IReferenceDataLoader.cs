/*
 * Contract that loads reference results for the given data type ids from a recording, with
 * optional cancellation.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference
{
    public interface IReferenceDataLoader
    {
        Task<List<ReferenceDataResult>> LoadReferenceDataAsync(RecordingIndex recording, IEnumerable<string> dataTypeIds, CancellationToken cancellationToken = default);
    }
}
