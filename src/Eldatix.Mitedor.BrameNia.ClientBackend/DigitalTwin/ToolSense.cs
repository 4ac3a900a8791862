/*
 * Pairs a tool name with five fixed AccSensitivity values and a strain calibration, and derives a
 * radial stiffness from that calibration.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin
{
    public class ToolSense
    {
        public string ToolName{get; set;}
        public double[] AccSensitivity{ get; set; }
        public StrainGaugeCalibration StrainCalibration;
        public ToolSense(string toolName, StrainGaugeCalibration strainGaugeCalibration)
        {
            this.ToolName = toolName;
            this.AccSensitivity =
            [
                 -1.76e-3,
                 -1.78e-3,
                  1.78e-3,
                 -38.3e-3,
                 -38.5e-3
            ];
            this.StrainCalibration = strainGaugeCalibration;
        }
        /// <summary>
        /// Divides the sum of squares of StrainToForce elements 1 and 2 by the same sum for
        /// StrainToDeflection. With the defaults, (1² + 0²) / (1² + 0²) = 1. Arrays shorter than
        /// three elements throw.
        /// </summary>
        public double RadialStiffness()
        {
            return (Math.Pow(this.StrainCalibration.StrainToForce[1], 2) +
                    Math.Pow(this.StrainCalibration.StrainToForce[2], 2))/
                    (Math.Pow(this.StrainCalibration.StrainToDeflection[1], 2) +
                    Math.Pow(this.StrainCalibration.StrainToDeflection[2], 2));
        }
    }
}
