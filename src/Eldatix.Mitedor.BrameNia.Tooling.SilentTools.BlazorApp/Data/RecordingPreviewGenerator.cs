/*
 * Builds a small preview of a recording for display. It starts from a fixed list of series ids,
 * adds one more id chosen by the tool type, and keeps only the ids the data model describes. It
 * reads those series from the recording file with a point count of 500, then resamples each one
 * onto 500 evenly spaced steps across the cut's duration. It returns an empty dictionary when none
 * of the wanted series are present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class RecordingPreviewGenerator : IRecordPreviewGenerator
{
    private static readonly List<string> wantedSeries = ["1ac34e66-f39d-43a8-b4b9-6459eb3ebc63", "ef45eeef-d42c-47a2-abf9-111f337904c2"];

    public async Task<Dictionary<string, List<double>>> GeneratePreviewSeriesAsync(BrameNiaDataModel dataModel)
    {
        ArgumentNullException.ThrowIfNull(dataModel, nameof(dataModel));
        ArgumentException.ThrowIfNullOrWhiteSpace(dataModel.FilePath);

        // Works on a copy so the Insert calls below never change the shared static list between
        // calls.
        var seriesToLoad = new List<string>(wantedSeries);
        if (dataModel.Tool.ToolTypeId == Guid.Parse("7e0ccbab-011c-4635-99ae-3417c40a6bdb"))
        {
            seriesToLoad.Insert(0, "0a579244-3b90-41db-a99d-f8e049c76f19");
        }
        else if (dataModel.Tool.ToolTypeId == Guid.Parse("ddccd7cf-a847-4b54-b228-a572166871d7"))
        {
            seriesToLoad.Insert(0, "0a579244-3b90-41db-a99d-f8e049c76f20");
        }

        var availableGraphs = dataModel.DataDescriptions.Select(d => d.DataTypeId.ToString());
        // Intersect keeps the order of seriesToLoad and drops duplicates, so a tool-specific
        // series, when present, comes first.
        var graphsToLoad = seriesToLoad.Intersect(availableGraphs).ToArray();

        if (graphsToLoad == null || graphsToLoad.Length == 0)
        {
            return new Dictionary<string, List<double>>();
        }

        var numberOfPoints = 500;
        var series = await CutFileOperations.ReadSimpleFirstSpecificFromFileAsync(dataModel.FilePath, numberOfPoints, graphsToLoad);

        // If either process time is null, the subtraction yields null and falls back to zero,
        // which triggers the fallback below.
        TimeSpan cutDuration = ((dataModel.Process.EndTime - dataModel.Process.StartTime) ?? TimeSpan.Zero);
        if (cutDuration == TimeSpan.Zero)
        {
            // Fallback duration spans from the earliest first timestamp to the latest last
            // timestamp across all loaded series.
            var startTime = series.Min(sr => sr.Value.First().Key);
            var endTime = series.Max(sr => sr.Value.Last().Key);
            cutDuration = endTime - startTime;
        }

        // Example: a 10-second cut divided by 500 points gives a 20 ms sample interval.
        var sampleInterval = cutDuration / numberOfPoints;
        var resampledData = new Dictionary<string, List<double>>();
        foreach (var serie in series)
        {
            var resampledSerie = serie.Value.ToList().ResampleSeries(sampleInterval, numberOfPoints).ToList();
            resampledData.Add(serie.Key, resampledSerie);
        }

        return resampledData;
    }
}
