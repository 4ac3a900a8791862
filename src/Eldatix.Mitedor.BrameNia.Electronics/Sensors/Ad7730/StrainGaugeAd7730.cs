/*
 * Defines a strain-gauge sensor type that is a multi-channel sensor tagged with the raw strain
 * data type identifier.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Ad7730
{
    public class StrainGaugeAd7730 : MultiChannelSensor
    {
        public StrainGaugeAd7730(int defaultNumberOfChannelsToInitialize)
            : base(new Guid(SensorDataTypeIds.StrainRawGuid), defaultNumberOfChannelsToInitialize) { }
        public StrainGaugeAd7730()
            : base(new Guid(SensorDataTypeIds.StrainRawGuid)) { }
    }
}
