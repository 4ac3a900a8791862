/*
 * BLE radio test settings with validation ranges, packed into a nine-byte command.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Eldatix.Mitedor.BrameNia.Electronics.UBlox
{
  public class NinaBleTest
  {
    [Range(1, 4)]
    public byte PhyType { get; set; } = 2;

    [Range(0, 39)]
    public byte RxChannel { get; set; } = 29;

    public bool TxEnable { get; set; } = true;

    [Range(0, 39)]
    public byte TxChannel { get; set; } = 37;

    [Range(0, 255)]
    public short PacketLength { get; set; } = 255;

    [Range(0, 3)]
    public byte PacketPayload { get; set; } = 2;

    [EnumDataType(typeof(Power))]
    public sbyte PowerLevel { get; set; } = 6;

    public bool RxEnable { get; set; } = false;

    /// <summary>
    /// Layout is PHY, RX enable, RX channel, TX enable, TX channel, then packet length as two bytes
    /// at offsets 5 and 6 in machine byte order (255 gives FF 00 on little-endian), then payload
    /// and power. Booleans become 1 or 0, and a negative power such as -4 is stored as its two's
    /// complement byte 0xFC.
    /// </summary>
    public byte[] GetBytes()
    {
      var data = new byte[9];

      data[0] = PhyType;
      data[1] = BitConverter.GetBytes(RxEnable)[0];
      data[2] = RxChannel;
      data[3] = BitConverter.GetBytes(TxEnable)[0];
      data[4] = TxChannel;
      BitConverter.GetBytes(PacketLength).CopyTo(data, 5);
      data[7] = PacketPayload;
      data[8] = (byte)PowerLevel;

      return data;
    }
  }
}
