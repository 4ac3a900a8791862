/*
 * Rotates each column of a small row-major matrix by a Z-Y-Z Euler rotation given in degrees and
 * returns a new array. When rowCount is below three, only the top-left rowCount-by-rowCount block
 * of the 3x3 rotation is applied.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics;

public static class CalibrationHelper
{
    public static double[] RotateMatrix(double[] input, int rowCount, double rotationA, double rotationB, double rotationC)
    {
        if (rowCount < 1 || rowCount > 3)
        {
            throw new ArgumentException("Parameter must be greater than zero, less than four.", nameof(rowCount));
        }
        if (input == null || input.Length < rowCount)
        {
            throw new ArgumentException("Input must contain at least 1 item per row.", nameof(input));
        }
        // Integer division: with rowCount 2 and five items, columnCount is 2, so the fifth item is
        // never read.
        int columnCount = input.Length / rowCount;
        double[] output = new double[rowCount * columnCount];
        // Multiplying by pi/180 turns degrees into radians.
        rotationA *= 0.017453292519943295;
        rotationB *= 0.017453292519943295;
        rotationC *= 0.017453292519943295;

        double cosA = Math.Cos(rotationA);
        double sinA = Math.Sin(rotationA);
        double cosB = Math.Cos(rotationB);
        double sinB = Math.Sin(rotationB);
        double cosC = Math.Cos(rotationC);
        double sinC = Math.Sin(rotationC);

        // Row-major product Rz(A)·Ry(B)·Rz(C). With all angles zero it is the identity, so the
        // output equals the used part of the input.
        double[] rotationMatrix = new double[]
        {
            cosA * cosB * cosC - sinA * sinC, -cosA * cosB * sinC - sinA * cosC, cosA * sinB,
            sinA * cosB * cosC + cosA * sinC, -sinA * cosB * sinC + cosA * cosC, sinA * sinB,
            -sinB * cosC, sinB * sinC, cosB
        };

        for (int row = 0; row < rowCount; row++)
        {
            for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
            {
                int indexOut = row * columnCount + columnIndex;
                output[indexOut] = 0;
                for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
                {
                    // Reads row `row`, column `rowIndex` of the 3x3 matrix (stride 3), so each
                    // output column is the rotation block times the matching input column.
                    output[indexOut] += rotationMatrix[rowIndex + row * 3] * input[rowIndex * columnCount + columnIndex];
                }
            }
        }
        return output;
    }
}
