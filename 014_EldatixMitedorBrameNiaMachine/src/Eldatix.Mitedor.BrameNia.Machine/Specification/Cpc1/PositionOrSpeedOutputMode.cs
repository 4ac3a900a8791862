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
    }
}
