/*
 * Builds a sampled outline of a cutting insert from its nose radius and two angles given in
 * degrees. CreateProfile must run before Profile is read, since Profile stays null until then;
 * each call replaces it with matching z and r arrays.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin
{
    public class CuttingInsert
    {

        public CuttingInsert(string type, double InsertNoseRadius, double InsertAlfa, double InsertBeta)
        {
            Name = type;
            NoseRadius = InsertNoseRadius;
            Alfa = InsertAlfa;
            Beta = InsertBeta;
        }
        public string Name { get; set; }
        public double NoseRadius { get; set; }
        public double Alfa { get; set; }

        public double Beta { get; set; }
        public Tuple<double[],double[]> Profile;
        public void CreateProfile(double deltaZ)
        {
            double a = Alfa* Math.PI / 180.0;
            double b = Beta* Math.PI / 180.0;
            double c = 2.0*NoseRadius;
            double zr = -NoseRadius * Math.Sin(a + b);
            double zk;
            double ur = NoseRadius * (1.0 + Math.Cos(a + b));
            if (b < Math.PI/2.0) { zk = NoseRadius * Math.Sin(b); } 
            else { zk = NoseRadius; };
            double z0 = zr + ( c - ur)/Math.Tan(a+b);
            // n counts whole steps from z0 to zk, and z0 is then shifted so the last sample lands
            // exactly on zk: zk - z0 = 2.5 with deltaZ 1 gives n = 2 and samples zk-2, zk-1, zk.
            int n = Convert.ToInt32(Math.Floor((zk - z0)/ deltaZ));
            z0 = zk - (double)(n* deltaZ);
            double[] z = new double[n + 1];
            double[] r = new double[n + 1];
            for ( int i = 0; i <= n; i++)
            {
                z[i] = z0 + i * deltaZ;
                // Samples below zr lie on a straight flank through (zr, ur); the rest lie on the
                // nose circle, centred at r = NoseRadius.
                if (z[i]<zr)
                {
                    r[i] = ur + (z[i] - zr) * (c - ur) / (z0 - zr);
                }
                else
                {
                    r[i] = NoseRadius - Math.Sqrt( Math.Pow(NoseRadius,2.0)-Math.Pow(z[i],2.0));
                }
            }
            Profile = new Tuple<double[], double[]>(z, r);
        }
    }

}
