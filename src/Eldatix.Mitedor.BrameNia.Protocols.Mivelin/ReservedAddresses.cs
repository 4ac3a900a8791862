/*
 * Defines two reserved 16-bit addresses, 0x0000 and 0xFFFF, and an extension method that tests
 * whether an address is one of them.
 */
namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    static class ReservedAddresses
    {
        public static readonly ushort ClosestNeighbor = 0x0000;

        public static readonly ushort Broadcast = 0xFFFF;

        public static bool CheckIfAddressReserved(this ushort address)
        {
            return ((address == ClosestNeighbor) || (address == Broadcast));
        }
    }
}
