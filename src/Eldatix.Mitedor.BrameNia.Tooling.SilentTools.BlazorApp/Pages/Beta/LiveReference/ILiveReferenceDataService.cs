/*
 * Contract for a disposable live data source bound to a tool. It raises events for received data,
 * in-cut auto-start and auto-stop of tracking. It returns recent history per data type over a span
 * in seconds. It also holds reference results for comparison and manages tracking with a start
 * time.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference
{
    public interface ILiveReferenceDataService : IDisposable
    {
        event EventHandler<DataReceivedEventArgs> DataReceived;
        event EventHandler<InCutAutoStartTrackingEventArgs> InCutAutoStartTracking;
        event EventHandler TrackingAutoStopped;
        Task InitializeAsync(IToolRepresentation tool);
        HistoryBatch GetDataForLastSeconds(string dataTypeId, double durationSeconds);
        bool IsStreaming { get; }
        List<LiveReferenceDataConfig> GetDataConfigurations();
        IEnumerable<ReferenceDataResult> GetReferenceData();
        bool HasReferenceData { get; }
        IToolRepresentation CurrentTool { get; }
        double StartTracking();
        void ClearTracking();
        void SetReferenceData(IEnumerable<ReferenceDataResult> results);
        void ClearReferenceData();
        /// <summary>
        /// Read-write switch, unlike the other state members, which are read-only.
        /// </summary>
        bool AutoTrackOnInCut { get; set; }
        bool IsTracking { get; }
        double TrackingStartTime { get; }
    }
}
