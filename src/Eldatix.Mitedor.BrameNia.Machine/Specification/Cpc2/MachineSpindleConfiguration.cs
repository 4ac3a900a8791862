/*
 * Maps a MachineSpindleConfiguration XML element to a spindle's index, name, description and
 * double-valued bounds, plus two offsets held only in memory.
 */
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "MachineSpindleConfiguration")]
    public class MachineSpindleConfiguration
    {
        [XmlElement(ElementName = "Index")]
        public int Index
        { get; set; }

        [XmlElement(ElementName = "Name")]
        public string Name
        { get; set; }

        [XmlElement(ElementName = "Description")]
        public string Description
        { get; set; }

        /// <summary>
        /// These offsets are excluded from XML, so after deserialization both stay 0 until assigned
        /// in code.
        /// </summary>
        [XmlIgnore]
        public int FromMachineOffset
        { get; set; }
        [XmlIgnore]
        public int ToMachineOffset
        { get; set; }

        [XmlElement(ElementName = "MinValue")]
        public double MinValue
        { get; set; }

        [XmlElement(ElementName = "MaxValue")]
        public double MaxValue
        { get; set; }
    }
}
