/*
 * Holds strain coefficient arrays, each defaulting to six elements: 1, 1, 0, 1, 1, 0.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin
{
    public class StrainGaugeCalibration
    {
        public double[] StrainToForce { get; set; }
        public double[] StrainToDeflection { get; set; }
        public double[] StrainToHoledev { get; set; }
        public StrainGaugeCalibration()
        {
            StrainToForce = [1, 1, 0, 1, 1, 0];
            StrainToDeflection = [1, 1, 0, 1, 1, 0];
            // Both properties share one array, so a change through either shows in both.
            StrainToHoledev = StrainToDeflection;
        }
    }
}
