/*
 * Pairs a device model name with its firmware version string.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Firmware
{
    public class DeviceInformation
    {
        public string Model { get; set; }
        public string FirmwareVersion { get; set; }
    }
}
