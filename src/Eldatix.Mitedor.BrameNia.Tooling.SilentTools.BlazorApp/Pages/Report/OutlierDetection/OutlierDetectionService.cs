using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.OutlierDetection;

public class OutlierDetectionService
{
    private readonly OutlierDetectionConfiguration _config;
    private readonly FeatureExtractor _featureExtractor;
    private readonly StandardScaler _scaler;

    public OutlierDetectionService(OutlierDetectionConfiguration config = null)
    {
        _config = config ?? new OutlierDetectionConfiguration();
        _featureExtractor = new FeatureExtractor();
        _scaler = new StandardScaler();
    }

    public async Task<List<Guid>> ProcessAndDetectOutliers(IList<BrameNiaDataModel> dataModels)
    {
        var result = await ProcessClusterAndDetectOutliers(dataModels);
        return result.OutlierIds;
    }

    // Returns full clustering information
    public async Task<ClusteringResult> ProcessClusterAndDetectOutliers(IList<BrameNiaDataModel> dataModels)
    {
        var result = new ClusteringResult();

        if (dataModels == null || !dataModels.Any())
            return result;

        // Extract series data
        var validDataModels = new List<BrameNiaDataModel>();
        var allSeriesData = new List<IEnumerable<KeyValuePair<TimeSpan, double>>>();

        foreach (var dataModel in dataModels)
        {
            if (dataModel?.Id == null)
                continue;

            // Get series values
            var data = await dataModel.GetDataSeriesValuesByDataTypeIdAsync("ef45eeef-d42c-47a2-abf9-111f337904c2");
            var seriesValues = data != null && data.Count > 0 ? data[0].Item2 : null;

            if (seriesValues == null || !seriesValues.Any())
            {
                // Mark as outlier and set cluster to -1
                result.OutlierIds.Add(dataModel.Id.Value);
                result.ClusterAssignments[dataModel.Id.Value] = -1;
                continue;
            }

            validDataModels.Add(dataModel);
            allSeriesData.Add(seriesValues);
        }

        if (validDataModels.Count == 0)
            return result;

        try
        {
            // Process all series to have common timestamps
            var processedDataAsDoubleArray = TimeSeriesProcessor.ProcessMultipleDataSeries(
                allSeriesData,
                _config.TargetSampleCount);

            // Extract features
            var featureMatrix = _featureExtractor.ExtractFeatures(
                processedDataAsDoubleArray,
                _config.SamplingRate);

            // Scale features
            var scaledFeatures = _scaler.FitTransform(featureMatrix);

            // Apply K-means clustering with specified number of clusters
            var kmeans = new KMeans(
                nClusters: Math.Min(_config.NumberOfClusters, validDataModels.Count), // Ensure we don't try to create more clusters than data points
                maxIterations: _config.MaxIterations,
                randomSeed: _config.RandomSeed);

            var clusterLabels = kmeans.FitPredict(scaledFeatures);

            // Detect outliers (records outside the largest cluster)
            var isOutlier = OutlierDetector.DetectOutliers(
                scaledFeatures,
                clusterLabels,
                _config.OutlierThreshold);

            // Map results back to the original models but PRESERVE cluster assignments
            for (int i = 0; i < validDataModels.Count; i++)
            {
                var model = validDataModels[i];
                if (model.Id.HasValue)
                {
                    // Store the cluster assignment for ALL records
                    result.ClusterAssignments[model.Id.Value] = clusterLabels[i];

                    if (isOutlier[i])
                        result.OutlierIds.Add(model.Id.Value);
                }
            }

            // Record how many clusters were actually used
            result.ClusterCountUsed = clusterLabels.Distinct().Count();
        }
        catch (Exception)
        {
        }

        return result;
    }

    // Methods to adjust the number of clusters
    public void UpdateNumberOfClusters(int k)
    {
        if (k > 0)
        {
            _config.NumberOfClusters = k;
        }
    }

    public int GetNumberOfClusters()
    {
        return _config.NumberOfClusters;
    }
}
