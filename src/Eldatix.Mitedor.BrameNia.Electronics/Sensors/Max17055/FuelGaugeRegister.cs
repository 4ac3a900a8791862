/*
 * Decodes a block of raw 16-bit readings into scaled battery quantities. The config's
 * SelectedValues list sets the order: reading i sits in bytes 2i and 2i+1 and is decoded by the
 * entry at index i. A property whose value is not in the list keeps its default of zero, false or
 * TimeSpan.Zero.
 */
using System;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Max17055
{
    public class FuelGaugeRegister
    {
        #region Properties
        public double RemainingCapacityMilliAmpHours { get; }
        public double StateOfChargePercentage { get; }
        public TimeSpan EstimatedTimeToEmpty { get; }
        public TimeSpan EstimatedTimeToFull { get; }
        public double Voltage { get; }
        public double AverageVoltage { get; }
        public double Current { get; }
        public double AverageCurrent { get; }
        public double Power { get; }
        public double AveragePower { get; }
        public double Temperature { get; }
        public double DieTemperature { get; }
        public bool IsBatteryConnected { get; }

        #endregion
        public FuelGaugeRegister(Max17055Config config, params byte[] inputBytes)
        {
            if (inputBytes.Length != config.SelectedValues.Count * 2)
                throw new ArgumentException("The number of inputBytes must be twice the size of the number of SelectedValues in config.", nameof(inputBytes));

            // A duplicate entry in SelectedValues overwrites the earlier reading for that
            // property. An entry with no case below is passed over without effect, though its two
            // bytes still count toward the length check.
            for (int i = 0; i < config.SelectedValues.Count; i++)
            {
                switch (config.SelectedValues[i])
                {
                    case Max17055RegisterValue.RemainingCapacityMilliAmpHours:
                        // The raw count is multiplied by 0.005 and divided by the config's Rsense,
                        // so raw 1000 with Rsense 0.01 gives 500.
                        RemainingCapacityMilliAmpHours = BitConverter.ToUInt16(inputBytes, i * 2) * 0.005 / config.Rsense;
                        break;
                    case Max17055RegisterValue.StateOfChargePercentage:
                        // Each count is 1/256 percent, so raw 25600 reads as 100.
                        StateOfChargePercentage = BitConverter.ToUInt16(inputBytes, i * 2) / 256.0;
                        break;
                    case Max17055RegisterValue.Voltage:
                        // The effective scale is 0.000078125 per count, so raw 51200 gives 4.0.
                        Voltage = BitConverter.ToUInt16(inputBytes, i * 2) * 0.00078125 / 10;
                        break;
                    case Max17055RegisterValue.AverageVoltage:
                        AverageVoltage = BitConverter.ToUInt16(inputBytes, i * 2) * 0.00078125 / 10;
                        break;
                    case Max17055RegisterValue.Current:
                        // This is read as a signed Int16, so raw words above 0x7FFF become
                        // negative. Raw -640 with Rsense 0.01 gives -640 * 0.0015625 / 0.01 =
                        // -100.
                        Current = BitConverter.ToInt16(inputBytes, i * 2) * 0.0015625 / config.Rsense;
                        break;
                    case Max17055RegisterValue.AverageCurrent:
                        AverageCurrent = BitConverter.ToInt16(inputBytes, i * 2) * 0.0015625 / config.Rsense;
                        break;
                    case Max17055RegisterValue.Power:
                        // This is signed at 0.0008 per count, so raw 1250 gives 1.0.
                        Power = BitConverter.ToInt16(inputBytes, i * 2) * 0.0008;
                        break;
                    case Max17055RegisterValue.AveragePower:
                        AveragePower = BitConverter.ToInt16(inputBytes, i * 2) * 0.0008;
                        break;
                    case Max17055RegisterValue.EstimatedTimeToEmpty:
                        // Each count is 5.625 seconds, so raw 640 gives 3600 seconds, one hour.
                        EstimatedTimeToEmpty = TimeSpan.FromSeconds(BitConverter.ToUInt16(inputBytes, i * 2) * 5.625);
                        break;
                    case Max17055RegisterValue.EstimatedTimeToFull:
                        EstimatedTimeToFull = TimeSpan.FromSeconds(BitConverter.ToUInt16(inputBytes, i * 2) * 5.625);
                        break;
                    case Max17055RegisterValue.DieTemperature:
                        // This is signed at 1/256 per count, so raw 6400 gives 25.0, and negative
                        // raw words give negative temperatures.
                        DieTemperature = BitConverter.ToInt16(inputBytes, i * 2) / 256.0;
                        break;
                    case Max17055RegisterValue.Temperature:
                        Temperature = BitConverter.ToInt16(inputBytes, i * 2) / 256.0;
                        break;
                    case Max17055RegisterValue.StatusRegister:
                        // Any nonzero status word counts as connected. Individual bits are not
                        // inspected.
                        IsBatteryConnected = BitConverter.ToUInt16(inputBytes, i * 2) != 0;
                        break;
                }

            }
        }
    }
}
