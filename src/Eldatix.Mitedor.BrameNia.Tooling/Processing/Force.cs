/*
 * Immutable three-component vector with arithmetic helpers; each operator and helper builds a new
 * Force rather than changing an operand.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public record Force(double x, double y, double z)
    {
        public double X { get; } = x;

        public double Y { get; } = y;

        public double Z { get; } = z;

        public static Force operator +(Force a, Force b) => new Force(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Force operator -(Force a, Force b) => new Force(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Force operator *(Force a, double b) => new Force(a.X * b, a.Y * b, a.Z * b);

        /// <summary>
        /// Euclidean norm, so (3, 4, 0) gives 5.
        /// </summary>
        public static double Length(Force a) => Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);

        /// <summary>
        /// Right-handed cross product: (1, 0, 0) × (0, 1, 0) gives (0, 0, 1).
        /// </summary>
        public static Force CrossProduct(Force a, Force b) =>
            new Force(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static double DotProduct(Force a, Force b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }
}
