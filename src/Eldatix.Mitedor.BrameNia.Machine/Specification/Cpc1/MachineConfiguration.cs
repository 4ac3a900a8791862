/*
 * Holds a CPC1 machine configuration read from XML and works out, from its signal layout, how many
 * bytes the areas read from and written to the machine span. Each area size is the end of the
 * signal with the highest byte offset among the signals of that area. The read area is never
 * shorter than its header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1
{
    /// <summary>
    /// A CPC1 machine configuration as read from its XML file.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Configuration")]
    public class MachineConfiguration : IMachineConfiguration
    {
        // Interface version, manufacturer id and machine id lead every packet read from the machine.
        private const int ReadHeaderSize = 8;

        /// <summary>
        /// The element names match the XML. A missing SignalLayout element leaves this null, and
        /// both area sizes are then 0.
        /// </summary>
        [XmlElement(ElementName = "MachineData")]
        public MachineData MachineData { get; set; }

        [XmlElement(ElementName = "SignalLayout")]
        public SignalLayout SignalLayout { get; set; }

        public int GetReadAreaSize()
        {
            if (SignalLayout == null)
            {
                return 0;
            }

            // The read area holds what the machine writes: acknowledgements of actions sent to it,
            // the type and value of actions it sends, and its actual feeds, positions or speeds
            // and LPT values.
            var offsets = SignalLayout.ToMachineAcknowledgedActionConfigurations.Select(c => c.AckMemoryOffset)
                .Concat(SignalLayout.FromMachineAcknowledgedActionConfigurations.SelectMany(c => new[] { c.TypeMemoryOffset, c.ValueMemoryOffset }))
                .Concat(SignalLayout.FromMachineActionConfigurations.SelectMany(c => new[] { c.TypeMemoryOffset, c.ValueMemoryOffset }))
                .Concat(SignalLayout.FromMachineActualFeedConfigurations.Select(c => c.MemoryOffset))
                .Concat(SignalLayout.FromMachineActualPositionOrSpeedConfigurations.Select(c => c.MemoryOffset))
                .Concat(SignalLayout.FromMachineActualLPTConfigurations.Select(c => c.MemoryOffset));
            // The header comes first, so a layout with no read signals, or with every offset below
            // 4, still gives 8 bytes.
            return Math.Max(ReadHeaderSize, GetAreaSize(offsets));
        }

        public int GetWriteAreaSize()
        {
            if (SignalLayout == null)
            {
                return 0;
            }

            // Mirrors the read area: acknowledgements of the machine's actions, the type and value
            // of actions sent to it, multiplicators and aux values. There is no header, so an
            // empty layout gives 0.
            var offsets = SignalLayout.FromMachineAcknowledgedActionConfigurations.Select(c => c.AckMemoryOffset)
                .Concat(SignalLayout.ToMachineAcknowledgedActionConfigurations.SelectMany(c => new[] { c.TypeMemoryOffset, c.ValueMemoryOffset }))
                .Concat(SignalLayout.ToMachineActionConfigurations.SelectMany(c => new[] { c.TypeMemoryOffset, c.ValueMemoryOffset }))
                .Concat(SignalLayout.ToMachineFeedMultiplicatorConfigurations.Select(c => c.MemoryOffset))
                .Concat(SignalLayout.ToMachineSpeedMultiplicatorConfigurations.Select(c => c.MemoryOffset))
                .Concat(SignalLayout.ToMachineAuxConfigurations.Select(c => c.MemoryOffset));
            return GetAreaSize(offsets);
        }

        // Every signal is a 32-bit value: the area ends after the one with the highest offset.
        private static int GetAreaSize(IEnumerable<int> offsets)
        {
            // Each offset becomes its end (offset + 4) and the largest wins. DefaultIfEmpty keeps
            // Max from throwing when there are no signals. For example, offsets 8, 12 and 40 give
            // 44, and gaps between signals count as part of the area.
            return offsets.Select(offset => offset + sizeof(int)).DefaultIfEmpty(0).Max();
        }

        public static MachineConfiguration CreateFromXml(string xml)
        {
            var serializer = new XmlSerializer(typeof(MachineConfiguration));
            using TextReader xmlReader = new StringReader(xml);
            // Deserialize throws InvalidOperationException on XML it cannot read. A null result is
            // turned into InvalidDataException, so callers get either a configuration or an
            // exception.
            return (MachineConfiguration)serializer.Deserialize(xmlReader)
                ?? throw new InvalidDataException("The machine configuration XML holds no configuration.");
        }
    }
}
