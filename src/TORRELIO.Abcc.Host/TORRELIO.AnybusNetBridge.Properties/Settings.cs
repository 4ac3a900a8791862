/*
 * Provides fixed, read-only identification values for each supported network, grouped as PROFINET,
 * PROFIBUS, CANopen, EtherCAT and EtherNet/IP, through one shared Default instance. Every property
 * is get-only with an initializer, so the values are set when the instance is created and cannot
 * change afterwards.
 */
namespace TORRELIO.AnybusNetBridge.Properties
{
    /// <summary>
    /// The identification that the bridges give the fieldbus module for each network (application settings, read only).
    /// </summary>
    internal sealed class Settings
    {
        /// <summary>
        /// Created once when the type initializes and returned on every access, so all readers see
        /// the same instance.
        /// </summary>
        public static Settings Default { get; } = new Settings();

        public bool ApplicationObjectAddressIsHardwareConfigurable { get; } = false;

        public ushort ProfinetObjectDeviceId { get; } = 0x0001;
        public string ProfinetObjectStationType { get; } = "TORRELIO AnybusNetBridge";
        public string ProfinetObjectIMOrderId { get; } = "AnybusNetBridge";
        /// <summary>'V': a released version.</summary>
        public char ProfinetObjectSoftwareRevisionType { get; } = 'V';
        public string ProfinetObjectSystemDescription { get; } = "TORRELIO AnybusNetBridge";

        public ushort ProfibusObjectPnoIdentNumber { get; } = 0x0001;
        public string ProfibusObjectOrderId { get; } = "AnybusNetBridge";
        public char ProfibusObjectSoftwareRevisionType { get; } = 'V';

        public uint CanOpenObjectProductCode { get; } = 1;
        public string CanOpenObjectManufacturerDeviceName { get; } = "TORRELIO AnybusNetBridge";
        /// <summary>{0}.{1}.{2}: the firmware version major, minor, build.</summary>
        public string CanOpenObjectManufacturerSoftwareVersion_Format { get; } = "{0}.{1}.{2}";

        public uint EtherCatObjectVendorId { get; } = 1;
        public uint EtherCatObjectProductCode { get; } = 1;
        public string EtherCatObjectManufacturerDeviceName { get; } = "TORRELIO AnybusNetBridge";
        /// <summary>
        /// Filled the same way as the CANopen format: major 1, minor 2, build 3 gives "1.2.3".
        /// </summary>
        public string EtherCatObjectManufacturerSoftwareVersion_Format { get; } = "{0}.{1}.{2}";

        /// <summary>0x2B: the CIP generic device.</summary>
        public ushort EtherNetIpDeviceType { get; } = 0x2B;
        public ushort EtherNetIpProduceCode { get; } = 1;
        public string EtherNetIpProductName { get; } = "TORRELIO AnybusNetBridge";
    }
}
