/*
 * Clusters the rows of a samples-by-features matrix into a fixed number of groups with k-means.
 * FitPredict seeds ClusterCenters with distance-weighted random picks. It then alternates
 * AssignPointsToClusters, which writes Labels, and UpdateCentroids, which moves each center to the
 * mean of its members, until a pass changes no label or the iteration limit is reached. Both
 * public properties are replaced on each FitPredict call and act as shared state between the
 * private steps, so assignment must run before each update.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.OutlierDetection;

public class KMeans
{
    private readonly int _nClusters;
    private readonly int _maxIterations;
    private readonly double _tolerance;
    private readonly Random _random;
    public double[,] ClusterCenters { get; private set; }
    public int[] Labels { get; private set; }

    /// <summary>
    /// The fixed default seed makes repeated fits on the same data pick the same starting centroids
    /// and return the same labels.
    /// </summary>
    public KMeans(int nClusters = 2, int maxIterations = 300, double tolerance = 1e-4,
    int randomSeed = 42)
    {
        _nClusters = nClusters;
        _maxIterations = maxIterations;
        _tolerance = tolerance;
        _random = new Random(randomSeed);
    }

    public int[] FitPredict(double[,] data)
    {
        int nSamples = data.GetLength(0);
        int nFeatures = data.GetLength(1);

        // Initialize centroids using k-means++ method
        ClusterCenters = InitializeCentroids(data, nSamples, nFeatures);
        // Labels start as all zeros, so on the first pass a point whose nearest center is cluster
        // 0 does not count as a change.
        Labels = new int[nSamples];

        for (int iter = 0; iter < _maxIterations; iter++)
        {
            bool labelsChanged = AssignPointsToClusters(data, nSamples, nFeatures);
            UpdateCentroids(data, nSamples, nFeatures);

            // The loop ends on the first pass that changes no label, or after maxIterations
            // passes. With maxIterations of zero or less, the k-means++ seeds stay as the centers
            // and every label is 0.
            if (!labelsChanged)
                break;
        }

        return Labels;
    }

    /// <summary>
    /// Initializes cluster centroids using the k-means++ algorithm
    /// </summary>
    private double[,] InitializeCentroids(double[,] data, int nSamples, int nFeatures)
    {
        double[,] centroids = new double[_nClusters, nFeatures];
        HashSet<int> chosenCentroids = new HashSet<int>();

        // Choose the first centroid randomly
        int firstCentroid = _random.Next(nSamples);
        // Indices already used as centroids are tracked so that their weight in later draws is
        // forced to zero.
        chosenCentroids.Add(firstCentroid);

        // Copy the first centroid
        for (int f = 0; f < nFeatures; f++)
        {
            centroids[0, f] = data[firstCentroid, f];
        }

        // Choose the remaining centroids
        for (int c = 1; c < _nClusters; c++)
        {
            double[] distances = new double[nSamples];
            double totalDistance = 0;

            // Calculate distances to the nearest centroid for each point
            for (int i = 0; i < nSamples; i++)
            {
                if (chosenCentroids.Contains(i))
                {
                    distances[i] = 0; // Already chosen as centroid
                    continue;
                }

                double minDist = double.MaxValue;

                // Find distance to nearest existing centroid
                for (int j = 0; j < c; j++)
                {
                    double[] point1 = new double[nFeatures];
                    double[] point2 = new double[nFeatures];

                    // Extract features for this point
                    for (int f = 0; f < nFeatures; f++)
                    {
                        point1[f] = data[i, f];
                        point2[f] = centroids[j, f];
                    }

                    // Calculate distance
                    double dist = MathUtils.EuclideanDistance(point1, point2);
                    // Each point's weight is its squared distance to the nearest chosen centroid,
                    // so distant points are much more likely to be drawn.
                    dist = dist * dist; // Squared distance for weighting

                    // Update minimum distance
                    minDist = Math.Min(minDist, dist);
                }

                distances[i] = minDist;
                totalDistance += minDist;
            }

            // Choose next centroid based on distribution of distances
            double threshold = _random.NextDouble() * totalDistance;
            double cumulative = 0;
            int chosenIndex = 0;

            // A point is drawn with probability proportional to its weight. For example, weights
            // 0, 4 and 1 give a total of 5; a NextDouble of 0.3 makes the threshold 1.5, and the
            // running sum first reaches it at index 1 (sum 4), so sample 1 becomes the centroid.
            // If every weight is 0, the threshold is 0 and index 0 is taken.
            for (int i = 0; i < nSamples; i++)
            {
                cumulative += distances[i];
                if (cumulative >= threshold)
                {
                    chosenIndex = i;
                    break;
                }
            }

            // Set this as a centroid
            chosenCentroids.Add(chosenIndex);

            // Copy the centroid
            for (int f = 0; f < nFeatures; f++)
            {
                centroids[c, f] = data[chosenIndex, f];
            }
        }

        return centroids;
    }

    private bool AssignPointsToClusters(double[,] data, int nSamples, int nFeatures)
    {
        bool labelsChanged = false;

        for (int sample = 0; sample < nSamples; sample++)
        {
            // Extract point coordinates
            double[] point = new double[nFeatures];
            for (int f = 0; f < nFeatures; f++)
            {
                point[f] = data[sample, f];
            }

            int closestCluster = 0;
            double minDistance = double.MaxValue;

            // Find closest cluster
            for (int cluster = 0; cluster < _nClusters; cluster++)
            {
                // Extract centroid coordinates
                double[] centroid = new double[nFeatures];
                for (int f = 0; f < nFeatures; f++)
                {
                    centroid[f] = ClusterCenters[cluster, f];
                }

                double distance = MathUtils.EuclideanDistance(point, centroid);

                // The strict comparison sends ties to the lowest cluster index.
                if (distance < minDistance)
                {
                    minDistance = distance;
                    closestCluster = cluster;
                }
            }

            if (Labels[sample] != closestCluster)
            {
                Labels[sample] = closestCluster;
                labelsChanged = true;
            }
        }

        return labelsChanged;
    }

    private void UpdateCentroids(double[,] data, int nSamples, int nFeatures)
    {
        double[,] newCenters = new double[_nClusters, nFeatures];
        int[] clusterCounts = new int[_nClusters];

        for (int sample = 0; sample < nSamples; sample++)
        {
            int cluster = Labels[sample];
            clusterCounts[cluster]++;

            for (int feature = 0; feature < nFeatures; feature++)
            {
                newCenters[cluster, feature] += data[sample, feature];
            }
        }

        for (int cluster = 0; cluster < _nClusters; cluster++)
        {
            // A cluster that lost all its points keeps its previous center instead of dividing by
            // zero.
            if (clusterCounts[cluster] > 0)
            {
                for (int feature = 0; feature < nFeatures; feature++)
                {
                    // Each center becomes the mean of its members: points (0,0) and (2,4) in one
                    // cluster give the center (1,2).
                    ClusterCenters[cluster, feature] = newCenters[cluster, feature] / clusterCounts[cluster];
                }
            }
        }
    }
}
