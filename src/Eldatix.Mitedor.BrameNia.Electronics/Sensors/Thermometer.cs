using Eldatix.Mitedor.Common.Processing;
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors
{
    // https://www.vishay.com/doc?29051
    // Wysterstone bridge
    // V = 3.3V
    // V(out)   = A/(A+B) * V 
    //      A = 2R1(R2+R3)
    //      B = (R1+R2)(R1+R3)
    /// <summary>
    /// Thermometer sensor data containing raw data and then both converted to resistance and covered values to temperature
    /// </summary>
    public class Thermometer : SingleChannelSensor
    {

        #region Constants
        // 10k thermistor values.
        private static readonly double[] _temperatureLookupTable = new double[] { 125, 120, 115, 110, 105, 100, 95, 90, 85, 80, 75, 70, 65, 60, 55, 50, 45, 40, 35, 30, 25, 20, 15, 10, 5, 0, -5, -10, -15, -20, -25, -30, -35, -40 };
        private static readonly double[] _resistanceLookupTable = new double[] { 338.7, 386.6, 442.6, 508.8, 585.8, 677.3, 786.0, 915.4, 1070, 1256, 1481, 1753, 2084, 2490, 2989, 3606, 4372, 5330, 6535, 8059, 10000, 12490, 15700, 19870, 25340, 32560, 42160, 55050, 72500, 96360, 129300, 175200, 239900, 332100 }; 
        #endregion

        #region Properties
        /// <summary>
        /// Data containing the values of the resistance lookup table. The indexes contains the indexes containing the same temperature 
        /// in TemperatureLookupDataSource.
        /// </summary>
        public DataSource<double[]> ResistanceLookupTableDataSource { get; } = new();
        
        /// <summary>
        /// Data containing the values of the temperature lookup table. The indexes contains the indexes containing the same resistance 
        /// in ResistanceLookupDataSource.
        /// </summary>
        public DataSource<double[]> TemperatureLookupTableDataSource { get; } = new();

        public ISingleDataSource<double> Resistance { get; }

        public ISingleDataSource<double> OutputConverted { get; }

        public override double Output =>OutputConverted.Output; 
        #endregion

        /// <summary>
        /// Initialization of members in class
        /// </summary>
        public Thermometer():base(new Guid(SensorDataTypeIds.TemperatureRawGuid))
        {
            Resistance = new SingleProcessingUnit<double, double>(Channel, ConvertToResistance);
            ResistanceLookupTableDataSource.AddData(_resistanceLookupTable);
            TemperatureLookupTableDataSource.AddData(_temperatureLookupTable);
            OutputConverted = new LookupTable(ResistanceLookupTableDataSource, TemperatureLookupTableDataSource, Resistance);
        }
        /// <summary>
        /// Initialization of members in class
        /// </summary>
        public Thermometer(double[] resistanceLookupTable, double[] temperatureLookupTable) : base(new Guid(SensorDataTypeIds.TemperatureRawGuid))
        {
            Resistance = new SingleProcessingUnit<double, double>(Channel, ConvertToResistance);
            ResistanceLookupTableDataSource.AddData(resistanceLookupTable);
            TemperatureLookupTableDataSource.AddData(temperatureLookupTable);
            OutputConverted = new LookupTable(ResistanceLookupTableDataSource, TemperatureLookupTableDataSource, Resistance);
        }

        //
        // In hardware the resistance is a wheatstone bridge and given the equations noted above, and considering that R1 = 100kOhm and
        // considering R2 and R3 as the thermistor, then when the thermistor is equal in resistance to the resistor in the wheatstone the
        // output is 0 and vice versa. To get the resistance (ADC value) to a value then the equation 
        // R2 = 510 * (3.3 / (ADC value * 3.3/4095) - 1)
        // can be used.
        //
        private static double ConvertToResistance(double rawSample) => 
            (3.3 / (rawSample / 4095.0 * 3.3) - 1) * 510.0;
    }
}
