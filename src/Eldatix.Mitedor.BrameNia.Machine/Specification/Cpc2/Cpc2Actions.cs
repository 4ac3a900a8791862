/*
 * Defines ushort action codes: the sequential values 0x0001 to 0x000A for actions, and the two
 * highest ushort values for error acknowledgements.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2
{
    public class Cpc2Actions
    {
        public const ushort SetVibrationLimit = 0x0001;
        public const ushort SetLoadLimit = 0x0002;
        public const ushort SetDeflectionLimit = 0x0003;
        public const ushort SetTemperatureLimit = 0x0004;
        public const ushort SetInCutSensitivity = 0x0005;
        public const ushort GetBatteryLevel = 0x0006;
        public const ushort ResetLoadOffset = 0x0007;
        public const ushort StartRecording = 0x0008;
        public const ushort StopRecording = 0x0009;
        public const ushort ReadyToMachine = 0x000A;
        /// <summary>
        /// The error acknowledgement codes sit at 0xFFFE and 0xFFFF, well away from the sequential
        /// action codes.
        /// </summary>
        public const ushort ActionUnsupportedErrorAck = 0xFFFE;
        public const ushort ActionValueOutOfRangeErrorAck = 0xFFFF;
    }
}
