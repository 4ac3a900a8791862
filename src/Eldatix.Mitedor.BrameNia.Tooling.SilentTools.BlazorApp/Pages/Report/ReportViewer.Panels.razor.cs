/*
 * Holds the page's injected services and state fields, and builds two side panels in code with
 * RenderTreeBuilder. BuildSelectionList lists the points of interest in time order, coloured by
 * the displayed series they belong to. BuildReferenceLeftPanel shows the reference cut selector, a
 * reference toggle and one toggle per displayed series present in the data model. The JSON
 * options, lock and ready signal declared here are shared with the graph update code.
 * displayedDataSeries is the list that both panels and the graph batch read.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report
{
    public partial class ReportViewer : SubscribingComponent, IAsyncDisposable
    {
        [Inject]
        private IExportFileProvider FileExporter { get; set; }
        [Inject]
        private IJSRuntime JS { get; set; }
        private bool loading { get; set; } = true;
        /// <summary>
        /// Each component instance gets its own value.
        /// </summary>
        private string GUID { get; } = $"guid_{Guid.NewGuid()}";
        private List<ReportDataSerie> displayedDataSeries = new List<ReportDataSerie>();
        /// <summary>
        /// A random id per instance. A point of interest whose DataSeriesId equals it is treated as
        /// not tied to a series and is drawn grey in BuildSelectionList.
        /// </summary>
        private string GuidStringForMLPOI = Guid.NewGuid().ToString();

        /// <summary>
        /// Does the same work as the progress callback in HandleOpenFile; the re-render is started
        /// but not awaited.
        /// </summary>
        private void updateDataModelLoadingProgress(double p)
        {
            _dataModelLoadingProgress = p;
            InvokeAsyncWithCulture(StateHasChanged);
        }

        private TimeSpan _step = TimeSpan.FromSeconds(0.1);

        private PointOfInterest pointOfInterest = new PointOfInterest();

        private static string GraphId_List = "GraphContainer_GraphList";
        private static string GraphId_Status = "GraphContainer_Stauts";
        /// <summary>
        /// Value written to _dataModelLoadingProgress whenever a graph update ends.
        /// </summary>
        private static int PROGRESS_CROSSOVER { get; } = 10;

        /// <summary>
        /// Starts true, so HandleOpenFile imports nothing until something sets it to false.
        /// </summary>
        private bool isManaged = true;

        /// <summary>
        /// An initial and maximum count of 1 lets only one graph update hold the lock at a time.
        /// </summary>
        private readonly SemaphoreSlim _graphUpdateLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Used for every stream sent in SendIncrementalAsync: null properties are left out and
        /// names are camelCase.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions GraphBatchJsonOptions =
            new System.Text.Json.JsonSerializerOptions()
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            };

        /// <summary>
        /// Awaited by UpdateGraphFromLiveDataAsync before any graph work.
        /// RunContinuationsAsynchronously keeps the awaiting continuations from running inline on
        /// the thread that completes it.
        /// </summary>
        private readonly TaskCompletionSource _moduleReadyTcs =
            new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Multiplier applied to the reference standard deviation to get the band's lower and upper
        /// bounds in GetReferenceDataForJS.
        /// </summary>
        private double referenceScale = 2.58;

        private bool IsActivePoi(PointOfInterest point) => point.Id == ActivePointOfInterest.Id;

        /// <summary>
        /// Uses the same matching rule as HandleClose and BuildGraphBatchDataAsync: the active
        /// point's DataSeriesId may equal either the description's DataSeriesId or its DataTypeId.
        /// A null DataSeriesId never matches.
        /// </summary>
        private bool IsPoiMatchingDataSeries(DataDescription d) {
            if (ActivePointOfInterest.DataSeriesId is not null && d.DataSeriesId is not null
                && d.DataSeriesId == ActivePointOfInterest.DataSeriesId)
            {
                return true;
            }
            if (ActivePointOfInterest.DataSeriesId is not null 
                && d.DataTypeId is not null
                && d.DataTypeId == ActivePointOfInterest.DataSeriesId)
            {
                return true;
            }
            return false;
        }

        private void toggleMetadataExtended()
        {
            isShowMetadataExtended = !isShowMetadataExtended;
        }

        private Task ExitedEvent()
        {
            return ExitEvent.InvokeAsync();
        }
        private void HandleClosePanelDetailsPane()
        {
            isShowMetadataExtended = false;
        }
        /// <summary>
        /// Sequence numbers passed to the builder are fixed per call site so Blazor can diff
        /// renders, and the loop reuses 185 to 190 for each repeated item. The b-b09w7vjqz9
        /// attribute lets the component's isolated CSS apply to each element.
        /// </summary>
        private void BuildSelectionList(RenderTreeBuilder builder)
        {
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "d-grid text-muted selectorContainer");
            builder.AddAttribute(177, "b-b09w7vjqz9");

            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "container my-3");
            builder.AddAttribute(180, "b-b09w7vjqz9");
            if (PointsOfInterest == null || PointsOfInterest.Count == 0)
            {
                builder.OpenElement(181, "h5");
                builder.AddAttribute(182, "class", "text-muted");
                builder.AddAttribute(183, "b-b09w7vjqz9");
                builder.AddContent(184, R["NoPointsOfInterest"]);
                builder.CloseElement();
            }
            else
            {
                foreach (PointOfInterest pointOfInterest in PointsOfInterest.OrderBy(POI => POI.Timestamp))
                {
                    // Points from machine-learning training classification are hidden unless
                    // machine-learning mode is on.
                    if (!isMachineLearningModeOn)
                    {
                        if (pointOfInterest.Source == PointOfInterestSource.ClassificationForMachineLearningTraining) continue;
                    }

                    builder.OpenComponent<POIListElement>(185);
                    builder.AddComponentParameter(186, "PointOfInterest", pointOfInterest);
                    builder.AddComponentParameter(187, "OnMouseOver", EventCallback.Factory.Create<Guid?>(this, HandlePoiOnMouseOver));
                    builder.AddComponentParameter(188, "OnMouseLeave", EventCallback.Factory.Create<Guid?>(this, HandlePoiOnMouseLeave));
                    // A point tied to a series uses that series' colour, found through the Id that
                    // BuildGraphBatchDataAsync stored on each displayed series, and gets null when
                    // no series matches. Points without a series, or tied to GuidStringForMLPOI,
                    // are grey.
                    builder.AddComponentParameter(189, "Color",
                        pointOfInterest.DataSeriesId.HasValue && pointOfInterest.DataSeriesId.ToString() != GuidStringForMLPOI
                            ? displayedDataSeries.Where(x => x.Id == pointOfInterest.DataSeriesId).FirstOrDefault()?.Color
                            : new ReportColor(129, 128, 126, 1));
                    builder.AddComponentParameter(190, "OnClick", EventCallback.Factory.Create<Guid?>(this, HandlePoiOnClick));
                    builder.CloseComponent();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        [Inject]
        private IStoragePathProvider StoragePathProvider { get; set; }

        private void HandleSilentToolsWizardDatafileselectorInputChanged()
        {
            isShowMetadataExtended = false;
        }

        /// <summary>
        /// Builds the reference selector, a reference show/hide toggle that appears only when a
        /// reference model is loaded, and a label and toggle for each displayed series whose type
        /// exists in _dataModel. Clicking either the label or the toggle calls
        /// OnActiveStateButtonClickedHandler for that series.
        /// </summary>
        private void BuildReferenceLeftPanel(RenderTreeBuilder builder)
        {
            builder.OpenElement(197, "div");
            builder.AddAttribute(198, "class", "d-grid text-muted selectorContainer");
            builder.AddAttribute(199, "b-b09w7vjqz9");
            builder.OpenElement(200, "h5");
            builder.AddAttribute(201, "class", "text-muted text-uppercase mb-0 gc-span-2");
            builder.AddAttribute(202, "b-b09w7vjqz9");
            builder.AddContent(203, R["Common_Reference"]);
            builder.CloseElement();

            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "gc-span-2");
            builder.AddAttribute(207, "b-b09w7vjqz9");
            builder.OpenComponent<ReferenceCutSelector>(208);
            builder.AddComponentParameter(209, "DataModel", DataModel);
            // Choosing a new reference cut only raises ReferenceUpdateEvent; handling is up to
            // whoever subscribes to that event.
            builder.AddComponentParameter(210, "OnNewReferenceCutSelected", EventCallback.Factory.Create(this,
                                        () =>
                                        {
                                            return ReferenceUpdateEvent.InvokeAsync();
                                        }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(211, "<hr class=\"gc-span-2 invisible my-2\" b-b09w7vjqz9>");
            if (ReferenceDataModel is not null)
            {
                builder.OpenElement(212, "h5");
                builder.AddAttribute(213, "class", "text-muted text-uppercase mb-0 gc-span-2");
                builder.AddAttribute(214, "b-b09w7vjqz9");
                builder.AddContent(215, R["Show_Hide"]);
                builder.CloseElement();
                builder.OpenElement(217, "span");
                builder.AddAttribute(218, "class", "pe-4");
                builder.AddAttribute(219, "b-b09w7vjqz9");
                builder.AddContent(220, R["Common_Reference"]);
                builder.CloseElement();
                builder.OpenComponent<InputToggle>(222);
                builder.AddComponentParameter(223, "IsActive", showReference);
                builder.AddComponentParameter(224, "IsBusy", isShowReferenceToggling);
                builder.AddComponentParameter(225, "RemoveMargin", true);
                builder.AddComponentParameter(226, "OnClick", EventCallback.Factory.Create(this, OnShowReferenceButtonClickedHandler));
                builder.CloseComponent();
            }

            // Uses the same filter as BuildGraphBatchDataAsync, so the toggles match the series
            // drawn in the graph.
            foreach (ReportDataSerie dataserie in displayedDataSeries.Where(d => 
                    _dataModel.DataDescriptions.Where(e => e.DataTypeId == Guid.Parse(d.DataTypeId)).Any()))
            {
                builder.OpenElement(227, "span");
                builder.AddAttribute(228, "class", "pe-4");
                builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OnActiveStateButtonClickedHandler(dataserie); }));
                builder.AddAttribute(230, "b-b09w7vjqz9");
                builder.AddContent(231, dataserie.Name);
                builder.CloseElement();

                builder.OpenComponent<InputToggle>(233);
                builder.AddComponentParameter(234, "IsActive", dataserie.IsActive);
                builder.AddComponentParameter(235, "IsBusy", dataserie.IsBusyToggling);
                builder.AddComponentParameter(236, "RemoveMargin", true);
                builder.AddComponentParameter(237, "OnClick", EventCallback.Factory.Create(this, () => { OnActiveStateButtonClickedHandler(dataserie); }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        private void HandleMetadataPanelClosed()
        {
            isShowMetadataExtended = false;
        }
    }
}
