/*
 * Builds the processing units for a power supply source. When the source is also a battery source,
 * the percentage goes through a SetBetween unit with bounds 0 and 100, and the three boolean
 * signals each go through a Distinct unit. The time remaining is exposed as it comes. Each
 * wrapping unit is registered with the base class, which names it and disposes it later. For any
 * other source, IsBatterySource stays false and every output property stays null.
 */
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public class PowerProcessing : SensorProcessing
    {
        public bool IsBatterySource { get; }

        public ISingleDataSource<double> BatteryPercentage { get; }

        public ISingleDataSource<bool> BatteryCharging { get;  }

        public ISingleDataSource<bool> ExternalPowerConnected { get; }

        public ISingleDataSource<TimeSpan> BatteryTimeRemainingEmpty { get; }
        public ISingleDataSource<bool> BatteryConnected { get; }

        public PowerProcessing(IPowerSupplySource powerSupplySource) : base(powerSupplySource)
        {
            // Callers must check IsBatterySource before reading the battery outputs, because
            // nothing is assigned to them otherwise.
            if (powerSupplySource is IBatterySource batterySource)
            {
                IsBatterySource = true;

                var batteryPercentageSetBetween = new SetBetween(batterySource.Percentage, 0, 100);

                AddProcessingUnit("batteryPercentageSetBetween", batteryPercentageSetBetween);

                BatteryPercentage = batteryPercentageSetBetween;

                var batteryChargingDistinct = new Distinct<bool>(batterySource.Charging);
                AddProcessingUnit("batteryChargingDistinct", batteryChargingDistinct);

                BatteryCharging = batteryChargingDistinct;

                var externalPowerConnectedDistinct= new Distinct<bool>(batterySource.ExternalPowerConnected);
                AddProcessingUnit("externalPowerConnectedDistinct", externalPowerConnectedDistinct);

                ExternalPowerConnected = externalPowerConnectedDistinct;

                // This source is not wrapped or registered, so Dispose here never disposes it.
                BatteryTimeRemainingEmpty = batterySource.TimeRemainingEmpty;

                var batteryConnectedDistinct = new Distinct<bool>(batterySource.BatteryConnected);
                AddProcessingUnit("batteryConnectedDistinct", batteryConnectedDistinct);

                BatteryConnected = batteryConnectedDistinct;
            }
        }
    }
}
