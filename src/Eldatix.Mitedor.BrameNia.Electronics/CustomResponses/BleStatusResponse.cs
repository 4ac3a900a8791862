/*
 * Holds BLE link status values: extended and SPS frame sizes, RX/TX physical speeds, physical
 * status and a 16-bit status. It renders them as one comma-separated label:value line.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.CustomResponses
{
    public class BleStatusResponse
    {
        public UInt32 ExtendedFrameSize { get; set; }
        public UInt32 SpsFrameSize { get; set; }
        public UInt32 RxPhysicalSpeed { get; set; }
        public UInt32 TxPhysicalSpeed { get; set; }
        public UInt32 PhysicalStatus { get; set; }
        public UInt16 Status { get; set; }

        public override string ToString()
        {
            return $"ExtendedFrameSize:{ExtendedFrameSize}, SpsFrameSize: {SpsFrameSize}, RxPhysicalSpeed: {RxPhysicalSpeed}, TxPhysicalSpeed: {TxPhysicalSpeed}, PhysicalStatus: {PhysicalStatus}, Status: {Status}";
        }
    }
}
