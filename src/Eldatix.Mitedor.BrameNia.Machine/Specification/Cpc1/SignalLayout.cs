/*
 * Describes every signal of a CPC1 machine for XML deserialization. The list a signal sits in
 * gives its direction and kind. Each entry gives the signal's byte offset and, for values, how raw
 * integers map to real values. MachineConfiguration reads these offsets to size the two areas. The
 * direction classes add no members; they only give each list its own element type.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1
{
    /// <summary>
    /// The CPC1 signal layout: where each signal stands in the areas read from and written to the machine.
    /// Names are from the machine's point of view; all values are 32-bit integers at the given byte offsets.
    /// </summary>
    [Serializable]
    public class SignalLayout
    {
        /// <summary>
        /// Every list starts empty, so a layout whose XML leaves out a list still enumerates as
        /// empty when the area sizes are computed.
        /// </summary>
        public List<ToMachineAcknowledgedActionConfiguration> ToMachineAcknowledgedActionConfigurations { get; set; } = new();

        public List<FromMachineAcknowledgedActionConfiguration> FromMachineAcknowledgedActionConfigurations { get; set; } = new();

        public List<ToMachineActionConfiguration> ToMachineActionConfigurations { get; set; } = new();

        public List<FromMachineActionConfiguration> FromMachineActionConfigurations { get; set; } = new();

        public List<FromMachineActualFeedConfiguration> FromMachineActualFeedConfigurations { get; set; } = new();

        public List<FromMachineActualPositionOrSpeedConfiguration> FromMachineActualPositionOrSpeedConfigurations { get; set; } = new();

        public List<FromMachineActualLPTConfiguration> FromMachineActualLPTConfigurations { get; set; } = new();

        /// <summary>
        /// Feed and speed multiplicators share one entry type and differ only by the list they are
        /// in.
        /// </summary>
        public List<ToMachineDataConfiguration> ToMachineFeedMultiplicatorConfigurations { get; set; } = new();

        public List<ToMachineDataConfiguration> ToMachineSpeedMultiplicatorConfigurations { get; set; } = new();

        public List<ToMachineAuxConfiguration> ToMachineAuxConfigurations { get; set; } = new();
    }

    /// <summary>
    /// An action uses two 32-bit slots, its type and its value, both in the area that matches the
    /// action's direction.
    /// </summary>
    public class ActionConfiguration
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int TypeMemoryOffset { get; set; }

        public int ValueMemoryOffset { get; set; }
    }

    public class AcknowledgedActionConfiguration : ActionConfiguration
    {
        /// <summary>
        /// This lies in the area opposite to type and value: the acknowledgement of an action sent
        /// to the machine is read from it, and that of an action from the machine is written to it.
        /// </summary>
        public int AckMemoryOffset { get; set; }
    }

    public class ToMachineActionConfiguration : ActionConfiguration
    {
    }

    public class FromMachineActionConfiguration : ActionConfiguration
    {
    }

    public class ToMachineAcknowledgedActionConfiguration : AcknowledgedActionConfiguration
    {
    }

    public class FromMachineAcknowledgedActionConfiguration : AcknowledgedActionConfiguration
    {
    }

    /// <summary>
    /// Value = RawValue * ScalingGradient + ScalingIntercept.
    /// </summary>
    public class ScalingConfiguration
    {
        /// <summary>
        /// Example: raw 1500 with gradient 0.001 and intercept 0 reads as 1.5.
        /// </summary>
        public double ScalingGradient { get; set; }

        public double ScalingIntercept { get; set; }
    }

    public class FromMachineActualFeedConfiguration : ScalingConfiguration
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int MemoryOffset { get; set; }
    }

    /// <summary>
    /// Derives from the feed entry, so an LPT value shares its index, name, offset and scaling
    /// fields, and adds the motor it belongs to and an output mode.
    /// </summary>
    public class FromMachineActualLPTConfiguration : FromMachineActualFeedConfiguration
    {
        public int MotorIndex { get; set; }

        public LoadPowerTorqueOutputMode OutputMode { get; set; }
    }

    public class FromMachineActualPositionOrSpeedConfiguration
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string PhysicalName { get; set; }

        public AxisType Type { get; set; }

        public PositionOrSpeedOutputMode OutputMode { get; set; }

        public int MemoryOffset { get; set; }

        /// <summary>
        /// One offset carries two scalings, one for reading the value as a position and one as a
        /// speed. Both start as new objects, so a missing element leaves gradient and intercept at
        /// 0 rather than null.
        /// </summary>
        public ScalingConfiguration Position { get; set; } = new();

        public ScalingConfiguration Speed { get; set; } = new();
    }

    /// <summary>
    /// A value written to the machine: RawValue = Value * ScaleFactor + ScaleOffset.
    /// </summary>
    public class ToMachineDataConfiguration : IToMachineDataConfiguration
    {
        public string Description { get; set; }

        public int Index { get; set; }

        public string Name { get; set; }

        public int MemoryOffset { get; set; }

        /// <summary>
        /// The area sizes count every signal as 4 bytes, whatever this holds.
        /// </summary>
        public int MemorySize { get; set; }

        /// <summary>
        /// Example: Value 100 with factor 10 and offset 5 is written as raw 1005.
        /// </summary>
        public double ScaleFactor { get; set; }

        public double ScaleOffset { get; set; }

        public double MaxValue { get; set; }

        public double MinValue { get; set; }
    }

    /// <summary>
    /// Adds no members; aux outputs get their own type so they form a list of their own in the XML.
    /// </summary>
    public class ToMachineAuxConfiguration : ToMachineDataConfiguration
    {
    }
}
