/*
 * Holds seven editable percentage limits, each kept to 0–100 by a Range attribute with a localized
 * message, and checks that they are ordered. Two chains must rise strictly: FinishingMin <
 * FinishingMax < MediumMax < RoughingMax, and AcceptableMin < AcceptableMax < NotAcceptableMax.
 * The defaults (23, 55, 60, 78 and 7, 23, 98) satisfy both chains. The per-field flags mark each
 * value that sits on either side of a broken pair, so a form can highlight both fields of a
 * conflict.
 */
using System.ComponentModel.DataAnnotations;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Models { 
using Resources = ClientBackend.Localization.ValidationResources;
public class Thresholds
{
    [Range(0, 100, ErrorMessageResourceName = nameof(Resources.Value_OutOfRange), ErrorMessageResourceType = typeof(Resources))]
    public double RoughingMax { get; set; } = 78;

    [Range(0, 100, ErrorMessageResourceName = nameof(Resources.Value_OutOfRange), ErrorMessageResourceType = typeof(Resources))]
    public double MediumMax { get; set; } = 60;

    [Range(0, 100, ErrorMessageResourceName = nameof(Resources.Value_OutOfRange), ErrorMessageResourceType = typeof(Resources))]
    public double FinishingMax { get; set; } = 55;

    [Range(0, 100, ErrorMessageResourceName = nameof(Resources.Value_OutOfRange), ErrorMessageResourceType = typeof(Resources))]
    public double FinishingMin { get; set; } = 23;

    [Range(0, 100, ErrorMessageResourceName = nameof(Resources.Value_OutOfRange), ErrorMessageResourceType = typeof(Resources))]
    public double AcceptableMin { get; set; } = 7;

    [Range(0, 100, ErrorMessageResourceName = nameof(Resources.Value_OutOfRange), ErrorMessageResourceType = typeof(Resources))]
    public double AcceptableMax { get; set; } = 23;

    [Range(0, 100, ErrorMessageResourceName = nameof(Resources.Value_OutOfRange), ErrorMessageResourceType = typeof(Resources))]
    public double NotAcceptableMax { get; set; } = 98;

    /// <summary>
    /// True exactly when ValidateFinishingLimits or ValidateVibrationLimits would return false,
    /// since together the seven flags cover every pair those two methods compare.
    /// </summary>
    public bool IsInputInvalid
    {
        get
        {
            return IsRoughingMaxInvalid
                || IsMediumMaxInvalid
                || IsFinishingMaxInvalid
                || IsFinishingMinInvalid
                || IsAcceptableMinInvalid
                || IsAcceptableMaxInvalid
                || IsNotAcceptableMaxInvalid;
        }
    }

    public bool IsRoughingMaxInvalid
    {
        // Written as a negated less-than, so equal values count as invalid: with MediumMax raised
        // to 78 against RoughingMax 78, this flag and IsMediumMaxInvalid both turn true.
        get => !(MediumMax < RoughingMax);
    }

    public bool IsMediumMaxInvalid
    {
        get => !(FinishingMax < MediumMax) || !(MediumMax < RoughingMax);
    }

    public bool IsFinishingMaxInvalid
    {
        get => !(FinishingMin < FinishingMax) || !(FinishingMax < MediumMax);
    }

    public bool IsFinishingMinInvalid
    {
        get => !(FinishingMin < FinishingMax);
    }

    public bool IsAcceptableMinInvalid
    {
        get => !(AcceptableMin < AcceptableMax);
    }

    public bool IsAcceptableMaxInvalid
    {
        get => !(AcceptableMin < AcceptableMax) || !(AcceptableMax < NotAcceptableMax);
    }

    public bool IsNotAcceptableMaxInvalid
    {
        get => !(AcceptableMax < NotAcceptableMax) || !(AcceptableMax < NotAcceptableMax);
    }

    public bool ValidateFinishingLimits()
    {
        return FinishingMin < FinishingMax && FinishingMax < MediumMax && MediumMax < RoughingMax;
    }
    public bool ValidateVibrationLimits()
    {
        return AcceptableMin < AcceptableMax && AcceptableMax < NotAcceptableMax;
    }
}
}
