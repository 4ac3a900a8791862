/*
 * Maps a ToMachineAuxConfiguration XML element to an auxiliary entry's description, index, name
 * and double-valued bounds, plus a memory offset held only in code.
 */
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "ToMachineAuxConfiguration")]
    public class ToMachineAuxConfigurationCpc2
    {
        [XmlElement(ElementName = "Description")]
        public string Description
        { get; set; }

        [XmlElement(ElementName = "Index")]
        public int Index
        { get; set; }

        [XmlElement(ElementName = "Name")]
        public string Name
        { get; set; }

        [XmlElement(ElementName = "MaxValue")]
        public double MaxValue
        { get; set; }

        [XmlElement(ElementName = "MinValue")]
        public double MinValue
        { get; set; }

        /// <summary>
        /// MemoryOffset is excluded from XML, so it remains 0 after deserialization until code
        /// assigns an offset.
        /// </summary>
        [XmlIgnore]
        public int MemoryOffset
        { get; set; }
    }
}
