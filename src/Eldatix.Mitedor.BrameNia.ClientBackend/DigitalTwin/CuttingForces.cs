/*
 * Estimates the radial and tangential cutting forces of a turning insert from cut depth, feed,
 * nose geometry and material coefficients. The force is the sum of a nose-radius part and, when
 * the depth exceeds the nose radius, a straight-edge part. The axial force is always returned as
 * 0.
 */
using System;


namespace Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin
{
    public class CuttingForces
    {
        /// <summary>
        /// Analytic cutting model, based on a standard cutting force model
        /// </summary>
        /// <param name="cutdepth">Axial cut depth [mm]</param>
        /// <param name="feed">Feed [mm]</param>
        /// <param name="insert">Insert to calculate cutting forces for</param>
        /// <param name="material">Work-piece material</param>
        /// <returns>[F_radial, F_tangential, F_axial]</returns>
        public static Tuple<double,double,double> CutForceAnalytic(double cutdepth, double feed, CuttingInsert insert, WorkpieceMaterial material)
        {
            double beta = Math.PI * insert.Beta / 180;

            double ap = cutdepth;
            // The feed's sign is ignored, so feeding in either direction gives the same forces.
            double f = Math.Abs(feed);

            double ktS = 0;
            double krS = 0;
            double kP = 0;
            double uP = 0;

            double rcuts = insert.NoseRadius;

            // The depth beyond the nose radius is handled as a straight edge. For example, a depth
            // of 2 with radius 0.8 gives ap 0.8 and deltah 1.2.
            if (cutdepth>rcuts)
            {
                ap = rcuts;
                double deltah = cutdepth - rcuts;
                double Q = deltah * f;
                double b = deltah / Math.Sin(beta);
                double v = Q / b;
                ktS = material.KtS * b;
                krS = material.KrS * b * Math.Cos(beta);

                // With zero feed v is 0, so this check keeps Pow with a negative exponent away
                // from zero.
                if(v>0) // to avoid invalid inputs
                {
                    kP = material.Kc1 * Math.Pow(v,-material.Mc) * Q;
                    uP = material.Mu * kP * Math.Cos(beta);
                }
            }





            double kPRo = 0;
            double uPRo = 0;
            double QR = ap * f;
            double r = ap / rcuts;
            // bR is the engaged length of the nose arc, combining the feed angle and the depth
            // angle.
            double bR = rcuts*(Math.Asin(f/(2 * rcuts)) + Math.Acos(1 - r));
            double ktSR = material.KtS * bR;
            double krSR = material.KrS * (f/2+Math.Sqrt(2*rcuts*ap-Math.Pow(ap,2)));


            double vR = QR / bR;

            if(vR > 0)
            {
                kPRo = material.Kc1 * Math.Pow(vR, -material.Mc) * QR;
                uPRo = material.Mu*kPRo* (1-r/2);
            }





            double fT = ktS + ktSR + kP + kPRo;
            double fR = krS + krSR + uP + uPRo;
            double fA = 0;

            return new Tuple<double,double,double>(fR,fT,fA);
        }
    }
}
