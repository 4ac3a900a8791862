/*
 * Turns a PointOfInterest into flat, text-friendly properties for export: the timestamp in
 * seconds, the source enum as text, the name, the description, an optional data series name and
 * the comments joined into one string. For process-status points and automatically detected
 * points, the name is replaced by a text looked up through the optional localizer. Process-status
 * points also get the raw text key as their name when no localizer is given.
 */
using System.Collections.Generic;
using System.Text;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class ExportPointOfInterest
{
    public ExportPointOfInterest(PointOfInterest pointOfInterest, string? dataSeriesName = null, ILocalizer? languageResource = null)
    {
        // A point without a timestamp exports as 0 seconds.
        Timestamp = pointOfInterest.Timestamp?.TotalSeconds ?? 0;
        Source = pointOfInterest.Source.ToString()!;
        Name = pointOfInterest.Name;
        if(pointOfInterest.Source == PointOfInterestSource.ProcessStatus)
        {
        // A null TypeId is passed on as its type's default value, so the key lookup still runs.
        var textKey = ClientBackend.ProcessStatus.StatusPointOfInterestGuids.GetTextKey(pointOfInterest.TypeId.GetValueOrDefault());
            if (languageResource is not null )
            {
                Name = languageResource[textKey];
            }
            else
            {
                Name = textKey;
            }
        }
        else if (pointOfInterest.Source == PointOfInterestSource.DetectedAutomaticallyLive || pointOfInterest.Source == PointOfInterestSource.DetectedAutomaticallyAfter)
        {
            if (languageResource is not null)
            {
                // Detected points keep their original Name when either the localizer or the TypeId
                // is missing.
                if(pointOfInterest.TypeId != null)
                  Name = languageResource[ ToolingPointOfInterestGuids.PointOfInterestKeyPhrase[pointOfInterest.TypeId.Value]];
            }
        }
           
        
        Description = pointOfInterest.Description;
        DataSeriesName = dataSeriesName;

        // The series name is translated only when both it and a localizer are given; otherwise the
        // raw name is kept.
        if(dataSeriesName != null)
        {
            if(languageResource != null)
            {
                DataSeriesName = languageResource[dataSeriesName];
            }
        }

        StringBuilder comments = new StringBuilder();
        foreach (var item in pointOfInterest.Comments)
        {
            // Every text gets a trailing "; ", so the comments "a" and "b" export as "a; b; ".
            comments.Append($"{item.Text}; ");
        }

        // With no comments, Comments stays null rather than an empty string.
        if (comments.Length > 0)
            Comments = comments.ToString();
    }

    public double Timestamp { get; set; }
    public string Name { get; set; }
    public string Source { get; set; }
    public string Description { get; set; }
    public string? DataSeriesName { get; set; }
    public string? Comments { get; set; }
}
