using System;
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification
{
    /// <summary>
    /// A numbered option of a machine configuration as the XML file holds it: its id and a readable description.
    /// </summary>
    [Serializable]
    public class OutputMode
    {
        [XmlElement(ElementName = "OutputId")]
        public int OutputId
        { get; set; }

        [XmlElement(ElementName = "Description")]
        public string Description
        { get; set; }
    }
}
