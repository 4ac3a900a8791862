/*
 * Builds a symmetric Hann window of the given length; a size of 1 or less returns an empty array.
 */
namespace Eldatix.Mitedor.Common.Math
{
    public static class WindowFunctions
    {
        public static double[] Hann(int size)
        {
            if (size > 1)
            {
                var hannWindow = new double[size];
                for (var i = 0; i < hannWindow.Length; i++)
                {
                    // Endpoints are 0 and the centre reaches 1, e.g. a size of 5 gives 0, 0.5, 1,
                    // 0.5, 0.
                    hannWindow[i] = (1 - System.Math.Cos((2 * System.Math.PI * i) / (size - 1))) / 2;
                }
                return hannWindow;
            }
            return Array.Empty<double>();
        }
    }
}
