/*
 * Holds string constants for styling: CSS custom property names (the _VAR and _var members), hex
 * colour codes (_HEX) and comma-separated RGB triples (_RGB), plus IncludeVarString, which wraps a
 * property name so it can be used in a style value. Most members are get-only auto-properties set
 * once. The expression-bodied aliases instead read another member on each access.
 */
using Microsoft.AspNetCore.Components;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components;

public static class Color
{

    /// <summary>
    /// Concatenates the input as is, with no check for the leading dashes. For example,
    /// IncludeVarString(ocean_VAR) returns "var(--sc-ocean)".
    /// </summary>
    public static string IncludeVarString(string str)
    {
        return "var(" + str + ")";
    }
    public static string sc_LightGray_HEX { get; } = "#aba59f";
    public static string sc_DarkGray_HEX { get; } = "#727272";
    public static string YellowEldatix_HEX { get; } = "#fff200";
    public static string YellowEldatix_VAR { get; } = "--sc-eldatixMitedorPrimaryYellow";
    public static string RedEldatix_VAR { get; } = "--sc-eldatixMitedorPrimaryRed";
    public static string blu_da_bu_di_VAR { get; } = "--sc-blu_da_bu_di";
    public static string orangeish_VAR { get; } = "--sc-orangeish";
    public static string fukishia_VAR { get; } = "--sc-fukishia";
    public static string frosty_Lichens_VAR { get; } = "--sc-frosty_Lichens";
    public static string ocean_VAR { get; } = "--sc-ocean";
    public static string greenish_VAR { get; } = "--sc-greenish";

    public static string purpleish_VAR { get; } = "--sc-purpleish";

    public static string primary_VAR { get; } = "--bs-primary";
    /// <summary>
    /// Expression-bodied, so it always returns whatever gray_800_VAR holds. dark_VAR chains through
    /// it, so both yield "--bs-gray-800", and light_VAR yields "--bs-gray-100".
    /// </summary>
    public static string gray_dark_VAR => gray_800_VAR;
    public static string green_VAR { get; } = "--bs-green";
    public static string yellow_VAR { get; } = "--bs-yellow";

    public static string teal_VAR { get; } = "--bs-teal";
    public static string red_VAR { get; } = "--bs-red";
    public static string indigo_VAR { get; } = "--bs-indigo";
    public static string gray_100_VAR { get; } = "--bs-gray-100";
    public static string gray_200_VAR { get; } = "--bs-gray-200";
    public static string gray_300_VAR { get; } = "--bs-gray-300";
    public static string gray_400_VAR { get; } = "--bs-gray-400";
    public static string gray_500_VAR { get; } = "--bs-gray-500";
    public static string gray_600_VAR { get; } = "--bs-gray-600";
    public static string gray_700_VAR { get; } = "--bs-gray-700";
    public static string gray_800_VAR { get; } = "--bs-gray-800";
    public static string gray_900_VAR { get; } = "--bs-gray-900";
    public static string dark_VAR => gray_dark_VAR;
    public static string light_VAR => gray_100_VAR;

    // HEX VALUES BASED ON VARIABLES
    public static string gray_100_HEX { get; } = "#f8f9fa";
    public static string gray_200_HEX { get; } = "#f8f9fa";
    public static string gray_300_HEX { get; } = "#b1b0af";
    public static string gray_400_HEX { get; } = "#81807e";
    public static string gray_500_HEX { get; } = "#727170";
    public static string gray_600_HEX { get; } = "#4d4d4c";
    public static string gray_700_HEX { get; } = "#31302f";
    public static string gray_800_HEX { get; } = "#2a2928";
    public static string gray_900_HEX { get; } = "#181716";
    /// <summary>
    /// This alias chain mirrors the _VAR one: dark_HEX reads gray_dark_HEX, which reads
    /// gray_800_HEX, so both return "#2a2928".
    /// </summary>
    public static string gray_dark_HEX => gray_800_HEX;
    public static string dark_HEX => gray_dark_HEX;
    public static string light_HEX => gray_100_HEX;

    public static string eldatixBlack_VAR { get; } = "--sc-eldatixMitedorSecondaryBlack";
    public static string eldatixRed_VAR { get; } = "--sc-eldatixMitedorPrimaryRed";

    /// <summary>
    /// These hold the same property names as ocean_VAR, orangeish_VAR, fukishia_VAR and
    /// blu_da_bu_di_VAR, but as separate literals, so editing one set does not change the other.
    /// </summary>
    public static string finish_var { get; } = "--sc-ocean";
    public static string vibration_var { get; } = "--sc-orangeish";
    public static string load_var { get; } = "--sc-fukishia";
    public static string temperature_var { get; } = "--sc-blu_da_bu_di";

    /// <summary>
    /// The triples have no rgb( ) wrapper, so they can be interpolated into rgb(...) or into
    /// rgba(..., alpha) with an opacity added.
    /// </summary>
    public static string finish_RGB { get; } = "48, 206, 191";
    public static string vibration_RGB { get; } = "254, 128, 12";
    public static string load_RGB { get; } = "233, 30, 99";
    public static string temperature_RGB { get; } = "33, 150, 243";



}
