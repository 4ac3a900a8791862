using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Localization;
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Localization
{
    public static class UnitHelper
    {
        public static LengthUnit CurrentLengthUnit { get; set; }

        /// <summary>
        /// Converts length from SI (millimeter) into length in current unit.
        /// </summary>
        /// <param name="length">Length in SI/millimeter.</param>
        /// <returns>Length in application/inch or millimeter.</returns>
        public static double GetUILength(double length)
        {
            return CurrentLengthUnit switch
            {
                LengthUnit.mm => length,
                LengthUnit.inch => length / 25.4,
                _ => Double.NaN,
            };
        }

        /// <summary>
        /// Retrieves a length string with value converted from SI (millimeter) into current unit.
        /// </summary>
        /// <param name="length">Length in SI/millimeter.</param>
        /// <param name="provider">CultureInfo</param>
        /// <param name="precision">Optional, defaults to 2 decimals.</param>
        /// <returns>Length in application/inch or millimeter</returns>
        public static string GetUILengthString(double length, IFormatProvider provider, int precision = 2)
        {
            // Limit the precision to at most 15 decimals.
            if (precision > 15)
            {
                precision = 15;
            }

            // Inch values are converted from the millimeter value rounded to the given precision,
            // i.e. 2 decimals to inch (always 4 decimals):
            // Example: 0,504 in => 12,8016 mm => 12,80 mm => 0,5039 in
            // Example: 0,508 in => 12,9032 mm => 12,90 mm => 0,5079 in
            int decimalsToShow = Math.Max(0, precision); // millimeters always display number of decimals given.
            int decimalsToRound = Math.Max(0, precision + 2); // inch displays 2 decimals more than the given precision.

            return CurrentLengthUnit switch
            {
                LengthUnit.mm => GetUILength(length).ToString($"F{decimalsToShow}", provider),
                LengthUnit.inch => GetUILength(Math.Round(length, decimalsToShow)).ToString($"F{decimalsToRound}", provider),
                _ => String.Empty,
            };
        }

        public static string GetLengthUnit(ILocalizer languageResources)
        {
            return (String)languageResources[CurrentLengthUnit.GetDescription()];
        }

        public static string LengthUnitKey => CurrentLengthUnit.GetDescription();

        public static TemperatureUnit CurrentTemperatureUnit { get; set; }

        /// <summary>
        /// Converts temperature from SI (Celsius) into temperature in current unit.
        /// </summary>
        /// <param name="temperature">Temperature in SI/Celsius.</param>
        /// <returns>Temperature in current application/Celsius or fahrenheit.</returns>
        public static double GetUITemperature(double temperature)
        {
            return CurrentTemperatureUnit switch
            {
                TemperatureUnit.Celsius => temperature,
                TemperatureUnit.Fahrenheit => temperature * 9.0 / 5.0 + 32,
                _ => Double.NaN,
            };
        }

        public static string GetTemperatureUnit(ILocalizer languageResources)
        {
            return (String)languageResources[CurrentTemperatureUnit.GetDescription()];
        }

        public static string TemperatureUnitKey => CurrentTemperatureUnit.GetDescription();

        /// <summary>
        /// Converts temperature from current user unit temperature into SI (Celsius).
        /// </summary>
        /// <param name="temperature">Temperature in current application/Celsius or fahrenheit.</param>
        /// <returns>Temperature in SI/Celsius.</returns>
        public static double EnsureCelsius(double temperature)
        {
            return CurrentTemperatureUnit switch
            {
                TemperatureUnit.Celsius => temperature,
                TemperatureUnit.Fahrenheit => (temperature - 32) * 5.0 / 9.0,
                _ => Double.NaN,
            };
        }
    }
}
