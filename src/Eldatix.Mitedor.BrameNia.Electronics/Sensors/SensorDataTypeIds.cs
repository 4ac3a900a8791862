/*
 * Holds constant GUID strings identifying sensor data types, mostly in raw and normalized pairs,
 * plus a reverse lookup from a GUID string to its constant's name. The values are parsed with new
 * Guid elsewhere, so they must stay valid GUID text. The reverse lookup returns the first field
 * found with a matching value, so values should stay unique.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors;

public static class SensorDataTypeIds
{
    public const string TemperatureRawGuid = "13f97835-3ec6-4388-9dbd-01ba9e0242f1";
    public const string TemperatureNormalizedGuid = "84dd506d-0987-4214-93f1-4e931ff7699f";

    public const string RelativeHumidityRawGuid = "fa03d291-6366-4e99-8859-8e41c0379367";
    public const string RelativeHumidityNormalizedGuid = "43218aee-ca6b-4516-a71c-9bb88af8e7c7";

    public const string StrainRawGuid = "6c8f6ac9-2d21-4c8e-976b-2e063c390aed";
    public const string StrainNormalizedGuid = "a29bd1dd-aef4-4bc1-a4de-9b4873bd9994";

    public const string AccelerometerRawGuid = "f5781a80-5bbc-44cb-9c0a-cfec193d827c";
    public const string AccelerometerXNormalizedGuid = "609fcd1d-e694-420f-9c06-62b9af53533b";
    public const string AccelerometerYNormalizedGuid = "13046951-2b8f-4b37-b8be-398896878065";
    public const string AccelerometerZNormalizedGuid = "6ae66d93-0e78-4d04-9587-b71e7ae3efe6";

    public const string BatteryPercentageNormalizedGuid = "3b12d5fc-c4f5-418a-b991-e68a382b7e99";

    public const string PowerSupplyVoltageRawGuid = "c5daa13c-e23f-442c-ad03-acbdbe678d67";
    public const string PowerSupplyVoltageNormalizedGuid = "f461eb2c-8eb9-4232-9df0-b2b16b2a5c81";

    public const string PowerSupplyCurrentRawGuid = "df5a2620-9799-4d03-bc04-642e013c4c7e";
    public const string PowerSupplyCurrentNormalizedGuid = "8f0e181d-71e8-420f-bbd1-4678a22cf731";

    public const string BatteryAccumulatedChargeUsedRawGuid = "c2513e32-e162-47af-bc0f-2784b39169b0";

    public const string RawAdcGuid = "446d9d93-e61d-4a89-9497-f5ac1b143b7c";


    public const string ClockGuid = "1c11e712-c7b1-4557-9858-a0e43e6854ec";

    public const string ClockPeripheralsGuid = "5d69f34c-aada-480a-a9d2-7b5c60e48653";

    /// <summary>
    /// Scans every public static field by reflection; const fields are included. It compares with
    /// exact, case-sensitive string equality, so an uppercase or braced GUID finds nothing. Passing
    /// the StrainRawGuid value returns "StrainRawGuid"; no match returns null.
    /// </summary>
    public static string? GetSensorDataTypeIdName(string guid)
    {
        foreach (var item in typeof(SensorDataTypeIds).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
        {
            // GetValue(null) works because every field read here is static.
            if (item.GetValue(null)!.ToString() == guid)
            {
                return item.Name;
            }
        }
        return null;
    }
}
