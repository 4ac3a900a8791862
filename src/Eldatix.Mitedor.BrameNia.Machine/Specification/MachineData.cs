/*
 * Root MachineData XML record holding manufacturer, identity and unit fields. The byte order
 * travels in XML as an OutputMode element, while code uses the typed ByteOrder property. ByteOrder
 * reads and writes through ByteOrderXml, so the two always reflect the same OutputId. The unit
 * fields are nullable, so they remain null when their elements are absent.
 */
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2;
using System;
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "MachineData")]
    public class MachineData
    {
        [XmlElement(ElementName = "InterfaceVersion")]
        public string InterfaceVersion
        { get; set; }

        [XmlElement(ElementName = "ManufacturerId")]
        public ushort ManufacturerId
        { get; set; }

        [XmlElement(ElementName = "ManufacturerName")]
        public string ManufacturerName
        { get; set; }

        [XmlElement(ElementName = "ManufacturingCountryCode")]
        public string ManufacturingCountryCode
        { get; set; }

        [XmlElement(ElementName = "ModelNumber")]
        public string ModelNumber
        { get; set; }

        [XmlElement(ElementName = "PartNumber")]
        public string PartNumber
        { get; set; }

        [XmlElement(ElementName = "SerialNumber")]
        public string SerialNumber
        { get; set; }

        [XmlElement(ElementName = "ConstructionDate")]
        public string ConstructionDate
        { get; set; }

        [XmlElement(ElementName = "MachineId")]
        public uint MachineId
        { get; set; }

        /// <summary>
        /// ByteOrder itself is not serialized; its value lives in ByteOrderXml.OutputId.
        /// </summary>
        [XmlIgnore]
        public PlcCommunicationByteOrder ByteOrder
        {
            // Any OutputId casts to the enum without error, even one with no matching member. If
            // ByteOrderXml has been set to null, this line throws a NullReferenceException.
            get { return (PlcCommunicationByteOrder)ByteOrderXml.OutputId; }
            set
            {
                ByteOrderXml.OutputId = (int)value;
                // Description is refreshed with the enum name here, but assigning ByteOrderXml
                // directly bypasses this update.
                ByteOrderXml.Description = value.ToString();
            }
        }

        [XmlElement(ElementName = "LengthUnit")]
        public int? LengthUnit
        { get; set; }

        [XmlElement(ElementName = "TemperatureUnit")]
        public int? TemperatureUnit
        { get; set; }

        [XmlElement(ElementName = "ForceUnit")]
        public int? ForceUnit
        { get; set; }

        /// <summary>
        /// Initialized so that ByteOrder can be read before any XML is loaded; XmlSerializer
        /// assigns a new instance when a ByteOrder element is present.
        /// </summary>
        [XmlElement(ElementName = "ByteOrder")]
        public OutputMode ByteOrderXml
        { get; set; } = new OutputMode() { Description = PlcCommunicationByteOrder.BigEndian.ToString(), OutputId = 0 };
    }
}
