/*
 * Shows a live summary of a running process: status text lines, a coloured status indicator, the
 * current cut time, the total insert usage time and the insert cut count, followed by a
 * RecordingController. When the StreamingData parameter points to a different source,
 * OnParametersSet unsubscribes from the old one and subscribes to the new one. Subscribing also
 * copies each stream's current Output into the display fields. Each stream callback overwrites one
 * field and then requests a re-render through InvokeAsyncWithCulture. Those fields are the only
 * state shared between the callbacks and BuildRenderTree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView
{
    public partial class ProcessSummary : SubscribingComponent
    {
        /// <summary>
        /// Starts as a single empty key, so the heading renders one entry and one line break before
        /// the first status text arrives.
        /// </summary>
        ICollection<string> StatusKeys = new[] { "" };
        string CurrentCutTime = "00:00:00";
        string TotalInsertUsageTime = "00:00:00";
        int InsertCutCount;
        /// <summary>
        /// CSS class appended to the indicator div; it changes only through ProcessStatus_OnNext.
        /// </summary>
        string State = StatusDefaultCssClass;

        [Parameter] public IStreamingData StreamingData { get; set; } = default!;

        [Inject] SilentToolsPlus.AppState appState { get; set; } = default!;
        [Inject] INotificationService notificationService { get; set; } = default!;

        /// <summary>
        /// Last source that was subscribed to, compared by reference in OnParametersSet to decide
        /// whether to resubscribe.
        /// </summary>
        private IStreamingData previousStreamingData = default!;
        private const string StatusDefaultCssClass = "status-default";

        /// <summary>
        /// Sequence numbers are constants tied to each position in the code, and the status loop
        /// reuses 11 and 12 on every pass.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "summary-main-container h-100");
            builder.AddMarkupContent(2, "<div class=\"Do not remove\"></div>");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "container-process-summary scrollable");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "ms-3 connection-indicator " + State);
            builder.CloseElement();

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "ps-3 container-process-description scrollable pe-1");

            builder.OpenElement(9, "h6");
            builder.AddAttribute(10, "class", "align-self-end m-0");
            foreach (var statusKey in StatusKeys)
            {
                builder.AddContent(11, (string)R[statusKey]);
                builder.AddMarkupContent(12, "<br>");
            }
            builder.CloseElement();

            builder.AddMarkupContent(13, "<hr class=\"my-2\">");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "container-process-description-text text-muted");

            builder.OpenElement(16, "small");
            builder.AddContent(17, (string)R["LiveView_CurrentCutTime.Text"]);
            builder.CloseElement();
            builder.OpenElement(18, "small");
            builder.AddAttribute(19, "class", "justify-self-right");
            builder.AddContent(20, CurrentCutTime);
            builder.CloseElement();

            builder.OpenElement(21, "small");
            builder.AddContent(22, (string)R["LiveView_TotalInsertTime.Text"]);
            builder.CloseElement();
            builder.OpenElement(23, "small");
            builder.AddAttribute(24, "class", "justify-self-right");
            builder.AddContent(25, TotalInsertUsageTime);
            builder.CloseElement();

            builder.OpenElement(26, "small");
            builder.AddContent(27, (string)R["LiveView_NumberOfCutsOnInsert.Text"]);
            builder.CloseElement();
            builder.OpenElement(28, "small");
            builder.AddAttribute(29, "class", "justify-self-right");
            builder.AddContent(30, InsertCutCount);
            builder.CloseElement();

            // Closes the text container, then the description container, then the process-summary
            // container; the outer div stays open so the recording controller is rendered inside
            // it.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(31, "<div class=\"Do not remove\"></div>");
            builder.OpenComponent<RecordingController>(32);
            builder.AddComponentParameter(33, "class", "align-content-end");
            builder.CloseComponent();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Cleared so that the first OnParametersSet subscribes, unless StreamingData is also
            // null at that point.
            previousStreamingData = default!;
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // Interfaces cannot overload ==, so this is a reference check: passing the same object
            // again skips resubscribing, even if its contents changed.
            if (previousStreamingData != StreamingData)
            {
                // There is nothing to release on the first subscription, so UnsubscribeData runs
                // only when an earlier source was stored.
                if (previousStreamingData != default)
                {
                    if (Log.CheckLogLevel(LogLevel.Debug))
                        Log.Write(LogLevel.Debug, $"{nameof(ProcessSummary)} OnParametersSet - Unsubscribing from previous {nameof(StreamingData)}");
                    UnsubscribeData();
                }
                SubscribeData();
                // Stored even when SubscribeData returned early for null, so a later non-null
                // value is still seen as a change.
                previousStreamingData = StreamingData;
            }
            else
            {
                if (Log.CheckLogLevel(LogLevel.Debug))
                    Log.Write(LogLevel.Debug, $"{nameof(ProcessSummary)} OnParametersSet - {nameof(StreamingData)} ==   {nameof(previousStreamingData)}");
            }
        }

        private void SubscribeData()
        {
            // With no source, the fields keep their current values and only a warning is logged.
            if (StreamingData == default)
            {
                if (Log.CheckLogLevel(LogLevel.Warning))
                    Log.Write(LogLevel.Warning, $"{nameof(ProcessSummary)} Subscribe, streaming data is NULL");
                return;
            }

            if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, $"{nameof(ProcessSummary)} Subscribing data");
            StreamingData.CurrentCutTime.Subscribe(CurrentCutTime_OnNext, CancelSubscriptionToken);
            StreamingData.InsertAccumulatedCutTime.Subscribe(InsertAccumulatedCutTime_OnNext, CancelSubscriptionToken);
            StreamingData.InsertCutCount.Subscribe(InsertCutCount_OnNext, CancelSubscriptionToken);
            StreamingData.ProcessStatus.Subscribe(ProcessStatus_OnNext, CancelSubscriptionToken);
            StreamingData.ProcessStatusText.Subscribe(ProcessStatusText_OnNext, CancelSubscriptionToken);
            // These values are read after the subscriptions are made, so the display shows current
            // numbers without waiting for the next emission.
            CurrentCutTime = StreamingData.CurrentCutTime.Output.TimeSpanWithTotalHoursToString();
            TotalInsertUsageTime = StreamingData.InsertAccumulatedCutTime.Output.TimeSpanWithTotalHoursToString();
            InsertCutCount = StreamingData.InsertCutCount.Output;
        }
        /// <summary>
        /// Every callback goes through this, so StateHasChanged is passed to InvokeAsyncWithCulture
        /// rather than called directly from the stream.
        /// </summary>
        private void RunStateHasChanged() => InvokeAsyncWithCulture(StateHasChanged);
        private void ProcessStatusText_OnNext(ICollection<string> processStatusKeys)
        {
            // Replaces the collection reference; the next render enumerates whatever collection
            // the stream supplied.
            StatusKeys = processStatusKeys;
            RunStateHasChanged();
        }
        private void CurrentCutTime_OnNext(TimeSpan currentCutTime)
        {
            CurrentCutTime = currentCutTime.TimeSpanWithTotalHoursToString();
            RunStateHasChanged();
        }
        private void InsertAccumulatedCutTime_OnNext(TimeSpan insertAccumulatedCutTime)
        {
            TotalInsertUsageTime = insertAccumulatedCutTime.TimeSpanWithTotalHoursToString();
            RunStateHasChanged();
        }
        private void InsertCutCount_OnNext(int insertCutCount)
        {
            InsertCutCount = insertCutCount;
            RunStateHasChanged();
        }
        private void ProcessStatus_OnNext(WarningState processStatus)
        {
            State = GetCssClassFromWarningState(processStatus);
            RunStateHasChanged();
        }
        /// <summary>
        /// None and any value not listed here both map to the default class, for example a new
        /// WarningState member added later.
        /// </summary>
        private static string GetCssClassFromWarningState(WarningState warningState) => warningState switch
        {
            WarningState.None => StatusDefaultCssClass,
            WarningState.Normal => "status-incut",
            WarningState.Warning => "status-warning",
            WarningState.Critical => "status-danger",
            _ => StatusDefaultCssClass
        };
    }
}
