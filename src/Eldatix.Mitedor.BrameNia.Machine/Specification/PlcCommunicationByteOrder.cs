/*
 * Byte order for PLC data. XML serialization stores BigEndian as "0" and LittleEndian as "1".
 */
using System;
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification
{
    [Serializable]
    public enum PlcCommunicationByteOrder
    {
        [XmlEnum("0")]
        BigEndian,
        [XmlEnum("1")]
        LittleEndian
    }
}
