/*
 * Declares a flags enum of app features, each tagged with an attribute holding a display name and,
 * for Export and CncSupport, a license feature name and localization keys; a static reflection
 * lookup maps a license feature name back to its enum member.
 */
using System;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.ClientBackend;

/// <summary>
/// Each member is a separate bit, so features can be combined in one value.
/// </summary>
[Flags]
public enum AppFeature
{
    [AppFeature(Name = "Site tool")]
    Site = 1 << 0,

    [AppFeature(Name = "Demo tool")]
    Demo = 1 << 1,

    [AppFeature(Name = "ModuleEx")]
    ModuleEx = 1 << 2,

    [AppFeature(Name = "SimulEx")]
    SimulEx = 1 << 3,

    [AppFeature(Name = "Export", LicenseFeatureName = "Mazak.ExportData", TextKeyPhraseName = "LicenseFeature_Export", LocalizationProviderName = "BrameNiaClientBackend")]
    Export = 1 << 4,

    [AppFeature(Name = "Cnc support", LicenseFeatureName = "Mazak.CncSupport", TextKeyPhraseName = "LicenseFeature_CncSupport", LocalizationProviderName = "BrameNiaClientBackend")]
    CncSupport = 1 << 5,
}

public class AppFeatureAttribute : Attribute
{
    public string Name { get; set; }

    public string LicenseFeatureName { get; set; }

    public string? TextKeyPhraseName { get; set; }

    public string? LocalizationProviderName { get; set; }

    public static AppFeature? FromLicenseFeatureName(string licenseFeatureName)
    {
        // Members come in ascending value order, so the first match wins; a null argument matches
        // Site, whose LicenseFeatureName is unset.
        foreach (AppFeature flag in Enum.GetValues<AppFeature>())
        {
            // For these single-bit members, ToString yields the member name, which locates the
            // field carrying the attribute.
            if (flag.GetType().GetField(flag.ToString())?.GetCustomAttributes(false).OfType<AppFeatureAttribute>().FirstOrDefault() is AppFeatureAttribute attribute)
            {
                if (attribute.LicenseFeatureName == licenseFeatureName)
                {
                    return flag;
                }
            }
        }

        // Returns null when no member's license name equals the input exactly.
        return default(AppFeature?);
    }
}
