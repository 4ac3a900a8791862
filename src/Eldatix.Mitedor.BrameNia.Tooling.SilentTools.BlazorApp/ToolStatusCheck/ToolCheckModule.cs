/*
 * Runs a hit-based check on the current tool. It follows whichever tool is current and starts a
 * recording. It measures the resting level and noise of the X and Y accelerometer channels, then
 * builds a reactive pipeline that catches each hit, rates its strength and direction, and adds the
 * normalized impulse to CurrentMeasurement. Status properties, StateChangedEvent, the HitDetected
 * counter and, on one tool type, the LED colour report each step. Stopping disposes the pipeline
 * and stops the recording, then saves the data model or deletes its file, or leaves it for a later
 * save or dispose call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Bobben;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.ToolCheck;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;
using Arithmetic = Eldatix.Mitedor.Common.Processing.Arithmetic;
using Logic = Eldatix.Mitedor.Common.Processing.Logic;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;

/// <summary>
/// Keeps the pipeline state, the last hit's results and the reference data between
/// StartToolCheckAsync and StopToolCheckAsync calls.
/// </summary>
public class ToolCheckModule
{
    private readonly ICurrentToolService currentToolService;
    private readonly IDataModelRecorderService dataModelRecorderService;
    private readonly INotificationService notificationService;
    /// <summary>
    /// Holds every pipeline unit and subscription created by StartToolCheckAsync as one disposable,
    /// so StopToolCheckAsync can tear the whole chain down at once.
    /// </summary>
    private IDisposable accelerometerSubscription;

    private readonly IRecordDatabase recordDatabase;
    /// <summary>
    /// Counts captured hits: it is set to 0 on start and increased by one each time a pair of hit
    /// buffers is emitted.
    /// </summary>
    private readonly DataSource<int> hitDetected = new DataSource<int>();

    public ToolCheckModule(
        ICurrentToolService currentToolService,
        IDataModelRecorderService dataModelRecorderService,
        IRecordDatabase recordDatabase,
        INotificationService notificationService)
    {
        this.currentToolService = currentToolService;
        this.dataModelRecorderService = dataModelRecorderService;
        this.recordDatabase = recordDatabase;
        this.notificationService = notificationService;
        // The tool-change hook moves the state handler to each new tool, and the check below
        // covers a tool that was already current before this module existed.
        currentToolService.CurrentToolChanged += CurrentToolService_CurrentToolChanged;

        if (currentToolService.CurrentTool is not null)
        {
            currentToolService.CurrentTool.StateChanged += CurrentTool_StateChanged;
        }
    }

    /// <summary>
    /// Unhooks the old tool before hooking the new one, so state changes reach the handler from
    /// only the current tool.
    /// </summary>
    private void CurrentToolService_CurrentToolChanged(object? sender, ValueChangedEventArgs<IToolRepresentation> e)
    {
        if (e.OldValue is not null)
        {
            e.OldValue.StateChanged -= CurrentTool_StateChanged;
        }

        if (e.NewValue is not null)
        {
            e.NewValue.StateChanged += CurrentTool_StateChanged;
        }
    }

    /// <summary>
    /// While a check is running, any tool state other than ReadingToolInformation counts as a lost
    /// connection. The check is stopped with discarding, which deletes the recorded file, and only
    /// then is the user notified.
    /// </summary>
    private async void CurrentTool_StateChanged(object? sender, ValueChangedEventArgs<ToolRepresentationState> e)
    {
        if (State is ToolCheckState.Running && e.NewValue is not ToolRepresentationState.ReadingToolInformation)
        {
            await StopToolCheckAsync(true);
            notificationService?.Notify(this, "StatusEnum_LOST_CONNECTION", "ToolCheck_LostConnection",
                priority: NotificationPriority.CustomerConfirmation);
        }
    }

    public ToolStatusMeasurement? CurrentMeasurement { get; private set; }

    public ToolStatusMeasurement? SelectedComparisonMeasurement => _referenceMeasurement;

    private ToolStatusMeasurement? _referenceMeasurement { get; set; }

    public BrameNiaDataModel? ReferenceDataModel { get; private set; }

    public BrameNiaDataModel? CurrentDataModel { get; private set; }

    public MeasurementMetadataModel? CurrentMetadata { get; set; } = null;

    public ToolCheckState State { get; private set; } = ToolCheckState.Stopped;

    public static TimeSpan PreHitSampleTime => ToolCheckSettings.PreHitSampleTime;

    public static TimeSpan PostHitSampleTime => ToolCheckSettings.PostHitSampleTime;

    public static TimeSpan TotalSampleTime => PreHitSampleTime + PostHitSampleTime;

    public double TriggerLevel => ToolCheckSettings.TriggerLevel;

    public double MinimumAmplitude => ToolCheckSettings.MinimumAmplitude;
    public double MaximumAmplitude => ToolCheckSettings.MaximumAmplitude;
    public double AngleSpan => ToolCheckSettings.AngleSpan;
    public double AngleCenter => ToolCheckSettings.AngleCenter;

    public double LastHitAmplitude { get; private set; }

    public double LastHitAngle { get; private set; }

    public bool IsLastHitAmplitudeApproved { get; private set; }

    public bool IsLastHitAngleApproved { get; private set; }

    public double[][]? LastHitSamples { get; private set; }

    public ISingleDataSource<int> HitDetected => hitDetected;

    public event EventHandler? StateChangedEvent;

    /// <summary>
    /// Stores the reference model and loads the tool-check measurement held in it; a non-null
    /// ReferenceDataModel later makes StopToolCheckAsync save automatically.
    /// </summary>
    public async Task SetReferenceDataModel(BrameNiaDataModel dataModel)
    {
        ReferenceDataModel = dataModel;
        _referenceMeasurement = await ToolCheckDataModelOperations.GetToolCheckAsync(dataModel);
    }

    public void ResetReference()
    {
        ReferenceDataModel = null;
        _referenceMeasurement = null;
    }

    /// <summary>
    /// Only a SilentToolsRepresentation provides name and serial number; any other tool, or no
    /// tool, yields (null, null).
    /// </summary>
    public (string? ToolName, string? ToolSerialNo) GetToolNameAndSerialNo()
    {
        if (currentToolService.CurrentTool is SilentToolsRepresentation silentTool)
        {
            return (silentTool.Name, silentTool.Information.SerialNumber);
        }

        return (null, null);
    }

    /// <summary>
    /// Metadata is only created when the tool has a name; otherwise CurrentMetadata keeps whatever
    /// value it had.
    /// </summary>
    public void InitiateMetadata()
    {
        var toolName = GetToolNameAndSerialNo().ToolName;
        if (toolName != null)
        {
            CurrentMetadata = new MeasurementMetadataModel()
            {
                ToolName = toolName,
                IsNameProtected = true,
                IsReference = true
            };
        }
    }

    /// <summary>
    /// Does nothing unless the current tool is an IToolCheckSource; State is then left unchanged.
    /// </summary>
    public async Task StartToolCheckAsync()
    {
        if (currentToolService.CurrentTool is IToolCheckSource toolCheckSource)
        {
            // State becomes Running before the awaits below, so the lost-connection handler
            // already applies while recording starts and the baseline is sampled.
            State = ToolCheckState.Running;
            hitDetected.AddData(0);
            var subscriptions = new List<IDisposable>();
            // Turns off angle-driven colouring so that the LED can show hit results instead.
            if (currentToolService.CurrentTool is BobbenRepresentation bobbenTool) bobbenTool.IsColorChangingOnToolAngle = false;
            
            await dataModelRecorderService.StartRecordingWithSpecificValuesAsync(currentToolService.CurrentTool,
                "67c07442-da78-48d7-b8a7-99b11fa9c0c9",
                "f5781a80-5bbc-44cb-9c0a-cfec193d827c",
                "609fcd1d-e694-420f-9c06-62b9af53533b",
                "13046951-2b8f-4b37-b8be-398896878065");

            // The measurement is sized by the sensor sample rate; normalized impulses are appended
            // to it by the bundle subscription further down.
            CurrentMeasurement = new ToolStatusMeasurement(toolCheckSource.AccelerometerSource.SampleRate);

            // setup hit observer pipeline
            var xSource = toolCheckSource.AccelerometerSource.GetXFromSensorIndex(toolCheckSource.AccelerometerSensorIndex);
            var ySource = toolCheckSource.AccelerometerSource.GetYFromSensorIndex(toolCheckSource.AccelerometerSensorIndex);
            // The baseline window is TotalSampleTime times the sample rate per axis, truncated by
            // the cast; e.g. 0.5 s at 1000 Hz takes 500 samples from X and 500 from Y.
            var sampleTasks = new[]
            {
                xSource.Take((int)(TotalSampleTime.TotalSeconds * toolCheckSource.AccelerometerSource.SampleRate)).ToList().ToTask(),
                ySource.Take((int)(TotalSampleTime.TotalSeconds * toolCheckSource.AccelerometerSource.SampleRate)).ToList().ToTask()
            };
            // Start returns only after both baseline windows are full, and any movement during
            // that time becomes part of the baseline.
            var levels = await Task.WhenAll(sampleTasks);
            // Index 0 is X and index 1 is Y in both arrays; the means are removed from the live
            // signals below.
            double[] dcLevels = levels.Select(buffer => buffer.AverageFallback()).ToArray();
            double[] levelStds = levels.Select(buffer => buffer.GetStandardDeviation(buffer.Count)).ToArray();
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "DC levels: X: {0}, Y: {1}", dcLevels[0], dcLevels[1]);
            }

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Standard deviations: X: {0}, Y: {1}", levelStds[0], levelStds[1]);
            }
            
            // The hit threshold is eight times the combined noise of both axes; e.g. standard
            // deviations 0.03 and 0.04 give 8 * sqrt(0.0009 + 0.0016) = 8 * 0.05 = 0.4.
            var noiseLevel = 8 * Math.Sqrt(Math.Pow(levelStds[0], 2) + Math.Pow(levelStds[1], 2));
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Calculated trigger level: {0}", noiseLevel);
            }

            // Removing the resting level centres each axis on zero, so vector lengths and angles
            // measure deviation from rest.
            var xSubtract = new Arithmetic.SubtractConstant(xSource, dcLevels[0]);
            subscriptions.Add(xSubtract);

            var ySubtract = new Arithmetic.SubtractConstant(ySource, dcLevels[1]);
            subscriptions.Add(ySubtract);

            // Each trigger buffer holds the full window; the second count is the post-hit part,
            // and Size minus PostTriggerSampleCount is later used as the pre-hit sample count.
            var bufferX = new TriggerBuffer<double>(xSubtract,
                (int)(TotalSampleTime.TotalSeconds * toolCheckSource.AccelerometerSource.SampleRate),
                (int)(PostHitSampleTime.TotalSeconds * toolCheckSource.AccelerometerSource.SampleRate));
            subscriptions.Add(bufferX);

            var bufferY = new TriggerBuffer<double>(ySubtract,
                (int)(TotalSampleTime.TotalSeconds * toolCheckSource.AccelerometerSource.SampleRate),
                (int)(PostHitSampleTime.TotalSeconds * toolCheckSource.AccelerometerSource.SampleRate));
            subscriptions.Add(bufferY);

            // Each emitted buffer is reduced to one signed peak value by FindMinMax.
            var maxX = new SingleProcessingUnit<double[], double>(bufferX, FindMinMax);
            subscriptions.Add(maxX);
            var maxY = new SingleProcessingUnit<double[], double>(bufferY, FindMinMax);
            subscriptions.Add(maxY);

            // The signed X and Y peaks give the hit amplitude (vector length) and hit angle, which
            // are stored in LastHitAmplitude and LastHitAngle.
            var vector2Max = new Vector2Length(maxX, maxY, true);
            subscriptions.Add(vector2Max);
            subscriptions.Add(vector2Max.Subscribe(maxVector => LastHitAmplitude = maxVector));

            var hitAngle = new Angle(maxX, maxY, true);
            subscriptions.Add(hitAngle);
            subscriptions.Add(hitAngle.Subscribe(angle => LastHitAngle = angle));

            // The live DC-free vector length is compared with the calibrated noiseLevel, not with
            // the TriggerLevel setting.
            var vector2 = new Vector2Length(xSubtract, ySubtract, true);
            subscriptions.Add(vector2);
            var triggerLevel = new Constant<double>(noiseLevel);
            subscriptions.Add(triggerLevel);

            var comparator = new Comparator(vector2, triggerLevel, 0, false);
            subscriptions.Add(comparator);

            // Distinct passes only changes of the comparison, and the handler acts on a true
            // result. Both buffers are triggered together only if neither is already triggered, so
            // a hit that crosses the threshold again during capture does not restart it.
            var distinctComparator = new Distinct<bool>(comparator);
            subscriptions.Add(distinctComparator);
            subscriptions.Add(distinctComparator.Subscribe(async isOverThreshold =>
                {
                    if (isOverThreshold && !bufferX.IsTriggered && !bufferY.IsTriggered)
                    {
                        bufferX.Trigger();
                        bufferY.Trigger();
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, "Trigger with index: X: {0}, Y: {1}", bufferX.Index, bufferY.Index);
                        }

                        // Only a BobbenRepresentation gets the intermediate HitDetected status and
                        // the purple LED.
                        if (currentToolService.CurrentTool is BobbenRepresentation)
                        {
                            HitStatus = ToolCheckHitStatus.HitDetected;
                            StateChangedEvent?.Invoke(this, EventArgs.Empty);
                            await SetLedColorAsync(ColorName.Purple);
                        }
                    }
                }
                ));

            var minimumAmplitude = new Constant<double>(MinimumAmplitude);
            subscriptions.Add(minimumAmplitude);

            var maximumAmplitude = new Constant<double>(MaximumAmplitude);
            subscriptions.Add(maximumAmplitude);

            // A hit's amplitude is approved when the peak vector length lies between the
            // configured minimum and maximum.
            var amplitudeIsInRange = new IsInRange(vector2Max, minimumAmplitude, maximumAmplitude, false);
            subscriptions.Add(amplitudeIsInRange);
            subscriptions.Add(amplitudeIsInRange.Subscribe(inRange => IsLastHitAmplitudeApproved = inRange));

            // The accepted angle window is AngleCenter ± AngleSpan/2; e.g. centre 90 and span 40
            // give 70 to 110.
            var angleConstantLow = new Constant<double>(AngleCenter - AngleSpan / 2d);
            subscriptions.Add(angleConstantLow);
            var angleConstantHigh = new Constant<double>(AngleCenter + AngleSpan / 2d);
            subscriptions.Add(angleConstantHigh);
            var angleInRange = new IsAngleInRange(hitAngle, angleConstantLow, angleConstantHigh, false);

            subscriptions.Add(angleInRange);
            subscriptions.Add(angleInRange.Subscribe(angleInRange =>
                {
                    IsLastHitAngleApproved = angleInRange;
                }
            ));

            // A hit is approved only when both amplitude and angle are in range. The result sets
            // all three status properties and, on a Bobben tool, turns the LED green or red.
            var bufferAnd = new Logic.And((ISingleDataSource<bool>)amplitudeIsInRange, angleInRange, true);
            subscriptions.Add(bufferAnd);
            subscriptions.Add(bufferAnd.Subscribe(async isApproved =>
                {
                    if (isApproved)
                    {
                        HitStatus = ToolCheckHitStatus.HitApproved;
                        HitDirectionStatus = ToolCheckHitDirectionStatus.WithinTolerance;
                        HitForceStatus = ToolCheckHitForceStatus.WithinTolerance;
                        StateChangedEvent?.Invoke(this, EventArgs.Empty);
                        if (currentToolService.CurrentTool is BobbenRepresentation)
                        {
                            await SetLedColorAsync(ColorName.Green);
                        }
                    }
                    else
                    {
                        HitStatus = ToolCheckHitStatus.HitNotApproved;
                        // The force status compares the peak length with the same limits, so an
                        // amplitude rejection is reported as UnderTolerance or OverTolerance.
                        if (vector2Max.Output < MinimumAmplitude)
                        {
                            HitForceStatus = ToolCheckHitForceStatus.UnderTolerance;
                        }
                        else if (vector2Max.Output > MaximumAmplitude)
                        {
                            HitForceStatus = ToolCheckHitForceStatus.OverTolerance;
                        }
                        else
                        {
                            HitForceStatus = ToolCheckHitForceStatus.WithinTolerance;
                        }

                        // An out-of-range angle is classed by the half-turn from AngleCenter to
                        // AngleCenter+180. With centre 90, that half is 90 to 270: a hit at 130 is
                        // reported as CCW_FromTolerance, and a hit at 40 as CW_FromTolerance.
                        if (!angleInRange.Output)
                        {
                            var lowerNormal = IsAngleInRange.Normalize(0, 360, AngleCenter);
                            var higherNormal = IsAngleInRange.Normalize(0, 360, AngleCenter + 180);
                            var value = IsAngleInRange.Normalize(0, 360, hitAngle.Output);

                            if (IsAngleInRange.InRange(lowerNormal, higherNormal, value))
                            {
                                HitDirectionStatus = ToolCheckHitDirectionStatus.CCW_FromTolerance;
                            }
                            else
                            {
                                HitDirectionStatus = ToolCheckHitDirectionStatus.CW_FromTolerance;
                            }
                        }
                        else
                        {
                            HitDirectionStatus = ToolCheckHitDirectionStatus.WithinTolerance;
                        }

                        StateChangedEvent?.Invoke(this, EventArgs.Empty);

                        if (currentToolService.CurrentTool is BobbenRepresentation)
                        {
                            await SetLedColorAsync(ColorName.Red);
                        }
                    }
                }
            ));

            // The captured buffers reach normalization through gates fed by the approval result,
            // so what goes into CurrentMeasurement depends on that result. The lastSamples bundle
            // below takes the buffers directly.
            var gateX = new Gate<double[]>(bufferX, bufferAnd, true, false);
            subscriptions.Add(gateX);

            var gateY = new Gate<double[]>(bufferY, bufferAnd, true, false);
            subscriptions.Add(gateY);

            // The pre-hit sample count is the buffer size minus the post-trigger count; e.g. 500 -
            // 300 = 200. The TriggerLevel setting is used here, not the calibrated noiseLevel.
            var normalizedX = new NormalizeImpulse(gateX, TriggerLevel, toolCheckSource.AccelerometerSource.SampleRate, bufferX.Size - bufferX.PostTriggerSampleCount);
            subscriptions.Add(normalizedX);
            var normalizedY = new NormalizeImpulse(gateY, TriggerLevel, toolCheckSource.AccelerometerSource.SampleRate, bufferY.Size - bufferY.PostTriggerSampleCount);
            subscriptions.Add(normalizedY);

            var bundle = new Bundle<double[]>(new[] { normalizedX, normalizedY });
            subscriptions.Add(bundle);
            // Each bundled X/Y pair of normalized impulses is appended to the current measurement.
            subscriptions.Add(bundle.Subscribe(CurrentMeasurement.AddImpulse));

            // Every emitted X/Y buffer pair becomes LastHitSamples and raises the HitDetected
            // count, approved or not.
            var lastSamples = new Bundle<double[]>(new ISingleDataSource<double[]>[] { bufferX, bufferY });
            subscriptions.Add(lastSamples);
            subscriptions.Add(lastSamples.Subscribe(value =>
            {
                LastHitSamples = value;
                hitDetected.AddData(hitDetected.Output + 1);
            }));

            // CompositeDisposable disposes in list order. Reversing the list releases
            // subscriptions and downstream units before the sources they read from.
            subscriptions.Reverse();
            accelerometerSubscription = new CompositeDisposable(subscriptions);
            // Ready is reported only after the whole pipeline exists, after the baseline wait.
            HitStatus = ToolCheckHitStatus.Ready;
            StateChangedEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    public ToolCheckHitStatus HitStatus { get; private set; } = ToolCheckHitStatus.NotReady;
    public ToolCheckHitDirectionStatus HitDirectionStatus { get; private set; } = ToolCheckHitDirectionStatus.NotReady;
    public ToolCheckHitForceStatus HitForceStatus { get; private set; } = ToolCheckHitForceStatus.NotReady;

    /// <summary>
    /// Returns at once unless a check is running, so repeated or concurrent stop calls after the
    /// first have no effect.
    /// </summary>
    public async Task StopToolCheckAsync(bool isDiscarding = false)
    {
        if (State != ToolCheckState.Running)
        {
            return;
        }

        // Listeners see Stopping and NotReady before the pipeline is torn down and the recording
        // is finished.
        State = ToolCheckState.Stopping;
        HitStatus = ToolCheckHitStatus.NotReady;
        StateChangedEvent?.Invoke(this, EventArgs.Empty);
        accelerometerSubscription?.Dispose();
        CurrentDataModel = await dataModelRecorderService.StopRecordingAsync();

        // An automatic save happens only with a reference set and no discarding. Otherwise
        // CurrentDataModel is kept for a later SaveCurrentMeasurement or DisposeCurrentMeasurement
        // call.
        if (!isDiscarding && ReferenceDataModel is not null)
        {
            await SaveCurrentMeasurementAsync();
        }
        
        // A discarded run leaves no recording file behind.
        if (isDiscarding && File.Exists(CurrentDataModel.FilePath))
        {
            File.Delete(CurrentDataModel.FilePath);
        }

        State = ToolCheckState.Stopped;
    }

    /// <summary>
    /// Returns the largest absolute sample, signed by the first sample whose magnitude exceeds
    /// TriggerLevel. For [0.1, -0.6, 0.9] with TriggerLevel 0.5, the sign is -1 and the result is
    /// -0.9. If no sample exceeds the level, or the array is empty, the result is 0.
    /// </summary>
    private double FindMinMax(double[] inputArray)
    {
        if (inputArray.Length == 0)
        {
            return 0;
        }

        var firstOccurrenceSign = 0d;
        for (var i = 0; i < inputArray.Length; i++)
        {
            if (firstOccurrenceSign == 0 && Math.Abs(inputArray[i]) > TriggerLevel)
            {
                firstOccurrenceSign = inputArray[i] / Math.Abs(inputArray[i]);
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "Found first above threshold: {0}", firstOccurrenceSign);
                }
                break;
            }
        }

        return firstOccurrenceSign * inputArray.Select(Math.Abs).Max();
    }

    /// <summary>
    /// Deletes the recorded file if present and clears the reference, data model and metadata, so
    /// the next run starts without them.
    /// </summary>
    public void DisposeCurrentMeasurement()
    {
        if (CurrentDataModel is not null && File.Exists(CurrentDataModel.FilePath))
        {
            File.Delete(CurrentDataModel.FilePath);
        }

        ResetReference();
        CurrentDataModel = null;
        CurrentMetadata = null;
    }

    /// <summary>
    /// Fire-and-forget entry for callers that cannot await; it runs the same save as the automatic
    /// path.
    /// </summary>
    public async void SaveCurrentMeasurement()
    {
        await SaveCurrentMeasurementAsync();
    }

    /// <summary>
    /// Copies the user metadata onto the data model's process fields before saving the cut file,
    /// then upserts the model into the record database when one was injected. Both are cleared
    /// afterwards, so a second call does nothing.
    /// </summary>
    private async Task SaveCurrentMeasurementAsync()
    {
        if (CurrentDataModel is not null)
        {
            if (CurrentMetadata is not null)
            {
                CurrentDataModel.Process.CustomerHolderName = CurrentMetadata.HolderName;
                CurrentDataModel.Process.MachineName = CurrentMetadata.MachineName;
                CurrentDataModel.Process.CustomerToolName = CurrentMetadata.ToolName;
                CurrentDataModel.Process.Comment = CurrentMetadata.Comment;
                CurrentDataModel.Process.ToolDiameterMm = CurrentMetadata.BarDiameterInMm;
                CurrentDataModel.Process.ToolOverhangMm = CurrentMetadata.OverhangLengthInMm;
                CurrentDataModel.IsReference = CurrentMetadata.IsReference;
            }

            var result = await CutFileOperations.SaveAsync(CurrentDataModel);
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Saved metadata to cut file: {0}", result);
            }

            if (recordDatabase is not null)
            {
                await recordDatabase.UpsertDataModelAsync(CurrentDataModel);
            }

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Update record database finished");
            }
            
            CurrentDataModel = null;
            CurrentMetadata = null;
        }
    }

    /// <summary>
    /// Lets a Bobben tool change colour with its angle again; other tools are left alone.
    /// </summary>
    public async Task ActivateToolCheckLevelAsync()
    {
        if (currentToolService.CurrentTool is BobbenRepresentation bobbenTool)
        {
            bobbenTool.IsColorChangingOnToolAngle = true;
        }
    }

    /// <summary>
    /// Stops angle-driven colouring and restores the primary colour, so no hit colour is left on
    /// the LED.
    /// </summary>
    public async Task DeactivateToolCheckLevelAsync()
    {
        if (currentToolService.CurrentTool is BobbenRepresentation bobbenTool)
        {
            bobbenTool.IsColorChangingOnToolAngle = false;
            await SetToPrimaryColor();
        }
    }

    public async Task SetToPrimaryColor()
    {
        if (currentToolService.CurrentTool is BobbenRepresentation bobbenTool)
        {
            await bobbenTool.SetToPrimaryColor();
        }
    }

    /// <summary>
    /// Only a Bobben tool has an LED to set. A NullReferenceException from the write is logged and
    /// not rethrown, so hit handlers that call this carry on.
    /// </summary>
    public async Task SetLedColorAsync(ColorName color, double brightness = 1)
    {
        if (currentToolService.CurrentTool is not null)
        {
            if (currentToolService.CurrentTool is BobbenRepresentation bobbenTool)
            {
                try
                {
                    await bobbenTool.SetLedColorAsync(color, brightness);
                }
                catch (NullReferenceException e)
                {
                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information, "Could not write LED color to ToolCheck");
                    }
                }
            }
        }
    }
}
