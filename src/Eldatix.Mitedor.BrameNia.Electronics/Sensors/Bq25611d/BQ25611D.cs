/*
 * Defines four charging states for a BQ25611D, numbered 0 to 3.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Bq25611d
{
    public enum ChargingStatus
    {
        NotCharging,
        PreOrTrickleCharge,
        FastCharging,
        ChargeTermination
    }
}
