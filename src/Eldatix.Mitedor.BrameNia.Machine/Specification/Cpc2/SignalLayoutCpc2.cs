using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2
{
    /// <summary>
    /// The CPC2 signal layout; the offsets of its signals follow from their order (MachineConfigurationCpc2.CalculateOffsets).
    /// </summary>
    [Serializable]
    public class SignalLayoutCpc2
    {
        public List<MachineChannelConfig> MachineChannelConfigurations { get; set; } = new();

        public List<MachineSpindleConfiguration> MachineSpindleConfigurations { get; set; } = new();

        public List<FromMachineAxisConfiguration> FromMachineAxesConfigurations { get; set; } = new();

        public List<ToMachineAuxConfigurationCpc2> ToMachineAuxConfigurations { get; set; } = new();

        /// <summary>
        /// When set, the machine appends a 32-bit timestamp to the data it sends.
        /// </summary>
        public TimestampConfiguration TimestampConfiguration { get; set; }
    }

    [Serializable]
    public class TimestampConfiguration
    {
        [XmlIgnore]
        public int MemoryOffset { get; set; }
    }
}
