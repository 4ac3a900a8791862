/*
 * Output mode choice. XML serialization writes Load, Power and Torque as "0", "1" and "2".
 */
using System;
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1
{
    [Serializable]
    public enum LoadPowerTorqueOutputMode
    {
        [XmlEnum("0")]
        Load,
        [XmlEnum("1")]
        Power,
        [XmlEnum("2")]
        Torque,
    }
}
