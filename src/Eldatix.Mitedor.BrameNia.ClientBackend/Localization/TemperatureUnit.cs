/*
 * Temperature units, pinned to values 0 and 1, each tagged with a Description string.
 */
using System.ComponentModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Localization;

public enum TemperatureUnit
{
    [Description("Unit_Celsius")]           Celsius = 0,
    [Description("Unit_Fahrenheit")]        Fahrenheit = 1,
}
