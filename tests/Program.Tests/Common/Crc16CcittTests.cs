using System.Text;
using Eldatix.Mitedor.Common.DataIntegrity.Crc;

namespace Program.Tests.Common;

public class Crc16CcittTests
{
    [Fact]
    public void DefaultInitialValueGivesCcittFalseAndZeroChainedGivesXmodem()
    {
        Assert.Equal(0x29B1, Crc16Ccitt.CalculateCrc16Ccitt(Encoding.ASCII.GetBytes("123456789")));

        // FirmwareUpdate.GetCrc16Xmodem: initial value 0 over the framing packet, continued over the command bytes.
        var crc = Crc16Ccitt.CalculateCrc16Ccitt(Encoding.ASCII.GetBytes("1234"), 0);
        crc = Crc16Ccitt.CalculateCrc16Ccitt(Encoding.ASCII.GetBytes("56789"), crc);
        Assert.Equal(0x31C3, crc);
    }
}
