namespace Eldatix.Mitedor.Common.Communication
{
    /// <summary>
    /// Connection type for a connectable device.
    /// </summary>
    public enum ConnectableDeviceInterfaceType
    {
        /// <summary>
        /// Unknown method e.g. a test
        /// </summary>
        Unknown,

        /// <summary>
        /// Wireless Bluetooth
        /// </summary>
        Bluetooth,

        /// <summary>
        /// Wireless Bluetooth Smart
        /// </summary>
        BluetoothLe,

        /// <summary>
        /// Serial Port connection
        /// </summary>
        SerialPort,

        /// <summary>
        /// Ethernet CAT-cable
        /// </summary>
        Ethernet,

        /// <summary>
        /// Bluetooth tunneled over Ethernet
        /// </summary>
        BluetoothOverEthernet,

        /// <summary>
        /// Mock device
        /// </summary>
        Mock,

        /// <summary>
        /// USB connection
        /// </summary>
        Usb,

        /// <summary>
        /// MQTT broker connection
        /// </summary>
        Mqtt,

        /// <summary>
        /// Device in error
        /// </summary>
        Error
    }
}
