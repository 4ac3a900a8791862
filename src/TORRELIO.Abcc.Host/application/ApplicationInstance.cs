using TORRELIO.Abcc.Host.local;

namespace TORRELIO.Abcc.Host.application
{

public class ApplicationInstance : LocalInstance
{
    // Private constants *******************************************************

    private const ushort InstanceIdOne = 1;

    private static class InstanceAttributeNumber
    {
        public const byte SerialNumber                  = 3;
        public const byte HardwareConfigurableAddress   = 6;
    }
    
    // Public attributes *******************************************************

    // Optional attribute 3
    // The 32 bit hardware serial number stored in the NV memory at manufacturing time
    // for products using serials.
    public uint? SerialNumber { get; set; }

    // Optional attribute 6
    // Indicates if the product has hardware support for configurable address.
    // For products without HW support the value is FALSE.
    public bool? HardwareConfigurableAddress { get; set; }

    // Public methods **********************************************************
    
    public ApplicationInstance() : base (InstanceIdOne)
    {
        var serialNumberAttribute = LocalAttribute.CreateOptionalGetOnlyUInt32Attribute(
            InstanceAttributeNumber.SerialNumber,
            () => SerialNumber
        );

        Register(serialNumberAttribute);

        var hardwareConfigurableAddressAttribute = LocalAttribute.CreateOptionalGetOnlyBoolAttribute(
            InstanceAttributeNumber.HardwareConfigurableAddress,
            () => HardwareConfigurableAddress
        );

        Register(hardwareConfigurableAddressAttribute);
    }
}

}
