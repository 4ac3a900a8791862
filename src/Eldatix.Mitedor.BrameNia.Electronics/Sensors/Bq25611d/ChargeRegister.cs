/*
 * Decodes a charger status and a bus-good flag from a raw register byte array.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Bq25611d
{
    public class ChargeRegister
    {
        public ChargingStatus ChargerStatus { get; set; }
        public bool VbusGd { get; set; }

        /// <summary>
        /// Needs at least 11 input bytes; ChargerStatus is bits 3–4 of input[8] (e.g. 0x18 gives
        /// 3), and VbusGd is the top bit of input[10].
        /// </summary>
        public static ChargeRegister Create(byte[] input)
            => new ChargeRegister() { ChargerStatus = (ChargingStatus)(input[8] >> 3 & 3), VbusGd = ((input[10] >> 7 & 1) != 0) };
    }
}
