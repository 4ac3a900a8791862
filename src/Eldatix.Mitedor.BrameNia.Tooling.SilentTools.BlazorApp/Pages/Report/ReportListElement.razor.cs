/*
 * Renders one report-table row for a recording, built by hand through RenderTreeBuilder instead of
 * Razor markup. BuildRenderTree emits a spacer row and then a data row. The data row's handlers
 * pass clicks and drags to the parent through the event-callback parameters, and
 * IsToolCheckModeActive picks which of two column sets it shows. Both column builders use the
 * AddTextCell and AddCreationTimeCell helpers, which take a base sequence number and use a fixed
 * run of numbers after it. The recording columns also draw an SVG area chart of the record's
 * preview series, sized previewWidth by previewHeight.
 */
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;


namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;


public class ReportListElement : SubscribingComponent
{
    [Parameter]
    public bool Disabled { get; set; }
    [Parameter]
    public bool Active { get; set; }
    [Parameter]
    public bool Selected { get; set; }
    [Parameter]
    public bool IsEditModeActive { get; set; }
    [Parameter]
    public EventCallback<(RecordingIndex recordingIndex, bool holdingShiftKey, bool holdingCtrlKey)> OnClick_Event { get; set; }
    [Parameter]
    public RecordingIndex? Record { get; set; }
    [Parameter]
    public bool IsToolCheckModeActive { get; set; }
    [Parameter]
    public ClientBackend.Localization.LengthUnit LengthUnit { get; set; }
    [Parameter]
    public EventCallback<RecordingIndex> OnDragStart_Event { get; set; }
    [Parameter]
    public EventCallback<RecordingIndex> OnDragEnd_Event { get; set; }
    [Parameter]
    public bool IsGroupedRecord { get; set; }


    [Inject]
    private IRecordDatabase RecordDatabase { get; set; } = default!;
    /// <summary>
    /// Pixel size of the preview SVG; BuildPreviewPath maps its points into this same box, so
    /// changing either value rescales the chart with no other edits.
    /// </summary>
    private readonly int previewHeight = 40;
    private readonly int previewWidth = 250;

    /// <summary>
    /// Added as a bare attribute to every element and embedded markup string so the component's
    /// scoped CSS selectors match them.
    /// </summary>
    private const string CssScope = "b-ccg04atzg1";
    private const float MillimetersPerInch = 25.4f;


    /// <summary>
    /// Fill color for each preview series key. BuildRecordingColumns reads this with the indexer,
    /// which throws KeyNotFoundException for an unlisted key, so every series key a record can
    /// carry needs an entry here.
    /// </summary>
    private readonly Dictionary<string, string> strokeColors = new()
    {
        { "0a579244-3b90-41db-a99d-f8e049c76f19", "#30cebfaa" },
        { "0a579244-3b90-41db-a99d-f8e049c76f20", "#30cebfaa" },
        { "1ac34e66-f39d-43a8-b4b9-6459eb3ebc63", "#fe800caa" }, // Orange
        { "ef45eeef-d42c-47a2-abf9-111f337904c2", "#e91e63aa" }, // Pink
    };


    /// <summary>
    /// Sequence numbers are literals, unique per position across all branches, so Blazor's diff can
    /// match frames between renders. A null Record still renders: every read of it is
    /// null-conditional or guarded, so its cells come out empty.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Because the spacer precedes the data row, each element adds two rows to the table.
        builder.AddMarkupContent(0, $"<tr class=\"spacer\" {CssScope}></tr>\r\n");
        builder.OpenElement(1, "tr");
        builder.AddAttribute(2, "class", $"{(Selected ? "selected" : "")} {(Active ? "active" : "")}");
        builder.AddAttribute(3, "draggable", "true");
        builder.AddAttribute(4, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, OnDragStart));
        builder.AddAttribute(5, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, OnDragEnd));
        builder.AddAttribute(6, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, OnTouchStart));
        // Prevents the browser's default handling of a touch that starts on the row.
        builder.AddEventPreventDefaultAttribute(7, "ontouchstart", true);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PushedAsync));
        builder.AddEventPreventDefaultAttribute(9, "onclick", true);
        // Stopping propagation keeps the row's click from reaching handlers on enclosing elements.
        builder.AddEventStopPropagationAttribute(10, "onclick", true);
        builder.AddAttribute(11, "disabled", Disabled);
        builder.AddAttribute(12, CssScope);
        // Stores the rendered tr element in rowElement after each render.
        builder.AddElementReferenceCapture(13, value => rowElement = value);

        if (IsEditModeActive)
        {
            builder.OpenElement(14, "td");
            builder.AddAttribute(15, "class", "d-flex justify-content-center align-items-center h-100");
            builder.AddAttribute(16, CssScope);
            // In edit mode the leading cell shows a filled check icon for a selected row and an
            // outlined circle otherwise.
            if (Selected)
            {
                builder.AddMarkupContent(17, $"<span class=\"material-icons text-muted\" {CssScope}>check_circle</span>");
            }
            else
            {
                builder.AddMarkupContent(18, $"<span class=\"material-icons-outlined text-muted\" {CssScope}>circle</span>");
            }
            builder.CloseElement();
        }

        if (IsToolCheckModeActive)
        {
            BuildToolCheckColumns(builder);
        }
        else
        {
            BuildRecordingColumns(builder);
        }

        builder.CloseElement();
    }


    private void BuildToolCheckColumns(RenderTreeBuilder builder)
    {
        builder.OpenElement(19, "th");
        // Grouped records get wider left padding (ps-5 instead of ps-3), so they appear indented
        // under their group.
        builder.AddAttribute(20, "class", $"align-middle {(IsGroupedRecord ? "ps-5" : "ps-3")}");
        builder.AddAttribute(21, "scope", "row");
        builder.AddAttribute(22, CssScope);
        builder.AddContent(23, Record?.CustomerToolName);
        builder.CloseElement();

        // Each helper reserves a block of sequence numbers. AddTextCell uses base to base+3 and
        // AddCreationTimeCell uses base to base+5, so bases are spaced 5 and 6 apart to keep the
        // blocks from overlapping.
        AddTextCell(builder, 25, Record?.MachineName);
        AddTextCell(builder, 30, Record?.CustomerHolderName);
        AddTextCell(builder, 35, FormatLength(Record?.ToolDiameterMm));
        AddTextCell(builder, 40, FormatLength(Record?.ToolOverhangMm));
        // Creation time appears twice: the "t" format gives the short time and "d" gives the short
        // date.
        AddCreationTimeCell(builder, 44, "t");
        AddCreationTimeCell(builder, 50, "d");
    }


    private void BuildRecordingColumns(RenderTreeBuilder builder)
    {
        builder.OpenElement(56, "th");
        builder.AddAttribute(57, "class", $"align-middle {(IsGroupedRecord ? "ps-5" : "ps-3")} text-start");
        builder.AddAttribute(58, "scope", "row");
        builder.AddAttribute(59, CssScope);
        builder.AddContent(60, Record?.PartNumber);
        builder.CloseElement();

        AddTextCell(builder, 62, Record?.ComponentName);
        AddTextCell(builder, 67, Record?.OperationId);
        AddTextCell(builder, 72, Record?.BatchNumber);

        builder.OpenElement(77, "td");
        builder.AddAttribute(78, "class", "align-middle text-muted");
        builder.AddAttribute(79, CssScope);
        builder.AddContent(80, Record?.ToolName);
        // The CNC tool id is appended in parentheses only when it has a value, for example the
        // tool name followed by " (12)".
        if (Record?.CncToolId.HasValue == true)
        {
            builder.OpenElement(81, "span");
            builder.AddAttribute(82, "class", "ms-1");
            builder.AddAttribute(83, CssScope);
            builder.AddMarkupContent(84, " (");
            builder.AddContent(85, Record!.CncToolId);
            builder.AddMarkupContent(86, ")");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(87, "td");
        builder.AddAttribute(88, "class", "align-middle text-muted text-center");
        builder.AddAttribute(89, CssScope);
        // A record without a Duration is shown as TimeSpan.Zero through the helper, while a
        // missing record leaves the cell empty.
        builder.AddContent(90, Record == null ? null : StringExtensions.TimeSpanWithTotalHoursToString(Record.Duration.GetValueOrDefault()));
        builder.CloseElement();

        builder.OpenElement(92, "td");
        builder.AddAttribute(93, "class", "py-2");
        builder.AddAttribute(94, CssScope);
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "d-grid align-items-center justify-content-center");
        builder.AddAttribute(97, CssScope);
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "preview-container px-4 pt-2 pb-0");
        builder.AddAttribute(100, CssScope);
        builder.OpenElement(101, "svg");
        builder.AddAttribute(102, "width", previewWidth);
        builder.AddAttribute(103, "height", previewHeight);
        builder.AddAttribute(104, CssScope);
        if (Record?.Preview?.PreviewSeries != null)
        {
            // The path frames reuse sequence numbers 105 to 108 for every series, which Blazor
            // allows inside a loop because it matches those frames by position.
            foreach (var series in Record.Preview.PreviewSeries)
            {
                builder.OpenElement(105, "path");
                builder.AddAttribute(106, "d", BuildPreviewPath(series.Value));
                builder.AddAttribute(107, "fill", strokeColors[series.Key]);
                builder.AddAttribute(108, CssScope);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        AddCreationTimeCell(builder, 110, "t");
        AddCreationTimeCell(builder, 116, "d");
    }


    /// <summary>
    /// Builds a filled area outline. It starts at the bottom-left corner (0, previewHeight), draws
    /// a line to each value's point, and ends at the bottom-right corner (previewWidth,
    /// previewHeight), which the SVG fill closes back to the start. With no values the path is only
    /// the baseline "M0 40 L250 40" and fills nothing.
    /// </summary>
    private string BuildPreviewPath(List<double> values)
    {
        var path = new StringBuilder();
        path.Append($"M0 {previewHeight} ");
        for (int index = 0; index < values.Count; index++)
        {
            // Indexes are mapped from 0..Count onto 0..previewWidth, with Count as the upper end.
            // With 5 values and a linear Map, indexes 0..4 land at 0, 50, 100, 150 and 200, and
            // the closing segment then runs to 250.
            int x = NumberOperations.Map(index, 0, values.Count, 0, previewWidth);
            // The output range is inverted because SVG y grows downward. A value of 1 maps to y 0
            // (top), 0 maps to y previewHeight (bottom), and 0.5 maps to 20.
            int y = NumberOperations.Map(values[index], 0d, 1d, previewHeight, 0);
            path.Append($"L{x} {y} ");
        }
        path.Append($"L{previewWidth} {previewHeight}");
        return path.ToString();
    }


    private static void AddTextCell(RenderTreeBuilder builder, int sequence, string? text)
    {
        builder.OpenElement(sequence, "td");
        builder.AddAttribute(sequence + 1, "class", "align-middle text-muted");
        builder.AddAttribute(sequence + 2, CssScope);
        builder.AddContent(sequence + 3, text);
        builder.CloseElement();
    }


    private void AddCreationTimeCell(RenderTreeBuilder builder, int sequence, string format)
    {
        builder.OpenElement(sequence, "td");
        builder.AddAttribute(sequence + 1, "class", "align-middle text-muted text-center");
        builder.AddAttribute(sequence + 2, CssScope);
        builder.OpenElement(sequence + 3, "span");
        builder.AddAttribute(sequence + 4, CssScope);
        // CreationTime is converted to local time before formatting with IAppCulture.PcCulture; a
        // null record or null time gives an empty cell.
        builder.AddContent(sequence + 5, Record?.CreationTime?.ToLocalTime().ToString(format, IAppCulture.PcCulture));
        builder.CloseElement();
        builder.CloseElement();
    }


    private string? FormatLength(float? valueMm)
    {
        // Any LengthUnit other than the default value converts millimetres to inches: 12.7 mm
        // becomes 0.5, and 100 mm becomes about 3.937. Under the default unit, 100 stays 100.
        float? value = LengthUnit != default ? valueMm / MillimetersPerInch : valueMm;
        // "G3" keeps three significant digits in invariant culture, so 3.937 shows as "3.94" and
        // 12345 switches to exponent form "1.23E+04". A null length returns null, which leaves the
        // cell empty.
        return value?.ToString("G3", CultureInfo.InvariantCulture);
    }


    private async Task PushedAsync(MouseEventArgs e)
    {
        // A disabled row swallows clicks, so the parent's callback is not invoked.
        if (Disabled)
        {
            return;
        }


        // Passes the record to the parent together with whether Shift and Ctrl were held during
        // the click.
        await OnClick_Event.InvokeAsync((Record!, e.ShiftKey, e.CtrlKey));
    }


    private async Task OnDragStart(DragEventArgs e)
    {
        // Drag start is forwarded only for an enabled row that has a record, so the parent never
        // receives a null record here; OnDragEnd applies the same check.
        if (Record != null && !Disabled)
        {
            await OnDragStart_Event.InvokeAsync(Record);
        }
    }


    private async Task OnDragEnd(DragEventArgs e)
    {
        if (Record != null && !Disabled)
        {
            await OnDragEnd_Event.InvokeAsync(Record);
        }
    }


    private ElementReference rowElement;


    private async Task OnTouchStart(TouchEventArgs e)
    {
        if (Record != null && !Disabled && e.Touches.Length > 0)
        {
            var touch = e.Touches[0];
        }
    }
}
