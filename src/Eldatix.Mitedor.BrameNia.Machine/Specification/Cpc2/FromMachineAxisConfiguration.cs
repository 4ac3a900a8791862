/*
 * XML-mapped description of one axis, with identifiers, Type and double-valued limits read from
 * elements named like the properties, while MemoryOffset is kept out of serialization and has to
 * be set in code.
 */
using System;
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2
{
    public class FromMachineAxisConfiguration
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

        [XmlElement(ElementName = "PhysicalName")]
        public string PhysicalName
        { get; set; }

        [XmlElement(ElementName = "Type")]
        public AxisType Type
        { get; set; }

        /// <summary>
        /// This property is neither read from nor written to XML, so it stays 0 after
        /// deserialization until code assigns it.
        /// </summary>
        [XmlIgnore]
        public int MemoryOffset
        { get; set; }

        [XmlElement(ElementName = "MinValue")]
        public double MinValue
        { get; set; }

        [XmlElement(ElementName = "MaxValue")]
        public double MaxValue
        { get; set; }
    }
}
