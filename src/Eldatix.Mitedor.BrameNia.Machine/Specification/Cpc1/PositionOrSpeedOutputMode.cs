using System;
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1
{
    [Serializable]
    public enum PositionOrSpeedOutputMode
    {
        [XmlEnum("0")]
        Position,
        [XmlEnum("1")]
        Speed,
        [XmlEnum("2")]
        Dual,
        // Not in a configuration: an axis whose mode the machine reports (AxesMode action).
        [XmlEnum("3")]
        Undefined,
    }
}
