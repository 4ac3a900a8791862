/*
 * Describes one channel: Description, Index and Name map to XML under their property names, while
 * the two offsets are kept out of serialization and stay 0 until code sets them.
 */
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2
{
    public class MachineChannelConfig
    {
        public string Description { get; set; }
        public int Index { get; set; }
        public string Name { get; set; }
       
        [XmlIgnore]
        public int FromMachineOffset { get; set; }
        [XmlIgnore]
        public int ToMachineOffset { get; set; }
    }
}
