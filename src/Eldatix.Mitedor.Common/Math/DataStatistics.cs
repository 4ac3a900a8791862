/*
 * Immutable record of a data set's average, standard deviation, maximum and minimum.
 */
namespace Eldatix.Mitedor.Common.Math
{
    public record DataStatistics
    {
        public double Average { get; init; }
        public double StandardDeviation { get; init; }
        public double Max { get; init; }
        public double Min { get; init; }
    }
}
