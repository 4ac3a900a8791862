/*
 * Axis kind. XmlEnum makes XML serialization write Linear as "0" and Rotary as "1".
 */
using System;
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification
{
    [Serializable]
    public enum AxisType
    {
        [XmlEnum("0")]
        Linear,
        [XmlEnum("1")]
        Rotary,
    }
}
