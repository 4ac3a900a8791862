using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common.Localization;
using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs
{
    /// <summary>
    /// Simple bar graph with customizable partitions
    /// </summary>
    public partial class GraphBar : ComponentBase
    {
        #region Injects
        /// <summary>
        /// The localization object for displaying strings based on the current culture.
        /// </summary>
        [Inject]
        public ILocalizer R { get; set; } = default!;
        #endregion

        #region Parameters
        /// <summary>
        /// Additional, not directly declared parameters.
        /// Makes it possible to add standard properties, such as style or class,
        /// to the component element.
        /// </summary>
        [Parameter(CaptureUnmatchedValues = true)]
        public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }
        /// <summary>
        /// Percentage value indicating how much of the bar will be colored, min 0, max 1.
        /// </summary>
        [Parameter]
        public double Value { get; set; }
        /// <summary>
        /// Culture info for text-displaying culture (f.ex. CultureInfo.InvariantCulture)
        /// </summary>
        [Parameter]
        public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
        /// <summary>
        /// Specifies the color of the colorable part of the graph in hex.
        /// </summary>
        [Parameter]
        public string Color { get; set; } = string.Empty;
        /// <summary>
        /// Description of the graph.
        /// </summary>
        [Parameter]
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Text that describes the area of the colored section.
        /// </summary>
        [Parameter]
        public string PartitionAreaText { get; set; } = string.Empty;
        /// <summary>
        /// The unit of the percentage metre, defaults to %.
        /// </summary>
        [Parameter]
        public string Unit { get; set; } = "%";
        /// <summary>
        /// Specifies the dim value of the main color from 0 to 1.
        /// </summary>
        [Parameter]
        public double MaxColorDim { get; set; }
        /// <summary>
        /// Specifies the animation duration in milliseconds. Defaults to 60 ms.
        /// </summary>
        [Parameter]
        public int AnimationTransitionDuration { get; set; } = 60;
        /// <summary>
        /// Specify if the animation should be active or not.
        /// </summary>
        [Parameter]
        public bool? IsAnimationActive { get; set; }
        /// <summary>
        /// Specify wether editmode is active or not.
        /// </summary>
        [Parameter]
        public bool IsEditoModeEnabled { get; set; } = false;
        /// <summary>
        /// Specific marker percentage value from 0, which marks the bottom part of the bar graph, to 1
        /// </summary>
        [Parameter]
        public double MarkerPercentageValue { get; set; }
        /// <summary>
        /// Specifies if the marker should be active or not.
        /// </summary>
        [Parameter]
        public bool IsMarkerActive { get; set; }
        /// <summary>
        /// Text for the marker description. Defaults to an empty string.
        /// </summary>
        [Parameter]
        public string MarkerDescription { get; set; } = string.Empty;
        /// <summary>
        /// List of the different partitions. List should always be of size 2 or higher.
        /// </summary>
        [Parameter]
        public List<Common.Partition> PartitionList { get; set; } = new List<Common.Partition>();
        /// <summary>
        /// Value changed callback which exposes the changed partitions.
        /// </summary>
        [Parameter]
        public EventCallback<List<GraphBarPartition>> ValueHasChanged { get; set; } = new EventCallback<List<GraphBarPartition>>();
        /// <summary>
        /// Cascading parameter used to determine if animation should be active or not
        /// </summary>
        [CascadingParameter(Name = "GraphicsPerformance")]
        public PerformanceLevel? GraphicsPerformance { get; set; }
        #endregion

        #region Private fields
        private bool isAnimationActive = false;
        private double _Value = default;
        private double cappedValue = default;
        private double _MarkerPercentageValue = default;
        private double cappedMarkerPercentageValue = default;
        private double maxEnd = default;
        private double minStart = default;
        private double yPosition = default;
        private double prevYPosition = default;
        private int clickedItemIndex = default;
        private bool isMouseDown = default;
        private List<Common.Partition> _PartitionList = new List<Common.Partition>();
        private readonly string CssString = "containerGraphBar";
        private string GraphBarValueString { get; set; } = string.Empty;
        private List<GraphBarPartition> GraphPartitions = new List<GraphBarPartition>();
        #endregion


        #region Lifecycle methods
        /// <inheritdoc/>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            if (this.IsAnimationActive != null)
            {
                this.isAnimationActive = (bool)this.IsAnimationActive;
            }
            else
            {
                if (GraphicsPerformance != null)
                {
                    if (GraphicsPerformance >= PerformanceLevel.Medium)
                        isAnimationActive = true;
                    else
                        isAnimationActive = false;
                }
            }
            var partitionsChanged = false;
            if (PartitionList != _PartitionList)
            {
                _ = Description;
                _PartitionList = PartitionList;
                SetNewPartitions();
                partitionsChanged = true;
            }

            if (partitionsChanged || !Equals(Value, _Value, 4))
            {
                _Value = Value;
                cappedValue = Common.Math.NumberOperations.SetBetween(Value, 0, 1);
                GraphBarValueString = Common.Math.NumberOperations.Map(Common.Math.NumberOperations.SetBetween(cappedValue * 100, minStart, maxEnd), minStart, maxEnd, 0, 100).ToString("F1", CultureInfo.InvariantCulture);
            }

            if (!Equals(MarkerPercentageValue, _MarkerPercentageValue, 4))
            {
                _MarkerPercentageValue = MarkerPercentageValue;
                cappedMarkerPercentageValue = Common.Math.NumberOperations.SetBetween(MarkerPercentageValue, 0, 1);
            }
        }
        #endregion

        #region Private methods
        private void UpdateMinMax()
        {
            maxEnd = Math.Round(GraphPartitions.Select(p => p.End).Max(), 0);
            minStart = Math.Round(GraphPartitions.Select(p => p.Start).Min(), 0);
        }
        private string GetFractions()
        {
            var fractions = string.Empty;
            foreach (GraphBarPartition item in GraphPartitions)
            {
                fractions += $"{(item.End - item.Start).ToString("F2", CultureInfo.InvariantCulture)}fr ";
            }
            return fractions;
        }


        private string GetBottomSectionSizeValue()
        {
            return GraphPartitions.Last().Start.ToString("F2", CultureInfo.InvariantCulture) + "%";
        }

        private string GetTopSectionSizeValue()
        {
            return (100 - GraphPartitions.First().End).ToString("F2", CultureInfo.InvariantCulture) + "%";
        }

        private void Click(MouseEventArgs e, int index)
        {
            if (IsEditoModeEnabled)
            {
                clickedItemIndex = index;
                isMouseDown = true;
                prevYPosition = e.ClientY;
                UpdateMinMax();
            }
        }

        private void Touch(TouchEventArgs e, int index)
        {
            if (IsEditoModeEnabled)
            {
                clickedItemIndex = index;
                isMouseDown = true;
                prevYPosition = e.Touches[0].ClientY;
                UpdateMinMax();
            }
        }

        private void Release()
        {
            var lowestStart = GraphPartitions.Last().Start;
            var highestEnd = GraphPartitions.First().End;
            isMouseDown = false;

            if (clickedItemIndex == -1)
            {
                var partition = GraphPartitions.Last();
                partition.Start = Math.Round(partition.Start);
                if (Equals(partition.Start, highestEnd))
                {
                    partition.Start = Math.Round(partition.Start - 1);  // If both sections are 50% of the total height, we need this in order to not be able to stand still on the "division line"
                }
            }
            else if (clickedItemIndex == GraphPartitions.First().Index)
            {
                var partition = GraphPartitions.First();
                partition.End = Math.Round(partition.End);
                if (Equals(partition.End, lowestStart))
                {
                    partition.End = Math.Round(partition.End + 1); // If both sections are 50% of the total height, we need this in order to not be able to stand still on the "division line"
                }
            }
            else
            {
                var partition = GraphPartitions[clickedItemIndex];
                partition.End = Math.Round(partition.End);
                GraphPartitions[partition.Index - 1].Start = Math.Round(GraphPartitions[partition.Index - 1].Start);
            }
            ValueHasChanged.InvokeAsync(GraphPartitions);
        }

        private void TouchMove(TouchEventArgs e)
        {
            Move(e.Touches[0].ClientY);
        }

        private void MouseMove(MouseEventArgs e)
        {
            Move(e.ClientY);
        }

        /// <summary>
        /// Resets the graph bar to equal partitions
        /// </summary>
        public void ClickToReset()
        {
            var percentageCap = 100d / _PartitionList.Count;
            foreach (Common.Partition partition in _PartitionList)
            {
                partition.Start = (percentageCap * partition.Index) / 100;
                partition.End = (percentageCap * (partition.Index + 1)) / 100;
            }
            SetNewPartitions();
            ValueHasChanged.InvokeAsync(GraphPartitions);
        }

        private void ClickToResetLowestValueToZero()
        {
            GraphPartitions.Last().Start = 0;
            ValueHasChanged.InvokeAsync(GraphPartitions);
        }

        private void Move(double ClientY)
        {
            yPosition = ClientY;
            if (isMouseDown)
            {
                GraphBarPartition? partition;
                if (clickedItemIndex == -1)
                {
                    partition = GraphPartitions.Last();
                    partition.Start = Common.Math.NumberOperations.SetBetween(partition.Start + (prevYPosition - yPosition) / 10, 0, partition.End);
                }
                else if (clickedItemIndex == GraphPartitions.First().Index)
                {
                    partition = GraphPartitions.First();
                    partition.End = Common.Math.NumberOperations.SetBetween(partition.End + (prevYPosition - yPosition) / 10, partition.Start, 100);
                }
                else
                {
                    partition = GraphPartitions[clickedItemIndex];
                    var newstart = Common.Math.NumberOperations.SetBetween(partition.End + (prevYPosition - yPosition) / 10, partition.Start, GraphPartitions[partition.Index - 1].End);
                    partition.End = newstart;
                    GraphPartitions[partition.Index - 1].Start = newstart;
                }
                prevYPosition = ClientY;
                UpdateMinMax();
            }
        }

        private string GetBottomPositionCssClass(GraphBarPartition partition)
        {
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
                else
                {
                    return " translate-down-middle-y ";
                }
            }
            return string.Empty;
        }

        private bool Equals(double value, double other, int precision = 2)
        {
            var threshold = Math.Pow(10, -precision); // Allow precision of two decimals by default
            return Math.Abs(value - other) < threshold;
        }
        private void SetNewPartitions()
        {
            var list = _PartitionList;
            if (list.Count != 0)
            {
                GraphPartitions.RemoveRange(0, GraphPartitions.Count);
                list.Sort((x, y) => y.Index.CompareTo(x.Index));
                int index = 0;
                foreach (Common.Partition item in list)
                {
                    var description = string.Empty;
                    var i = -1;
                    if (!string.IsNullOrWhiteSpace(item.Id))
                    {
                        description = item.Id;
                        i = index++;
                    }
                    GraphPartitions.Add(new GraphBarPartition(i, description, Math.Round(item.Start * 100, 0), Math.Round(item.End * 100, 0), list.Count));
                }
                UpdateMinMax();
            }
        }
        #endregion
    }
}
