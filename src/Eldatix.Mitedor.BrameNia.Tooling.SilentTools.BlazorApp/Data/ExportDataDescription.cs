/*
 * Builds an export-ready copy of a data description, localizing its text and unit label when a
 * localizer is given and copying the sample period and reference time unchanged.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class ExportDataDescription
{
    public ExportDataDescription(DataDescription dataDescription, ILocalizer? languageResources = null)
    {
        UnitOfMeasurement =  dataDescription.UnitOfMeasurement;
        // Without a localizer both strings stay as stored; with one, the stored description is
        // used as the lookup key.
        if(languageResources is not null)
        {
            Description = languageResources[dataDescription.Description];
            // Only the exact labels "mm" and "°C" are replaced by the localized name of the
            // current length or temperature unit; any other unit keeps its stored label.
            if(dataDescription.UnitOfMeasurement == "mm")
            {
                UnitOfMeasurement = languageResources[UnitHelper.CurrentLengthUnit.GetDescription()];
            }
            else if(dataDescription.UnitOfMeasurement == "°C")
            {
                UnitOfMeasurement = languageResources[UnitHelper.CurrentTemperatureUnit.GetDescription()];
            }
        }
        else
        {
            Description = dataDescription.Description;
        }

        SamplePeriod = dataDescription.SamplePeriod;
        ReferenceTime = dataDescription.ReferenceTime;
    }

    public string Description { get; set; }
    public string UnitOfMeasurement { get; set; }
    public TimeSpan? SamplePeriod { get; set; }
    public DateTime? ReferenceTime { get; set; }
}
