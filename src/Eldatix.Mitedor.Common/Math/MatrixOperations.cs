/*
 * Rotates up to three planar rows of samples by a ZYZ Euler rotation whose angles are given in
 * degrees. Rotate checks the row count, builds the 3x3 matrix Rz(A)·Ry(B)·Rz(C) from the angles,
 * and multiplies each sample column by the matrix's upper-left rowCount×rowCount block. It returns
 * a new array in the same row layout.
 */
namespace Eldatix.Mitedor.Common.Math
{
    public static class MatrixOperations
    {
        public static double[] Rotate(double[] input, int rowCount, double rotationA, double rotationB, double rotationC)
        {
            if (rowCount < 1 || rowCount > 3)
            {
                throw new ArgumentException("Parameter must be greater than zero, less than four.", nameof(rowCount));
            }

            if (input == null || input.Length < rowCount)
            {
                throw new ArgumentException("Input must contain at least 1 item per row.", nameof(input));
            }

            // Integer division drops trailing items: rowCount 3 with 7 inputs gives 2 samples, and
            // the last value is ignored.
            var samples = input.Length / rowCount;
            var output = new double[rowCount * samples];

            rotationA *= System.Math.PI / 180;
            rotationB *= System.Math.PI / 180;
            rotationC *= System.Math.PI / 180;
            var cosA = System.Math.Cos(rotationA);
            var sinA = System.Math.Sin(rotationA);
            var cosB = System.Math.Cos(rotationB);
            var sinB = System.Math.Sin(rotationB);
            var cosC = System.Math.Cos(rotationC);
            var sinC = System.Math.Sin(rotationC);
            var m = new double[]
            {
                (cosA * cosB * cosC) - (sinA * sinC), (-cosA * cosB * sinC) - (sinA * cosC), cosA * sinB,
                (sinA * cosB * cosC) + (cosA * sinC), (-sinA * cosB * sinC) + (cosA * cosC), sinA * sinB,  -sinB * cosC, sinB * sinC, cosB
            };
            for (var u = 0; u < rowCount; u++)
            {
                for (var s = 0; s < samples; s++)
                {
                    var outputIndex = u * samples + s;
                    output[outputIndex] = 0;
                    for (var r = 0; r < rowCount; r++)
                    {
                        // m is row-major with stride 3, so m[r + u*3] is row u, column r, and
                        // input row r starts at index r*samples.
                        output[outputIndex] += m[r + (u * 3)] * input[r * samples + s];
                    }
                }
            }

            return output;
        }
    }
}
