/*
 * Holds time-resampled points with per-series metadata, either passed in or generated as an empty
 * grid of randomly coloured series. The generating constructor builds the metadata first, then one
 * point per sample interval across the requested length.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;

using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;


public class ResampledLineData
    {
        public ResampledPoint[] Dataset { get; private set; }
        public DataseriesMetadata[] Metadata { get; private set; }

        public ResampledLineData(ResampledPoint[] dataset, DataseriesMetadata[] metadata)
        {
            Dataset = dataset;
            Metadata = metadata;
        }

        public ResampledLineData(TimeSpan length, int samplesPerSecond, int dataseriesCount)
        {
            Metadata = new DataseriesMetadata[dataseriesCount];

            var rng = new Random();

            for (var i = 0; i < dataseriesCount; i++)
            {
                var minColor = rng.Next(0, 255);
                var maxColor = rng.Next(0, 255);
                // The third component is 255 minus the smaller of the first two, e.g. 40 and 200
                // give 215.
                var middleColor = 255 - (minColor < maxColor ? minColor : maxColor);

                var colorComponents = new List<int>(3) { minColor, maxColor, middleColor };
                var shuffle = new int[3];
                for (var x=0; x<shuffle.Length;x++)
                {
                    // The upper bound is exclusive, so with three items this picks index 0 or 1;
                    // on the last pass Next(0, 0) returns 0.
                    var rand = rng.Next(0, (colorComponents.Count - 1));
                    shuffle[x] = colorComponents[rand];
                    colorComponents.RemoveAt(rand);
                }

                Metadata[i] = new DataseriesMetadata(i, $"Dataset_{i}", new ReportColor((byte)shuffle[0], (byte)shuffle[1], (byte)shuffle[2], 1), null);
            }

            double intervalSeconds = 1.0 / samplesPerSecond;

            // Ceiling counts a partial last interval, e.g. 2.5 s at 4 samples per second gives 10
            // points; zero samples per second gives an infinite interval and no points.
            var arrayLength = (int)Math.Ceiling(length.TotalSeconds / intervalSeconds);
            Dataset = new ResampledPoint[arrayLength];

            for (int i = 0; i < arrayLength; i++)
            {
                Dataset[i] = new ResampledPoint(TimeSpan.FromSeconds(intervalSeconds * i), dataseriesCount);
            }
        }

        /// <summary>
        /// Both references are swapped together, so the points and the metadata stay a matching
        /// pair.
        /// </summary>
        public void ReplaceData(ResampledPoint[] dataset, DataseriesMetadata[] metadata)
        {
            Dataset = dataset;
            Metadata = metadata;
        }
    }
