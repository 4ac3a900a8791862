/*
 * Protobuf contract for a strain gauge's settings. It holds raw register bytes, separate force and
 * deflection calibration preset lists with their own selected indices, and per-channel settings.
 * ProtoMember numbers are the wire tags and must stay fixed.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old.Sensors
{
    [ProtoContract]
    public class StrainGaugeSpecification
    {
        [ProtoMember(1)]
        public bool? IsEnabled { get; set; }

        [ProtoMember(2)]
        public ushort? BufferSize { get; set; }

        [ProtoMember(3)]
        public byte[] FilterRegisterBytes { get; set; }

        [ProtoMember(4)]
        public byte[] ModeRegisterBytes { get; set; }

        [ProtoMember(5)]
        public byte? DacRegisterByte { get; set; }

        [ProtoMember(6)]
        public List<CalibrationSetting>? CalibrationFactorsForce { get; set; }

        [ProtoMember(7)]
        public List<CalibrationSetting>? CalibrationFactorsDeflection { get; set; }

        [ProtoMember(8)]
        public List<SensorChannelSpecification>? Channels { get; set; }

        /// <summary>
        /// Index into CalibrationFactorsForce. SensorBlobExtensions reads null or out-of-range
        /// values as 0.
        /// </summary>
        [ProtoMember(9)]
        public int? CurrentForceCalibrationFactorsIndex { get; set; }

        /// <summary>
        /// Index into CalibrationFactorsDeflection, resolved the same way as the force index.
        /// </summary>
        [ProtoMember(10)]
        public int? CurrentDeflectionCalibrationFactorsIndex { get; set; }
    }
}
