/*
 * Defines three notification codes, 30000 to 30002, for device connection changes.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Zelda
{
    public enum ZeldaNotification
    {
        DeviceDisconnected = 30000,

        DeviceConnectionRestored = 30001,

        NewDeviceConnected = 30002
    }
}
