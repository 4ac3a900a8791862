/*
 * Draws a vertical bar split into stacked partitions, shows a value as a percentage of the range
 * the partitions cover, and in edit mode lets the user drag partition borders with mouse or touch.
 * Incoming partitions hold fractions from 0 to 1, which SetNewPartitions turns into whole
 * percentages in GraphPartitions, ordered from highest Index to lowest. Click or Touch records
 * which border is held, Move shifts it by pointer travel, and Release rounds the result and
 * reports it through ValueHasChanged. The min and max bounds and the value text are recomputed
 * after each edit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.Common.Math;
using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;

public partial class GraphBarCompact : ComponentBase
{
    [Inject]
    public ILocalizer R { get; set; } = default!;
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }
    [Parameter]
    public double Value { get; set; }
    [Parameter]
    public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
    [Parameter]
    public string Color { get; set; } = string.Empty;
    [Parameter]
    public double MaxColorDim { get; set; }
    [Parameter]
    public string Title { get; set; } = string.Empty;
    [Parameter]
    public string TitleInfoPath { get; set; } = string.Empty;
    [Parameter]
    public string TitleTooltip { get; set; } = string.Empty;
    [Parameter]
    public string PartitionAreaText { get; set; } = string.Empty;
    [Parameter]
    public string Unit { get; set; } = "%";
    [Parameter]
    public int AnimationTransitionDuration { get; set; } = 60;
    [Parameter]
    public string MarkerDescription { get; set; } = string.Empty;
    [Parameter]
    public bool? IsAnimationActive { get; set; }
    [Parameter]
    public bool IsEditoModeEnabled { get; set; }
    [Parameter]
    public double MarkerPercentageValue { get; set; }
    [Parameter]
    public bool IsMarkerActive { get; set; }
    /// <summary>
    /// The list last taken from PartitionList, compared by reference so that GraphPartitions is
    /// rebuilt only when a different list instance arrives.
    /// </summary>
    private List<Partition> _PartitionList = new List<Partition>();
    [Parameter]
    public List<Partition> PartitionList { get; set; } = new List<Partition>();
    [Parameter]
    public EventCallback<List<GraphBarPartition>> ValueHasChanged { get; set; }
    [CascadingParameter(Name = "GraphicsPerformance")]
    public PerformanceLevel? GraphicsPerformance { get; set; }
    private readonly string CssString = "containerGraphBar";
    private string GraphBarValueString { get; set; } = string.Empty;
    /// <summary>
    /// Effective animation flag: the explicit parameter wins, otherwise the cascaded performance
    /// level decides, and if both are null the previous value is kept.
    /// </summary>
    private bool isAnimationActive = false;
    private double _Value;
    private double cappedValue;
    private double _MarkerPercentageValue;
    private double cappedMarkerPercentageValue;
    private double maxEnd;
    private double minStart;
    private List<GraphBarPartition> GraphPartitions = new();
    private double yPosition;
    private double prevYPosition;
    /// <summary>
    /// Index of the dragged partition; -1 means the bottom (last) entry, whose Start is moved
    /// instead of an End.
    /// </summary>
    private int clickedItemIndex;
    private bool isMouseDown;

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        if (IsAnimationActive is not null)
        {
            isAnimationActive = IsAnimationActive.Value;
        }
        else if (GraphicsPerformance is not null)
        {
            if (GraphicsPerformance >= PerformanceLevel.Medium)
            {
                isAnimationActive = true;
            }
            else
            {
                isAnimationActive = false;
            }
        }

        if (PartitionList != _PartitionList)
        {
            _PartitionList = PartitionList;
            SetNewPartitions();
        }

        // Compared with a tolerance of 0.0001, so tiny changes do not reset the clamped value.
        if (!Equals(Value, _Value, 4))
        {
            _Value = Value;
            cappedValue = NumberOperations.SetBetween(Value, 0, 1);
        }

        // Runs on every parameter set because minStart and maxEnd may have changed even when Value
        // did not.
        UpdateValueString();

        if (!Equals(MarkerPercentageValue, _MarkerPercentageValue, 4))
        {
            _MarkerPercentageValue = MarkerPercentageValue;
            cappedMarkerPercentageValue = NumberOperations.SetBetween(MarkerPercentageValue, 0, 1);
        }
    }

    private void UpdateMinMax()
    {
        // Bounds are in whole percent; Max and Min need at least one partition.
        maxEnd = Math.Round(GraphPartitions.Select(p => p.End).Max(), 0);
        minStart = Math.Round(GraphPartitions.Select(p => p.Start).Min(), 0);
        UpdateValueString();
    }

    private void UpdateValueString()
    {
        // Value is taken as a fraction, scaled to percent, clamped into the covered range
        // minStart..maxEnd, then passed through NumberOperations.Map from that range onto 0..100.
        var percent = NumberOperations.Map(NumberOperations.SetBetween(cappedValue * 100, minStart, maxEnd), minStart, maxEnd, 0, 100);
        GraphBarValueString = percent.ToString("F1", CultureInfo.InvariantCulture);
    }

    private string GetFractions()
    {
        var fractions = string.Empty;
        foreach (var partition in GraphPartitions)
        {
            // Each partition's span becomes a CSS grid fraction, e.g. spans 0..30 and 30..100
            // listed top first give "70.00fr 30.00fr ".
            fractions += (partition.End - partition.Start).ToString("F2", CultureInfo.InvariantCulture) + "fr ";
        }

        return fractions;
    }

    private string GetBottomSectionSizeValue()
    {
        // The gap below the bottom partition, e.g. Start 10 gives "10.00%".
        return GraphPartitions.Last().Start.ToString("F2", CultureInfo.InvariantCulture) + "%";
    }

    private string GetTopSectionSizeValue()
    {
        // The gap above the top partition, e.g. End 85 gives "15.00%".
        return (100 - GraphPartitions.First().End).ToString("F2", CultureInfo.InvariantCulture) + "%";
    }


    void Click(MouseEventArgs e, int index)
    {
        if (IsEditoModeEnabled)
        {
            clickedItemIndex = index;
            isMouseDown = true;
            // Starting pointer Y; Move measures each step against it.
            prevYPosition = e.ClientY;

            UpdateMinMax();
        }
    }

    void Touch(TouchEventArgs e, int index)
    {
        if (IsEditoModeEnabled)
        {
            clickedItemIndex = index;
            isMouseDown = true;
            prevYPosition = e.Touches[0].ClientY;

            UpdateMinMax();
        }
    }
    void Release()
    {
        // Borders before rounding, used so that rounding cannot make the bottom Start meet the top
        // End or the reverse.
        var oldBorderEnd = GraphPartitions.Last().Start;
        var oldBorderStart = GraphPartitions.First().End;

        isMouseDown = false;

        if (clickedItemIndex == -1)
        {
            var p = GraphPartitions.Last();
            p.Start = Math.Round(p.Start);
            if (Equals(p.Start, oldBorderStart))
            {
                // Pushes the bottom border one point lower so it does not coincide with the top
                // border.
                p.Start = Math.Round(p.Start - 1);
            }
        }
        else if (clickedItemIndex == GraphPartitions.First().Index)
        {
            var p = GraphPartitions.First();
            p.End = Math.Round(p.End);

            if (Equals(p.End, oldBorderEnd))
            {
                p.End = Math.Round(p.End + 1);
            }
        }
        else
        {
            // Rounds the shared border on both sides: this partition's End and the Start of the
            // entry one position above it in the list.
            var p = GraphPartitions[clickedItemIndex];
            p.End = Math.Round(p.End);
            GraphPartitions[p.Index - 1].Start = Math.Round(GraphPartitions[p.Index - 1].Start);
        }

        // The callback is started but not awaited.
        ValueHasChanged.InvokeAsync(GraphPartitions);
    }

    void TouchMove(TouchEventArgs e)
    {
        Move(e.Touches[0].ClientY);
    }

    void MouseMove(MouseEventArgs e)
    {
        Move(e.ClientY);
    }

    public void ClickToReset()
    {
        // Equal shares in percent; e.g. 4 partitions give 25, so Index 1 gets Start 0.25 and End
        // 0.5 as fractions.
        double tierRangeFraction = 100.0 / _PartitionList.Count;

        // Writes into the caller's Partition objects before rebuilding GraphPartitions from them.
        foreach (var item in _PartitionList)
        {
            item.Start = (tierRangeFraction * item.Index) / 100.0;
            item.End = (tierRangeFraction * (item.Index + 1)) / 100.0;
        }
        SetNewPartitions();
        ValueHasChanged.InvokeAsync(GraphPartitions);
    }

    void ClickToResetLowestValueToZero()
    {
        // Only the bottom partition changes, leaving other borders as they are.
        GraphPartitions.Last().Start = 0;
        ValueHasChanged.InvokeAsync(GraphPartitions);
    }

    void Move(double ClientY)
    {
        // Stored on every move, but borders change only while a press is active.
        yPosition = ClientY;

        if (isMouseDown)
        {
            if (clickedItemIndex == -1)
            {
                var lowestPartition = GraphPartitions.Last();
                // Pointer travel upward (ClientY decreasing) raises the border: 10 pixels move it
                // by one percentage point, clamped between 0 and the partition's End.
                var boundary = NumberOperations.SetBetween(lowestPartition.Start + (prevYPosition - yPosition) / 10, 0, lowestPartition.End);
                lowestPartition.Start = boundary;
            }
            else if (clickedItemIndex == GraphPartitions.First().Index)
            {
                var highestPartition = GraphPartitions.First();
                // The top partition's End may move between its own Start and 100.
                var boundary = NumberOperations.SetBetween(highestPartition.End + (prevYPosition - yPosition) / 10, highestPartition.Start, 100);
                highestPartition.End = boundary;
            }
            else
            {
                var currentPartition = GraphPartitions[clickedItemIndex];
                // A middle border stays between this partition's Start and the End of the entry
                // above it, and both neighbours receive the same value so no gap or overlap
                // appears.
                var boundary = NumberOperations.SetBetween(currentPartition.End + (prevYPosition - yPosition) / 10, currentPartition.Start, GraphPartitions[currentPartition.Index - 1].End);
                currentPartition.End = boundary;
                GraphPartitions[currentPartition.Index - 1].Start = boundary;
            }

            // Resetting the reference makes each step apply only the travel since the previous
            // event.
            prevYPosition = ClientY;
            UpdateMinMax();
        }
    }

    private string GetBottomPositionCssClass(GraphBarPartition partition)
    {

        // The bottom partition gets no offset class when its Start is 1 or below.
        if (GraphPartitions.Last().Equals(partition))
        {
            if (partition.Start > 99)
            {
                return " translate-double-down-middle-y ";
            }
            else if (partition.Start > 1)
            {
                return " translate-down-middle-y ";
            }
        }
        else
        {
            if (partition.Start > 99)
            {
                return " translate-double-down-middle-y ";
            }
            else if (partition.Start < 1)
            {
                return " :) ";
            }

            return " translate-down-middle-y ";
        }
        return string.Empty;
    }

    private bool Equals(double value, double otherValue, int precision = 2)
    {
        // precision 4 gives 0.0001, the default 2 gives 0.01.
        var tolerance = Math.Pow(10, -precision);
        return Math.Abs(value - otherValue) < tolerance;
    }

    void SetNewPartitions()
    {
        var partitions = _PartitionList;

        // An empty list leaves the current GraphPartitions unchanged.
        if (partitions.Count != 0)
        {
            GraphPartitions.RemoveRange(0, GraphPartitions.Count);

            // Sorts the caller's list in place by Index, highest first, so the top partition comes
            // first.
            partitions.Sort((x, y) => y.Index.CompareTo(x.Index));

            var partitionCounter = 0;
            foreach (var partition in partitions)
            {
                var partitionName = string.Empty;
                var index = -1;

                // Only partitions with a non-blank Id get consecutive indexes from 0; others keep
                // -1.
                if (!string.IsNullOrWhiteSpace(partition.Id))
                {
                    partitionName = partition.Id;
                    index = partitionCounter++;
                }

                // Fractions become whole percentages, e.g. Start 0.256 becomes 26.
                GraphPartitions.Add(new GraphBarPartition(index, partitionName, Math.Round(partition.Start * 100, 0), Math.Round(partition.End * 100, 0), partitions.Count));
            }

            UpdateMinMax();
        }
    }
}
