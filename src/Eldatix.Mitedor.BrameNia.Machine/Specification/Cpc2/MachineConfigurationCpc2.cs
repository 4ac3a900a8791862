/*
 * Holds a machine configuration read from XML and turns its signal layout into two byte areas: a
 * read area of data coming from the machine and a write area of data sent to it. CreateFromXml
 * deserializes strictly and then calls CalculateOffsets, which walks the channel, spindle, axis,
 * auxiliary and timestamp lists in a fixed order and stores a byte offset on each entry. The two
 * size methods compute the area lengths from the same per-entry widths. The two overview methods
 * list each area's fields with width and offset, so all of these must keep the same widths and
 * order.
 */
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "Configuration")]
    public class MachineConfigurationCpc2 : IMachineConfigurationCpc2
    {
        [XmlAttribute(AttributeName = "FileSavedDate")]
        public string FileSavedDate { get; set; }

        [XmlElement(ElementName = "MachineData")]
        public MachineData MachineMetaData { get; set; }

        [XmlElement(ElementName = "SignalLayout")]
        public SignalLayoutCpc2 SignalLayout { get; set; }

        /// <summary>
        /// Write area length is a 2-byte header plus 10 bytes per channel, 2 per spindle and 2 per
        /// auxiliary output. For example, 2 channels, 1 spindle and 1 aux give 2 + 20 + 2 + 2 = 26.
        /// It returns 0 without a signal layout, and it reads each list's Count directly, so every
        /// list must be present.
        /// </summary>
        public int GetWriteAreaSize()
        {
            if (SignalLayout != null)
            {
                int size = 2;

                size += (SignalLayout.MachineChannelConfigurations.Count) * 10;
                size += (SignalLayout.MachineSpindleConfigurations.Count) * 2;
                size += (SignalLayout.ToMachineAuxConfigurations.Count) * 2;
                return size;
            }
            return 0;
        }


        /// <summary>
        /// Read area length is a 10-byte header (two 4-byte info words, heartbeat, system flags),
        /// plus 8 bytes per channel, 2 per spindle and 4 per axis, plus 4 when a timestamp is
        /// configured. For example, 2 channels, 1 spindle, 3 axes and a timestamp give 10 + 16 + 2
        /// + 12 + 4 = 44, the final readOffset CalculateOffsets reaches for that layout.
        /// </summary>
        public int GetReadAreaSize()
        {
            if (SignalLayout != null)
            {
                int size = 0;
                size += 4 + 4;
                size += 1 + 1;
                size += (SignalLayout.MachineChannelConfigurations.Count) * 8;
                size += (SignalLayout.MachineSpindleConfigurations.Count) * 2;
                size += (SignalLayout.FromMachineAxesConfigurations.Count) * 4;
                if (SignalLayout.TimestampConfiguration != null)
                {
                    size += 4;
                }
                return size;
            }
            return 0;
        }

        /// <summary>
        /// Runs one cursor per area, each starting just past its header (read 10, write 2).
        /// Channels and spindles take a slot in both areas, axes and the timestamp only in the read
        /// area, and aux outputs only in the write area. With 2 channels, 1 spindle, 3 axes, 1 aux
        /// and a timestamp, channels get read 10 and 18 and write 2 and 12, the spindle read 26 and
        /// write 22, axes 28, 32 and 36, aux 24, and the timestamp 40. Missing lists count as
        /// empty, and reordering the loops shifts every later offset.
        /// </summary>
        public static void CalculateOffsets(Cpc2.MachineConfigurationCpc2 configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));
            if (configuration.SignalLayout == null)
                throw new ArgumentNullException(nameof(configuration.SignalLayout));


            Cpc2.SignalLayoutCpc2 signalLayout = configuration.SignalLayout;

            int readOffset = 10;
            int writeOffset = 2;

            foreach (MachineChannelConfig channelConfiguration in signalLayout.MachineChannelConfigurations ?? new List<MachineChannelConfig>())
            {
                channelConfiguration.FromMachineOffset = readOffset;
                channelConfiguration.ToMachineOffset = writeOffset;

                readOffset += 8;
                writeOffset += 10;
            }

            foreach (MachineSpindleConfiguration spindleConfiguration in signalLayout.MachineSpindleConfigurations ?? new List<MachineSpindleConfiguration>())
            {
                spindleConfiguration.FromMachineOffset = readOffset;
                readOffset += 2;

                spindleConfiguration.ToMachineOffset = writeOffset;
                writeOffset += 2;
            }

            foreach (FromMachineAxisConfiguration axisConfiguration in signalLayout.FromMachineAxesConfigurations ?? new List<FromMachineAxisConfiguration>())
            {
                axisConfiguration.MemoryOffset = readOffset;
                readOffset += 4;
            }

            foreach (ToMachineAuxConfigurationCpc2 auxConfiguration in signalLayout.ToMachineAuxConfigurations ?? new List<ToMachineAuxConfigurationCpc2>())
            {
                auxConfiguration.MemoryOffset = writeOffset;
                writeOffset += 2;
            }

            if (signalLayout.TimestampConfiguration != null)
            {
                signalLayout.TimestampConfiguration.MemoryOffset = readOffset;
                readOffset += 4;
            }
        }

        /// <summary>
        /// Returns a configuration with all offsets already filled in. The handlers below throw on
        /// any attribute, element or node the serializer cannot map and on unreferenced ids, so
        /// extra or misspelled XML makes parsing fail rather than being dropped. A document without
        /// SignalLayout fails in CalculateOffsets with ArgumentNullException.
        /// </summary>
        public static MachineConfigurationCpc2 CreateFromXml(string xml)
        {
            var serializer = new XmlSerializer(typeof(MachineConfigurationCpc2));
            serializer.UnknownAttribute += Serializer_UnknownAttribute;
            serializer.UnknownElement += Serializer_UnknownElement;
            serializer.UnknownNode += Serializer_UnknownNode;
            serializer.UnreferencedObject += Serializer_UnreferencedObject;

            using (TextReader xmlReader = new StringReader(xml))
            {
                MachineConfigurationCpc2 configuration = (MachineConfigurationCpc2)serializer.Deserialize(xmlReader);
                CalculateOffsets(configuration);
                return configuration;
            }
        }

        private static void Serializer_UnreferencedObject(object sender, UnreferencedObjectEventArgs e)
        {
            throw new Exception("Unreferenced id in XML: " + e.UnreferencedId);
        }

        private static void Serializer_UnknownNode(object sender, XmlNodeEventArgs e)
        {
            throw new Exception("Unknown node in XML: " + e.LocalName);
        }

        private static void Serializer_UnknownElement(object sender, XmlElementEventArgs e)
        {
            // The message carries the serializer's list of expected elements, not the name of the
            // unexpected one.
            throw new Exception("Unknown element in XML: " + e.ExpectedElements);
        }

        private static void Serializer_UnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
            throw new Exception("Unknown attribute in XML: " + e.ExpectedAttributes);
        }

        /// <summary>
        /// Uses the offsets already stored on the entries without recomputing them, so
        /// CalculateOffsets (or CreateFromXml) must have run first. The header entries at 0, 4, 8
        /// and 9 end at 10, where the first channel starts.
        /// </summary>
        public static List<Cpc2SignalSummary> GetReadBufferOverview(MachineConfigurationCpc2 configuration)
        {
            List<Cpc2SignalSummary> returnList = new List<Cpc2SignalSummary>();

            returnList.Add(new Cpc2SignalSummary("Machine Data","Machine Info 1",4,0));
            returnList.Add(new Cpc2SignalSummary("Machine Data","Machine Info 2",4,4));
            returnList.Add(new Cpc2SignalSummary("Machine Data","Heartbeat",1,8));
            returnList.Add(new Cpc2SignalSummary("Machine Data","System flags",1,9));
            
            foreach (MachineChannelConfig machineChannel in configuration.SignalLayout?.MachineChannelConfigurations ?? new List<MachineChannelConfig>())
            {
                // Each channel's 8-byte read slot holds four 2-byte fields at +0, +2, +4 and +6.
                returnList.Add(new Cpc2SignalSummary("Flags",machineChannel.Name ?? "",2,machineChannel.FromMachineOffset));
                returnList.Add(new Cpc2SignalSummary("Tool ID",machineChannel.Name ?? "",2,machineChannel.FromMachineOffset+2));
                returnList.Add(new Cpc2SignalSummary("Action Type",machineChannel.Name ?? "",2,machineChannel.FromMachineOffset+4));
                returnList.Add(new Cpc2SignalSummary("Action Value",machineChannel.Name ?? "",2,machineChannel.FromMachineOffset+6));
            }

            foreach (MachineSpindleConfiguration machineSpindle in configuration.SignalLayout?.MachineSpindleConfigurations ?? new List<MachineSpindleConfiguration>())
            {
                // A null spindle name yields a single space, since concatenation treats null as
                // empty.
                returnList.Add(new Cpc2SignalSummary("Spindle speed",machineSpindle.Name+" ",2,machineSpindle.FromMachineOffset));

            }
            foreach (FromMachineAxisConfiguration machineAxis in configuration.SignalLayout?.FromMachineAxesConfigurations ?? new List<FromMachineAxisConfiguration>())
            {
                returnList.Add(new Cpc2SignalSummary("Axis position",machineAxis.Name+" ",4,machineAxis.MemoryOffset));

            }
            if (configuration.SignalLayout?.TimestampConfiguration != null)
            { 
                returnList.Add(new Cpc2SignalSummary("Timestamp","",4,configuration.SignalLayout.TimestampConfiguration.MemoryOffset));
            }

            return returnList;
        }


        /// <summary>
        /// Recomputes offsets first, so it throws ArgumentNullException when the configuration or
        /// its SignalLayout is null. The 1-byte heartbeat and spare at 0 and 1 form the 2-byte
        /// header that CalculateOffsets skips.
        /// </summary>
        public static List<Cpc2SignalSummary> GetWriteBufferOverview(MachineConfigurationCpc2 configuration)
        {
            CalculateOffsets(configuration);
            List<Cpc2SignalSummary> returnList = new List<Cpc2SignalSummary>();
            returnList.Add(new Cpc2SignalSummary("Heartbeat","",1,0));
            returnList.Add(new Cpc2SignalSummary("Spare","",1,1));

            foreach (MachineChannelConfig machineChannel in configuration.SignalLayout?.MachineChannelConfigurations ?? new List<MachineChannelConfig>())
            {
                // The six fields of 1, 1, 2, 2, 2 and 2 bytes fill exactly the 10-byte write slot
                // each channel gets.
                returnList.Add(new Cpc2SignalSummary("Status Flags",machineChannel.Name ?? "",1,machineChannel.ToMachineOffset));
                returnList.Add(new Cpc2SignalSummary("Alarm Flags",machineChannel.Name ?? "",1,machineChannel.ToMachineOffset+1));
                returnList.Add(new Cpc2SignalSummary("Alarm Information",machineChannel.Name ?? "",2,machineChannel.ToMachineOffset+2));
                returnList.Add(new Cpc2SignalSummary("Action Acknowlegde",machineChannel.Name ?? "",2,machineChannel.ToMachineOffset+4));
                returnList.Add(new Cpc2SignalSummary("Action Return Value",machineChannel.Name ?? "",2,machineChannel.ToMachineOffset+6));
                returnList.Add(new Cpc2SignalSummary("Feed Rate Override",machineChannel.Name ?? "",2,machineChannel.ToMachineOffset+8));
            }

            foreach (MachineSpindleConfiguration machineSpindle in configuration.SignalLayout?.MachineSpindleConfigurations ?? new List<MachineSpindleConfiguration>())
            {
                returnList.Add(new Cpc2SignalSummary("Spindle speed Override",machineSpindle.Name ?? "",2,machineSpindle.ToMachineOffset));
            }

            foreach (ToMachineAuxConfigurationCpc2 auxConfig in configuration.SignalLayout?.ToMachineAuxConfigurations ?? new List<ToMachineAuxConfigurationCpc2>())
            {
                returnList.Add(new Cpc2SignalSummary("Aux channel",auxConfig.Name ?? "",2,auxConfig.MemoryOffset));
            }


            return returnList;
        }
    }
}
