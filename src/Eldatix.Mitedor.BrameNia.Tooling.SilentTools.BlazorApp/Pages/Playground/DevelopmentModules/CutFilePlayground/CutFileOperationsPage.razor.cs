using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using Eldatix.Mitedor.BrameNia.Tooling.Calibration;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Collections;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.CutFilePlayground;

[Route("/playground/cutfileoperations")]
public partial class CutFileOperationsPage : ComponentBase
{
    [Inject] public required INotificationService NotificationService { get; set; }
    [Inject] public required IStoragePathProvider StoragePathProvider { get; set; }
    [Inject] public required IRecordDatabase RecordDatabase { get; set; }

    ReportListModal? ReportModal;
    BrameNiaDataModel? _dataModel;
    ProgressBar? fixCorruptedCutFilesProgressBar;
    ProgressBar? parseCutFileProgressBar;
    ProgressBar? parseManyCutFileProgressBar;

    private async void OnSelectHandler(RecordingIndex recordingIndex)
    {
        ReportModal?.Deactivate();
        if (recordingIndex?.Path != null)
        {
            _dataModel = await CutFileOperations.ReadAllFromFileAsync(recordingIndex.Path);
        }
        await LoadCutFileAsync();
        await InvokeAsync(StateHasChanged);
        keyId = Guid.NewGuid();
    }

    async Task LoadCutFileAsync()
    {
        if (_dataModel is null)
        {
            NotificationService.Notify(sender: this, "Error", "Failed to open current data model.");
            return;
        }

        _ = _dataModel?.Tool.ToolTypeId.ToString() ?? string.Empty;
    }

    private async Task DuplicateCutFileAsync()
    {
        IEnumerable<FileRequestInfo> fileResponses = await NotificationService.NotifyRequestFileAsync(
            sender: this,
            connectionId: null,
            title: "Select .cut File",
            message: "Select a .cut file to duplicate",
            fileTypes: new[] { ".cut" }
        );
        FileRequestInfo? fileResponse = fileResponses?.FirstOrDefault();
        if (fileResponse is not null)
        {
            _ = await CutFileOperations.ReadAllFromStreamAsync(
                entireFileMemoryStream: fileResponse.FileStream);

            BrameNiaDataModel newDataModel = BrameNiaDataModel.CreateNew();
        }
    }

    private async Task CreateWithRandomNoiseFromBaseCutFileAsync()
    {
        IEnumerable<FileRequestInfo> fileResponse = await NotificationService.NotifyRequestFileAsync(
            sender: this,
            connectionId: null,
            title: "Select .cut File",
            message: "Select a .cut file to use as base",
            fileTypes: new[] { ".cut" }
        );
        FileRequestInfo? fileRequestInfo = fileResponse is not null ? fileResponse.FirstOrDefault() : null;
        if (fileRequestInfo is not null)
        {
            IEnumerable<IInputResponse> inputResponses = await NotificationService.NotifyRequestAsync(
                sender: this,
                connectionId: null,
                title: "Number of .cut files",
                message: "Noise level is the number that will be multiplied with the moving standard deviation of 1 second of data throughout the cut.",
                priority: NotificationPriority.CustomerInput,
                inputs: new IInputParameter[]
                {
                    new InputParameterNumber("Number of .cut files to generate", isRequired: true, prefilledInput: 1),
                    new InputParameterNumber("Noise level", isRequired: true, prefilledInput: 1),
                    new InputParameterText("Output path", isRequired: true, prefilledInput: StoragePathProvider.TempPath)
                }
            );
            List<double> cutFileOutputValues = inputResponses.Where(r => r.InputValueType == typeof(double))
                .Select(r => ((InputResponse<double>)r).Value)
                .ToList();
            int numberOfCopies = (int)cutFileOutputValues[0];
            double noiseLevel = cutFileOutputValues[1];
            if (numberOfCopies < 1)
            {
                NotificationService.Notify(this, "Error", "Number of .cut files to generate must be greater than 0.");
                return;
            }
            string? cutFileOutputPath = inputResponses.Where(r => r.InputValueType == typeof(string)).Select(r => ((InputResponse<string>)r).Value).FirstOrDefault();
            if (cutFileOutputPath is null)
            {
                cutFileOutputPath = StoragePathProvider.TempPath;
            }
            if (!Path.Exists(cutFileOutputPath))
            {
                _ = Directory.CreateDirectory(cutFileOutputPath);
            }
            BrameNiaDataModel? dataModelFromFile = await CutFileOperations.ReadAllFromStreamAsync(entireFileMemoryStream: fileRequestInfo.FileStream);
            if (dataModelFromFile is null)
            {
                NotificationService.Notify(this, "Error", $"Failed to read data model from file {fileRequestInfo.FileName}");
                return;
            }

            DateTime startTimeTotal = DateTime.Now;

            (NotificationProgress notificationProgress, IProgress<double>[] progressReports, TextWithArguments[] progressInfos) = NotificationService.NotifyProgress(this, "Generating .cut files", $"Generating {numberOfCopies} .cut files with noise level {noiseLevel}.", NotificationPriority.Info, numberOfProgresses: numberOfCopies);
            int totalNumberOfSamplesGenerated = 0;

            for (int i = 0; i < numberOfCopies; i++)
            {
                BrameNiaDataModel newDataModel = BrameNiaDataModel.CreateNew();
                newDataModel.ReferenceDataModelId = dataModelFromFile.Id;
                newDataModel.Name = $"{dataModelFromFile.Name} - Copy with noise {i + 1}";
                newDataModel.Description = $"Generated from {dataModelFromFile.Name} with description: {dataModelFromFile.Description}";
                newDataModel.System = dataModelFromFile.System;
                newDataModel.ProcessStatuses = dataModelFromFile.ProcessStatuses;
                newDataModel.PointsOfInterests = [.. dataModelFromFile.PointsOfInterests.Where(poi => poi.Source != PointOfInterestSource.DetectedAutomaticallyAfter)];
                newDataModel.Process = dataModelFromFile.Process;
                newDataModel.Tags = dataModelFromFile.Tags;
                newDataModel.Tool = dataModelFromFile.Tool;
                newDataModel.PurposeId = dataModelFromFile.PurposeId;
                newDataModel.FilePath = Path.Combine(cutFileOutputPath, $"{fileRequestInfo.FileName.TrimEnd(".cut".ToCharArray())}-{startTimeTotal:yyyyMMdd-HHmmss}-{i + 1:D5}.cut");

                TextWithArguments progressInfoCopy = progressInfos[0];
                progressInfoCopy.UpdateText($"({i + 1}/{numberOfCopies})");
                TextWithArguments progressInfoCurrentFile = progressInfos[1];
                progressInfoCurrentFile.UpdateText($"Creating {newDataModel.ShortFileName}");
                IProgress<double> progress = progressReports[i];

                StringBuilder progressStringBuilder = new();
                List<(PointOfInterest PointOfInterest, Guid? DataSeriesId)> originalPoiSeriesIds = [.. newDataModel.PointsOfInterests.Select(p => (p, p.DataSeriesId))];

                foreach (DataDescription dataSeriesDescription in dataModelFromFile.DataDescriptions.Where(dd => dd.Classification == DataClassification.Raw))
                {
                    DataDescription dataSeriesDescriptionCopy = DataDescription.CreateNew();
                    dataSeriesDescriptionCopy.ReferenceTime = dataSeriesDescription.ReferenceTime;
                    dataSeriesDescriptionCopy.SensorIndex = dataSeriesDescription.SensorIndex;
                    dataSeriesDescriptionCopy.BufferSize = dataSeriesDescription.BufferSize;
                    dataSeriesDescriptionCopy.Description = dataSeriesDescription.Description;
                    dataSeriesDescriptionCopy.ElectronicSourceDeviceIds = dataSeriesDescription.ElectronicSourceDeviceIds;
                    dataSeriesDescriptionCopy.Classification = dataSeriesDescription.Classification;
                    dataSeriesDescriptionCopy.DataTypeId = dataSeriesDescription.DataTypeId;
                    dataSeriesDescriptionCopy.UnderlyingDataTypeEnum = DataType.Double;
                    dataSeriesDescriptionCopy.SamplePeriod = dataSeriesDescription.SamplePeriod;
                    dataSeriesDescriptionCopy.ClockSourceType = dataSeriesDescription.ClockSourceType;
                    dataSeriesDescriptionCopy.NumberOfSamples = dataSeriesDescription.NumberOfSamples;
                    dataSeriesDescriptionCopy.UnitOfMeasurement = dataSeriesDescription.UnitOfMeasurement;

                    newDataModel.DataDescriptions.Add(dataSeriesDescriptionCopy);
                    foreach (PointOfInterest poi in newDataModel.PointsOfInterests.Where(p => p.DataSeriesId == dataSeriesDescription.DataSeriesId))
                    {
                        poi.DataSeriesId = dataSeriesDescriptionCopy.DataSeriesId;
                    }

                    (Guid _, IEnumerable<KeyValuePair<TimeSpan, double>> values) = await dataModelFromFile.GetDataSeriesValuesByDataDescriptionAsync(dataSeriesDescription);

                    KeyValuePair<TimeSpan, double> firstValue = values.First();
                    TimeSpan firstSecondTimeStamp = firstValue.Key.Add(TimeSpan.FromSeconds(1));
                    int sampleRate = values.TakeWhile(kv => kv.Key < firstSecondTimeStamp).Count();
                    Random random = new();

                    newDataModel.DataSeries.Add(dataSeriesDescriptionCopy.DataSeriesId.GetValueOrDefault(), new Lazy<Task<IList<IDataPoint>>>(async () =>
                    {
                        int localI = i + 1;
                        IList<IDataPoint> values = [];
                        FixedSizeList<double> buffer = new(sampleRate);
                        foreach (IDataPoint dataPoint in await dataModelFromFile.DataSeries[dataSeriesDescription.DataSeriesId.GetValueOrDefault()].Value)
                        {
                            IEnumerable<double> inputValues = dataPoint.Values.AsEnumerable().Select(v => (double)Convert.ChangeType(v, typeof(double)));
                            foreach (double item in inputValues)
                            {
                                buffer.Add(item);
                            }

                            double movingStandardDeviation = Eldatix.Mitedor.Common.Math.Statistics.GetStandardDeviation(buffer, buffer.Count);

                            DataPoint<double> newDataPoint = new DataPoint<double>(dataPoint.Timestamp, inputValues.Select(v =>
                            {
                                totalNumberOfSamplesGenerated++;
                                return v + ((random.NextDouble() - 0.5) * noiseLevel * movingStandardDeviation);
                            }).ToArray());
                            values.Add(newDataPoint);
                        }
                        progressStringBuilder.Append(dataSeriesDescription.Description);
                        progressStringBuilder.Append('-');
                        progressInfos[0].UpdateText($"({localI}/{numberOfCopies}) {progressStringBuilder.ToString().TrimEnd('-')}");
                        return values;
                    }));
                }
                                
                _ = await CutFileOperations.SaveAsync(newDataModel, progress: progress);
                foreach ((PointOfInterest pointOfInterest, Guid? originalDataSeriesId) in originalPoiSeriesIds)
                {
                    pointOfInterest.DataSeriesId = originalDataSeriesId;
                }
            }
            notificationProgress.Close();
#if ANDROID
            await InvokeAsync(StateHasChanged);
#endif
            bool openDataFolder = await NotificationService.NotifyRequestBoolAsync(
                sender: this,
                connectionId: null,
                title: "Success",
                message: $"Generated {numberOfCopies} .cut files with noise level {noiseLevel} in {TimeSpan.FromMilliseconds(Math.Round((DateTime.Now - startTimeTotal).TotalMilliseconds)):g}. A total number of {totalNumberOfSamplesGenerated} samples were generated. Would you like to open the folder with the newly generated files ({cutFileOutputPath})?",
                priority: NotificationPriority.Info,
                trueButtonText: "Open data folder",
                falseButtonText: "Close"
                );
            if (openDataFolder && OperatingSystem.IsWindows())
            {
                _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { ArgumentList = { cutFileOutputPath } });
            }
        }
    }

    async Task FixCorruptedCutFilesAsync()
    {
    }

    private async Task ParseCurrentCutFileAsync()
    {
        if (_dataModel is null)
        {
            NotificationService.Notify(sender: this, "Error", "Failed to open current data model.");
            return;
        }

        await ParseCutFileAsync(dataModel: _dataModel);
    }

    private async Task ParseAllCutFilesAsync()
    {
        ((IProgress<double>?)parseManyCutFileProgressBar)?.Report(0);
        int numberOfRecordings = RecordDatabase.CountRecords();
        IEnumerable<RecordingIndex> recordings = RecordDatabase.GetRecordingIndexes(
            offset: 0,
            count: numberOfRecordings
        );

        RelayProgress<double>[] progressReports = new RelayProgress<double>[numberOfRecordings];
        for (int i = 0; i < progressReports.Length; i++)
        {
            int localI = i;
            progressReports[i] = new RelayProgress<double>(
                progressReport => (localI + progressReport) / numberOfRecordings,
                relayTargets: new IProgress<double>[]
                {
                parseManyCutFileProgressBar,
                }
            );
        }

        int j = 0;
        foreach (RecordingIndex recording in recordings)
        {
            if (string.IsNullOrEmpty(recording.Path))
            {
                continue;
            }
            BrameNiaDataModel? dataModel = await CutFileOperations.ReadAllFromFileAsync(
                recording.Path,
                progress: progressReports[j++]
            );

            if (dataModel is null)
            {
                continue;
            }

            await ParseCutFileAsync(
                dataModel: dataModel,
                isResetMinMax: true
            );
        }
    }

    double JalvonoIntensityMax;
    double JalvonoChatterMax;
    double JalvonoChatterPreAvgMin;
    double JalvonoChatterPreAvgMax;
    double JalvonoChatterPreMax;
    double JalvonoAccAvgMin;
    double JalvonoAccAvgMax;

    double maxLoad;
    double minForceX;
    double maxForceX;
    double minForceY;
    double maxForceY;
    double minForceZ;
    double maxForceZ;
    double minDeflection;
    double maxDeflection;

    double oldIntensityMax;
    double newIntensityMax;
    Dictionary<string, IList<double>> oldIntensityValues;
    Dictionary<string, IList<double>> newIntensityValues;
    Dictionary<string, IList<double>> graphSeries;

    private async Task ParseCutFileAsync(BrameNiaDataModel dataModel, bool isResetMinMax = true)
    {
        if (isResetMinMax)
        {
            JalvonoIntensityMax = 0;
            JalvonoChatterMax = 0;
            JalvonoChatterPreAvgMin = double.MaxValue;
            JalvonoChatterPreAvgMax = 0;
            JalvonoChatterPreMax = 0;
            JalvonoAccAvgMin = double.MaxValue;
            JalvonoAccAvgMax = 0;

            maxLoad = 0;
            minForceX = 0;
            maxForceX = 0;
            minForceY = 0;
            maxForceY = 0;
            minForceZ = 0;
            maxForceZ = 0;
            minDeflection = 0;
            maxDeflection = 0;
        }

        ((IProgress<double>?)parseCutFileProgressBar)?.Report(0);
        await InvokeAsync(StateHasChanged);
        await Task.Delay(10);

        if (dataModel is null)
        {
            NotificationService.Notify(sender: this, "Error", "Failed to open data models.");
            return;
        }

        if (CutFileAccelerometerSource.TryCreateFromDataModel(dataModel, out CutFileAccelerometerSource? accelerometerSource, out AccelerometerAppSettings? appSettings))
        {
            if (accelerometerSource is null || appSettings is null)
            {
                NotificationService.Notify(sender: this, "Error", "Failed to create accelerometer source from data model.");
                return;
            }

            if (dataModel.Tool.ToolTypeId == new Guid("ddccd7cf-a847-4b54-b228-a572166871d7"))
            {
                JalvonoSurfaceQualityProcessing surfaceQuality = new(accelerometerSource, appSettings);
                surfaceQuality.SetSurfaceFinishAcceleranceLinearMap(0, maxIntensity);

                List<double> oldIntensityValueList = [];
                List<double> newIntensityValueList = [];

                double oldIntensityMax = isResetMinMax ? 0 : this.oldIntensityMax;
                double newIntensityMax = isResetMinMax ? 0 : this.newIntensityMax;

                CompositeDisposable cleanupSubscriptions = [
                    surfaceQuality.OutputVibration.Subscribe(value => {
                        JalvonoChatterMax = Math.Max(value, JalvonoChatterMax);
                    })
                ];

                if (surfaceQuality.ProcessingUnits.TryGetValue("JalvonoSurfaceQualityProcessing-yVibrationAverage", out IDataSource? yVibrationAverage) && yVibrationAverage is ISingleDataSource<double> yVibrationAverageDouble)
                {
                    cleanupSubscriptions.Add(
                        yVibrationAverageDouble.Subscribe(value => {
                            JalvonoChatterPreAvgMax = Math.Max(value, JalvonoChatterPreAvgMax);
                            JalvonoChatterPreAvgMin = Math.Min(value, JalvonoChatterPreAvgMin);
                        })
                    );
                }
                if (surfaceQuality.ProcessingUnits.TryGetValue("JalvonoSurfaceQualityProcessing-yVibrationMaximum", out IDataSource? yVibrationMaximum) && yVibrationMaximum is ISingleDataSource<double> yVibrationMaximumDouble)
                {
                    cleanupSubscriptions.Add(
                        yVibrationMaximumDouble.Subscribe(value => {
                            JalvonoChatterPreMax = Math.Max(value, JalvonoChatterPreMax);
                        })
                    );
                }
                if (surfaceQuality.ProcessingUnits.TryGetValue("JalvonoSurfaceQualityProcessing-surfaceAcceleranceMovingAverage", out IDataSource? surfaceAcceleranceMovingAverage) && surfaceAcceleranceMovingAverage is ISingleDataSource<double> surfaceAcceleranceMovingAverageDouble)
                {
                    cleanupSubscriptions.Add(
                        surfaceAcceleranceMovingAverageDouble.Subscribe(value => {
                            JalvonoAccAvgMax = Math.Max(value, JalvonoAccAvgMax);
                            JalvonoAccAvgMin = Math.Min(value, JalvonoAccAvgMin);
                        })
                    );
                }
                if (surfaceQuality.ProcessingUnits.TryGetValue("JalvonoSurfaceQualityProcessing-SurfaceFinishAcceleranceLinearMap", out IDataSource? surfaceFinishAcceleranceLinearMap) && surfaceFinishAcceleranceLinearMap is ISingleDataSource<double> surfaceFinishAcceleranceLinearMapDouble)
                {
                    cleanupSubscriptions.Add(
                        surfaceFinishAcceleranceLinearMapDouble.Subscribe(value =>
                        {
                            JalvonoIntensityMax = Math.Max(value, JalvonoIntensityMax);
                            oldIntensityMax = Math.Max(value, oldIntensityMax);
                            oldIntensityValueList.Add(value);
                        })
                    );
                }
                if (surfaceQuality.ProcessingUnits.TryGetValue("JalvonoSurfaceQualityProcessing-boxCoxLinear", out IDataSource? boxCoxLinear) && boxCoxLinear is ISingleDataSource<double> boxCoxLinearDouble)
                {
                    cleanupSubscriptions.Add(
                        boxCoxLinearDouble.Subscribe(value => {
                            newIntensityValueList.Add(value);
                            newIntensityMax = Math.Max(value, newIntensityMax);
                        })
                    );
                }

                await accelerometerSource.ProcessAsync(parseCutFileProgressBar);
                cleanupSubscriptions.Dispose();

                oldIntensityValues = new Dictionary<string, IList<double>>
                {
                    {"Intensity", oldIntensityValueList},
                };
                newIntensityValues = new Dictionary<string, IList<double>>
                {
                    {"zero", new List<double> { 0 }},
                    {"Intensity Box-Cox", newIntensityValueList},
                };
                graphSeries = new Dictionary<string, IList<double>>
                {
                    {"Intensity", oldIntensityValueList},
                    {"Intensity Box-Cox", newIntensityValueList},
                };

                this.oldIntensityMax = oldIntensityMax;
                this.newIntensityMax = newIntensityMax;

                await InvokeAsync(StateHasChanged);
            }
            else if (dataModel.Tool.ToolTypeId == new Guid("7e0ccbab-011c-4635-99ae-3417c40a6bdb"))
            {
                SurfaceQualityProcessing surfaceQuality = new(accelerometerSource, appSettings);
                await accelerometerSource.ProcessAsync(parseCutFileProgressBar);
            }
        }
        if (CutFileStrainSource.TryCreateFromDataModel(dataModel, out CutFileStrainSource? strainSource, out BlobContainer? container))
        {
            if (strainSource is null || container is null)
            {
                NotificationService.Notify(sender: this, "Error", "Failed to create accelerometer source from data model.");
                return;
            }

            StrainPreProcessingBase? preProcessing = null;
            if (dataModel.Tool.ToolTypeId == new Guid("ddccd7cf-a847-4b54-b228-a572166871d7"))
            {
                preProcessing = new JalvonoStrainPreProcessing(strainSource);
            }
            else if (dataModel.Tool.ToolTypeId == new Guid("7e0ccbab-011c-4635-99ae-3417c40a6bdb"))
            {
                preProcessing = new SilentToolsStrainPreProcessing(strainSource);
            }

            if (preProcessing is not null)
            {
                DeflectionProcessing deflectionProcessing = new(preProcessing, CalibrationValuesHelperStrain.GetCalibrationDeflectionX(container));
                LoadProcessing loadProcessing = new(preProcessing, container.GetCommonAppSettings()?.LoadMaximum, CalibrationValuesHelperStrain.GetCalibrationForceX(container), CalibrationValuesHelperStrain.GetCalibrationForceY(container), CalibrationValuesHelperStrain.GetCalibrationForceZ(container));

                CompositeDisposable cleanupSubscriptions = [
                    deflectionProcessing.OutputDeflection.Subscribe(value => {
                        minDeflection = Math.Min(minDeflection, value);
                        maxDeflection = Math.Max(maxDeflection, value);
                    }),
                    loadProcessing.OutputLoad.Subscribe(value => {
						maxLoad = Math.Max(maxLoad, value);
                    }),
                    loadProcessing.OutputForceX.Subscribe(value => {
						minForceX = Math.Min(minForceX, value);
                        maxForceX = Math.Max(maxForceX, value);
                    }),
                    loadProcessing.OutputForceY.Subscribe(value => {
						minForceY = Math.Min(minForceY, value);
						maxForceY = Math.Max(maxForceY, value);
					}),
                    loadProcessing.OutputForceZ.Subscribe(value => {
						minForceZ = Math.Min(minForceZ, value);
						maxForceZ = Math.Max(maxForceZ, value);
					})
                ];

                await strainSource.ProcessAsync(parseCutFileProgressBar);
                cleanupSubscriptions.Dispose();
            }
        }
    }

    Guid keyId = Guid.NewGuid();
    double maxIntensity = 1000;
}
