/*
 * Length units, pinned to values 0 and 1, each tagged with a Description string.
 */
using System.ComponentModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Localization;

public enum LengthUnit
{
    [Description("Unit_Millimeter")] mm = 0,
    [Description("Unit_Inch")] inch = 1,
}
