/*
 * Compares two tool status measurements and shows how far they deviate, optionally with comparison
 * graphs. On first render the component takes the current and selected comparison measurements
 * from the injected ToolCheckModule; later parameter changes rerun the same comparison. Compare
 * stores the X and Y deviation values. When graphs are active, it also builds FFT and impulse
 * chart data that pair left and right series. On dispose, the module's current measurement and
 * reference are cleared and the tool check is stopped.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SignalProcessing;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker;

public partial class ToolStatusCheckerPage_Result : SubscribingComponent
{
    [Inject] public ToolCheckModule ToolCheck { get; set; }
    [Inject] public ICurrentToolService CurrentToolService { get; set; }
    [Inject] public INotificationService NotificationService { get; set; }
    [Parameter] public ToolStatusMeasurement Reference { get; set; }
    [Parameter] public ToolStatusMeasurement SelectedComparisonMeasurement { get; set; }
    [Parameter] public bool IsGraphsActive { get; set; }
    [Parameter] public bool IsVerboseModeActive { get; set; }

    /// <summary>
    /// Runs only once, after the first render, and only when the module holds both measurements. It
    /// overwrites the Reference and SelectedComparisonMeasurement parameters with the module's
    /// values and starts the comparison without awaiting it, so rendering is not held up.
    /// </summary>
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            if (ToolCheck != null)
            {
                if (ToolCheck.SelectedComparisonMeasurement != null && ToolCheck.CurrentMeasurement != null)
                {
                    Reference = ToolCheck.CurrentMeasurement;
                    SelectedComparisonMeasurement = ToolCheck.SelectedComparisonMeasurement;
                    _ = CompareReferenceWithSelected();
                }
            }
        }

        return base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// Reruns the comparison whenever the parent passes parameters and both measurements are set.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (Reference != null && SelectedComparisonMeasurement != null)
        {
            await CompareReferenceWithSelected();
        }
        await base.OnParametersSetAsync();
    }

    /// <summary>
    /// Holds the deviation from CalculateDeviationValue and stays null until a comparison has
    /// completed.
    /// </summary>
    private double? ResultX { get; set; }

    private double? ResultY { get; set; }

    /// <summary>
    /// Reads and writes FrequencyLow on ToolCheckSettings directly, so the value is shared rather
    /// than held by this component; maxHz does the same for FrequencyHigh.
    /// </summary>
    private double minHz
    {
        get => ToolCheckSettings.FrequencyLow;
        set
        {
            ToolCheckSettings.FrequencyLow = value;
        }
    }

    private double maxHz
    {
        get => ToolCheckSettings.FrequencyHigh;
        set
        {
            ToolCheckSettings.FrequencyHigh = value;
        }
    }

    private async Task CompareReferenceWithSelected()
    {
        if (Reference != null && SelectedComparisonMeasurement != null)
        {
            await Compare(Reference, SelectedComparisonMeasurement);
        }
    }
    
    /// <summary>
    /// Gets the deviation pair from the reference measurement and stores it. Graph data is built
    /// only if IsGraphsActive. The re-render goes through InvokeAsyncWithCulture, so it also works
    /// when the call did not start on the render context.
    /// </summary>
    private async Task Compare(ToolStatusMeasurement reference, ToolStatusMeasurement comparison)
    {
        if (reference != null && comparison != null)
        {
            (double resultX, double resultY) = reference.CalculateDeviationValue(comparison);
            ResultX = resultX;
            ResultY = resultY;

            if (IsGraphsActive)
            {
                CalculateComparison(reference, comparison);
            }

            await InvokeAsyncWithCulture(StateHasChanged);
            
            Log.Write(LogLevel.Debug, "Tool check deviation: {0}, {1}", resultX, resultY);
        }
    }

    private List<Partition> PartitionListX { get; set; }
    private List<Partition> PartitionListY { get; set; }

    /// <summary>
    /// The ids 0 and 1 match the Data slot indexes filled in CalculateComparison: slot 0 holds the
    /// left measurement and slot 1 the right. The Y series reuse the same names with other colours.
    /// </summary>
    private readonly DataseriesMetadata[] dataSeriesMetadataAverageX =
    [
        new(0, "Fft Left", new ReportColor(0x23, 0x6C, 0xB8)),
        new(1, "Fft Right", new ReportColor(0x03, 0x6F, 0x03)),
    ];
    
    private readonly DataseriesMetadata[] dataSeriesMetadataAverageY =
    [
        new(0, "Fft Left", new ReportColor(0xB8, 0x23, 0x69)),
        new(1, "Fft Right", new ReportColor(0x58, 0xB6, 0x9A)),
    ];

    /// <summary>
    /// The module's state is cleared here, so leaving the page discards the current measurement and
    /// the reference.
    /// </summary>
    public override void Dispose()
    {
        if (ToolCheck != null)
        {
            ToolCheck?.DisposeCurrentMeasurement();
            ToolCheck?.ResetReference();
            ToolCheck?.StopToolCheckAsync();
        }

        base.Dispose();
    }

    public ResampledLineData CompareFftAverageX { get; set; }
    public ResampledLineData CompareFftAverageY { get; set; }

    public ResampledLineData CompareDataAverageX { get; set; }
    public ResampledLineData CompareDataAverageY { get; set; }
    
    /// <summary>
    /// Crops each FFT median to that measurement's own frequency band. The point count is the
    /// shorter of the two cropped lengths, so each index is valid in both arrays; for example, 120
    /// left bins and 100 right bins give 100 points. Frequencies and impulse times are stored in
    /// the TimeSpan position of each point, interpreted as seconds.
    /// </summary>
    private void CalculateComparison(ToolStatusMeasurement Left, ToolStatusMeasurement Right)
    {
        (double[] fftLeftFrequency, double[] fftLeftAmplitudeX, double[] fftLeftAmplitudeY) = SignalProcessingFunctionsDT.CropFFT(Left.FFTMedian(), Left.FrequencyLow, Left.FrequencyHigh);
        (double[] fftRightFrequency, double[] fftRightAmplitudeX, double[] fftRightAmplitudeY) = SignalProcessingFunctionsDT.CropFFT(Right.FFTMedian(), Right.FrequencyLow, Right.FrequencyHigh);
        
        int fftLength = Math.Min(fftLeftFrequency.Length, fftRightFrequency.Length);
        ResampledPoint[] resampleCompareFftAverageX = new ResampledPoint[fftLength];
        ResampledPoint[] resampleCompareFftAverageY = new ResampledPoint[fftLength];
        
        for (int i = 0; i < resampleCompareFftAverageX.Length; i++)
        {
            // The X series take their position from the left frequencies, and the Y series take
            // theirs from the right frequencies.
            resampleCompareFftAverageX[i] = new(TimeSpan.FromSeconds(fftLeftFrequency[i]), 2);
            resampleCompareFftAverageY[i] = new(TimeSpan.FromSeconds(fftRightFrequency[i]), 2);
            
            resampleCompareFftAverageX[i].Data[0] = fftLeftAmplitudeX[i];
            resampleCompareFftAverageX[i].Data[1] = fftRightAmplitudeX[i];
            
            resampleCompareFftAverageY[i].Data[0] = fftLeftAmplitudeY[i];
            resampleCompareFftAverageY[i].Data[1] = fftRightAmplitudeY[i];
        }
        
        CompareFftAverageX = new(resampleCompareFftAverageX, dataSeriesMetadataAverageX);
        CompareFftAverageY = new(resampleCompareFftAverageY, dataSeriesMetadataAverageY);

        
        var dataLeft = Left.ImpulseMedian();
        var dataRight = Right.ImpulseMedian();

        // The loop uses the left count to index the right-hand arrays as well, so both impulse
        // medians must have the same length.
        ResampledPoint[] resampleCompareDataAverageX = new ResampledPoint[dataLeft.Item1.Length];
        ResampledPoint[] resampleCompareDataAverageY = new ResampledPoint[dataRight.Item1.Length];

        for (int i = 0; i < resampleCompareDataAverageX.Length; i++)
        {
            resampleCompareDataAverageX[i] = new(TimeSpan.FromSeconds(dataLeft.Item1[i]), 2);
            resampleCompareDataAverageY[i] = new(TimeSpan.FromSeconds(dataRight.Item1[i]), 2);
             
            resampleCompareDataAverageX[i].Data[0] = dataLeft.Item2[i];
            resampleCompareDataAverageX[i].Data[1] = dataRight.Item2[i];
             
            resampleCompareDataAverageY[i].Data[0] = dataLeft.Item3[i];
            resampleCompareDataAverageY[i].Data[1] = dataRight.Item3[i];
        }
         
        CompareDataAverageX = new(resampleCompareDataAverageX, dataSeriesMetadataAverageX);
        CompareDataAverageY = new(resampleCompareDataAverageY, dataSeriesMetadataAverageY);
    }
}
