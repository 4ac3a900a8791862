/*
 * Renders an editor form for the metadata of a recording data model, grouped into General,
 * Process, Tool and System sections, with Cancel and Save buttons underneath. BuildRenderTree lays
 * out each input through AddField or AddDateTimeField, which put a label, an input and an optional
 * info line in their own render region, using OpenField and CloseField for the shared markup. Each
 * input's change event writes straight back into the DataModel parameter through a setter lambda,
 * so edits change that object as they are made. Save passes the model to
 * CutFileOperations.SaveAsync, upserts it into the record database when that returns Ok, and then
 * raises ExitEvent. Cancel raises ExitEvent at once.
 */
using System;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;

public class UnsafeCutFileMetadataEditor : SubscribingComponent
{
    /// <summary>
    /// Used both to format the current value and to parse the string the browser sends back, so the
    /// two agree; this is the shape of a datetime-local input value, to seconds precision.
    /// </summary>
    private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>
    /// Set at the start of Save and cleared in its finally block, so it is true only while the save
    /// and database calls are running, including when they throw.
    /// </summary>
    private bool isSaving;

    /// <summary>
    /// Renders nothing while DataModel is null. Otherwise the Process, Tool and System sub-objects
    /// are dereferenced directly, so each must be non-null when rendering. Sequence numbers here
    /// are fixed per call site so Blazor's diff can match elements between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (DataModel != null)
        {
            __builder.OpenElement(0, "div");
            // Two grid rows: the form takes the remaining height and scrolls, while the button row
            // below sizes to its content and stays in view.
            __builder.AddAttribute(1, "class", "d-grid h-100");
            __builder.AddAttribute(2, "style", "grid-template-rows: 1fr auto;");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "scrollable p-1");
            __builder.AddMarkupContent(5, "<h4>General</h4>");

            // Number fields pass the invariant culture because browser number inputs report
            // decimals with a dot, so formatting and parsing match whatever the server culture is.
            // Each call gets its own region sequence, which is why the helpers can reuse the same
            // small inner numbers.
            AddField(__builder, 6, "metadata1", "Version", "number", DataModel.Version, value => DataModel.Version = value, CultureInfo.InvariantCulture);
            AddField(__builder, 7, "metadata2", "Id", "text", DataModel.Id, value => DataModel.Id = value);
            AddField(__builder, 8, "metadata3", "Name", "text", DataModel.Name, value => DataModel.Name = value);
            AddDateTimeField(__builder, 9, "metadata4", "CreationTime", DataModel.CreationTime, value => DataModel.CreationTime = value);
            AddField(__builder, 10, "metadata5", "Description", "text", DataModel.Description, value => DataModel.Description = value);
            AddField(__builder, 11, "metadata6", "ReferenceDataModelId", "text", DataModel.ReferenceDataModelId, value => DataModel.ReferenceDataModelId = value);
            // The info line under this field is the display name looked up from the current
            // PurposeId.
            AddField(__builder, 12, "metadata7", "PurposeId", "text", DataModel.PurposeId, value => DataModel.PurposeId = value, info: PurposeIdString);

            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "mb-3");
            __builder.OpenElement(15, "label");
            __builder.AddAttribute(16, "for", "metadata8");
            __builder.AddAttribute(17, "class", "form-label text-muted mb-0 me-2");
            // Both the label and the checkbox flip IsReference on click. The checkbox's checked
            // state is then re-rendered from the model.
            __builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DataModel.IsReference = !DataModel.IsReference));
            __builder.AddContent(19, "IsReference");
            __builder.CloseElement();
            __builder.OpenElement(20, "input");
            __builder.AddAttribute(21, "class", "form-check-input");
            __builder.AddAttribute(22, "type", "checkbox");
            __builder.AddAttribute(23, "checked", DataModel.IsReference);
            __builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DataModel.IsReference = !DataModel.IsReference));
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(25, "<hr>");
            __builder.AddMarkupContent(26, "<h4>Process</h4>");

            AddDateTimeField(__builder, 27, "StartTime", "StartTime", DataModel.Process.StartTime, value => DataModel.Process.StartTime = value);
            AddDateTimeField(__builder, 28, "EndTime", "EndTime", DataModel.Process.EndTime, value => DataModel.Process.EndTime = value);
            AddField(__builder, 29, "PartNumber", "PartNumber", "text", DataModel.Process.PartNumber, value => DataModel.Process.PartNumber = value);
            AddField(__builder, 30, "OperationId", "OperationId", "text", DataModel.Process.OperationId, value => DataModel.Process.OperationId = value);
            AddField(__builder, 31, "BatchNumber", "BatchNumber", "text", DataModel.Process.BatchNumber, value => DataModel.Process.BatchNumber = value);
            // A step of 1 limits the browser's number spinner to whole steps.
            AddField(__builder, 32, "SubOperationNumber", "SubOperationNumber", "number", DataModel.Process.SubOperationNumber, value => DataModel.Process.SubOperationNumber = value, CultureInfo.InvariantCulture, step: "1");
            AddField(__builder, 33, "InsertCode", "InsertCode", "text", DataModel.Process.InsertCode, value => DataModel.Process.InsertCode = value);
            AddField(__builder, 34, "ProgramName", "ProgramName", "text", DataModel.Process.ProgramName, value => DataModel.Process.ProgramName = value);
            AddField(__builder, 35, "Company", "Company", "text", DataModel.Process.Company, value => DataModel.Process.Company = value);
            AddField(__builder, 36, "Location", "Location", "text", DataModel.Process.Location, value => DataModel.Process.Location = value);
            AddField(__builder, 37, "MachineNumber", "MachineNumber", "text", DataModel.Process.MachineNumber, value => DataModel.Process.MachineNumber = value);
            AddField(__builder, 38, "MachineName", "MachineName", "text", DataModel.Process.MachineName, value => DataModel.Process.MachineName = value);
            AddField(__builder, 39, "Material", "Material", "text", DataModel.Process.Material, value => DataModel.Process.Material = value);
            AddField(__builder, 40, "CuttingSpeed", "CuttingSpeed", "text", DataModel.Process.CuttingSpeed, value => DataModel.Process.CuttingSpeed = value);
            AddField(__builder, 41, "Feed", "Feed", "text", DataModel.Process.Feed, value => DataModel.Process.Feed = value);
            AddField(__builder, 42, "CuttingDepth", "CuttingDepth", "text", DataModel.Process.CuttingDepth, value => DataModel.Process.CuttingDepth = value);
            AddField(__builder, 43, "CutLength", "CutLength", "text", DataModel.Process.CutLength, value => DataModel.Process.CutLength = value);
            AddField(__builder, 44, "Comment", "Comment", "text", DataModel.Process.Comment, value => DataModel.Process.Comment = value);
            AddField(__builder, 45, "ComponentName", "ComponentName", "text", DataModel.Process.ComponentName, value => DataModel.Process.ComponentName = value);
            AddField(__builder, 46, "CuttingHead", "CuttingHead", "text", DataModel.Process.CuttingHead, value => DataModel.Process.CuttingHead = value);
            AddField(__builder, 47, "CustomerToolName", "CustomerToolName", "text", DataModel.Process.CustomerToolName, value => DataModel.Process.CustomerToolName = value);
            AddField(__builder, 48, "CustomerHolderName", "CustomerHolderName", "text", DataModel.Process.CustomerHolderName, value => DataModel.Process.CustomerHolderName = value);
            AddField(__builder, 49, "ToolOverhangMm", "ToolOverhangMm", "number", DataModel.Process.ToolOverhangMm, value => DataModel.Process.ToolOverhangMm = value, CultureInfo.InvariantCulture);
            AddField(__builder, 50, "ToolDiameterMm", "ToolDiameterMm", "number", DataModel.Process.ToolDiameterMm, value => DataModel.Process.ToolDiameterMm = value, CultureInfo.InvariantCulture);

            __builder.AddMarkupContent(51, "<hr>");
            __builder.AddMarkupContent(52, "<h4>Tool</h4>");

            AddField(__builder, 53, "ToolTypeId", "ToolTypeId", "text", DataModel.Tool.ToolTypeId, value => DataModel.Tool.ToolTypeId = value, info: ToolTypeIdString);
            AddField(__builder, 54, "SerialNumber", "SerialNumber", "text", DataModel.Tool.SerialNumber, value => DataModel.Tool.SerialNumber = value);
            AddField(__builder, 55, "ProductCode", "ProductCode", "text", DataModel.Tool.ProductCode, value => DataModel.Tool.ProductCode = value);
            AddDateTimeField(__builder, 56, "ProductionDate", "ProductionDate", DataModel.Tool.ProductionDate, value => DataModel.Tool.ProductionDate = value);
            AddField(__builder, 57, "ToolName", "ToolName", "text", DataModel.Tool.ToolName, value => DataModel.Tool.ToolName = value);
            AddField(__builder, 58, "RootNodeAddress", "RootNodeAddress", "number", DataModel.Tool.RootNodeAddress, value => DataModel.Tool.RootNodeAddress = value, CultureInfo.InvariantCulture, step: "1");

            __builder.AddMarkupContent(59, "<hr>");
            __builder.AddMarkupContent(60, "<h4>System</h4>");

            AddField(__builder, 61, "SoftwareVersionString", "SoftwareVersionString", "text", DataModel.System.SoftwareVersionString, value => DataModel.System.SoftwareVersionString = value);
            AddField(__builder, 62, "SoftwareVersion", "SoftwareVersion", "text", DataModel.System.SoftwareVersion, value => DataModel.System.SoftwareVersion = value);
            AddField(__builder, 63, "OperatingSystem", "OperatingSystem", "text", DataModel.System.OperatingSystem, value => DataModel.System.OperatingSystem = value);
            AddField(__builder, 64, "DeviceId", "DeviceId", "text", DataModel.System.DeviceId, value => DataModel.System.DeviceId = value);
            AddField(__builder, 65, "SoftwareName", "SoftwareName", "text", DataModel.System.SoftwareName, value => DataModel.System.SoftwareName = value);
            AddField(__builder, 66, "DeviceName", "DeviceName", "text", DataModel.System.DeviceName, value => DataModel.System.DeviceName = value);
            __builder.CloseElement();

            __builder.OpenElement(67, "div");
            __builder.AddAttribute(68, "class", "text-end");
            __builder.AddMarkupContent(69, "<hr class=\"mt-0\">");
            __builder.OpenComponent<Button>(70);
            __builder.AddComponentParameter(71, "Icon", "close");
            __builder.AddComponentParameter(72, "Color", ButtonColor.Secondary);
            // Cancel raises ExitEvent without saving. Edits made so far are already in DataModel,
            // because each setter ran on change.
            __builder.AddComponentParameter(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExitEvent.InvokeAsync()));
            __builder.AddComponentParameter(74, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancel")));
            __builder.CloseComponent();
            __builder.OpenComponent<Button>(75);
            __builder.AddComponentParameter(76, "Icon", "save");
            __builder.AddComponentParameter(77, "IsLeftMarginNeeded", true);
            // Save is the click handler; see Save for when ExitEvent follows.
            __builder.AddComponentParameter(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            __builder.AddComponentParameter(79, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Save")));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Each field sits in its own region opened at the caller's sequence number, so the inner
    /// numbers 0 to 15 used by OpenField and CloseField can repeat across fields without confusing
    /// the diff. The value is formatted with the given culture. The change binder parses the
    /// incoming string back to T with that same culture before calling setter, and it is given the
    /// current value as well.
    /// </summary>
    private void AddField<T>(RenderTreeBuilder builder, int sequence, string id, string label, string type, T value, Action<T> setter, CultureInfo culture = null, string step = null, string info = null)
    {
        builder.OpenRegion(sequence);
        OpenField(builder, id, label, type, step);
        builder.AddAttribute(11, "value", BindConverter.FormatValue(value, culture));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, culture));
        CloseField(builder, info);
        builder.CloseRegion();
    }

    /// <summary>
    /// Works like AddField, but is fixed to a datetime-local input and a nullable DateTime. It
    /// formats and parses with DateTimeFormat and the invariant culture, so the browser's date, T,
    /// hours, minutes and seconds string round-trips.
    /// </summary>
    private void AddDateTimeField(RenderTreeBuilder builder, int sequence, string id, string label, DateTime? value, Action<DateTime?> setter)
    {
        builder.OpenRegion(sequence);
        OpenField(builder, id, label, "datetime-local", null);
        builder.AddAttribute(11, "value", BindConverter.FormatValue(value, DateTimeFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, DateTimeFormat, CultureInfo.InvariantCulture));
        CloseField(builder, null);
        builder.CloseRegion();
    }

    /// <summary>
    /// Opens the wrapper div and the input, and leaves the input open so the caller can add value
    /// and onchange at sequences 11 and 12 before CloseField ends it. The step attribute is written
    /// only when step is non-null.
    /// </summary>
    private static void OpenField(RenderTreeBuilder builder, string id, string label, string type, string step)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", id);
        builder.AddAttribute(4, "class", "form-label text-muted");
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "type", type);
        if (step != null)
        {
            builder.AddAttribute(8, "step", step);
        }
        builder.AddAttribute(9, "class", "form-control");
        builder.AddAttribute(10, "id", id);
    }

    private static void CloseField(RenderTreeBuilder builder, string info)
    {
        // Tells the renderer that the onchange binder updates the value attribute, as Blazor's own
        // bind does, so the diff keeps the input's shown value in step with the model.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The input is already closed here. The optional info line goes inside the same wrapper,
        // and the final CloseElement closes the wrapper div opened in OpenField.
        if (info != null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "form-text text-info");
            builder.AddContent(15, info);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Edited in place: every setter assigns into this object, so the parent sees changes before
    /// Save is pressed.
    /// </summary>
    [Parameter] public BrameNiaDataModel DataModel { get; set; }
    /// <summary>
    /// Raised by Cancel and at the end of Save when no exception occurred.
    /// </summary>
    [Parameter] public EventCallback ExitEvent { get; set; }

    /// <summary>
    /// Falls back to an empty string when DataModel is null, which the switch below sends to its
    /// default arm.
    /// </summary>
    private string ToolTypeIdGuidString => DataModel?.Tool.ToolTypeId.ToString() ?? string.Empty;

    /// <summary>
    /// Maps a few known tool type id strings to display names for the info line under the
    /// ToolTypeId field. Any other value, including the empty fallback, shows the unknown text.
    /// </summary>
    private string ToolTypeIdString => ToolTypeIdGuidString switch
        {
        "53eb5615-ab92-409a-8812-c04c9622cebc" => "BobbenTool",
        "ddccd7cf-a847-4b54-b228-a572166871d7" => "JalvonoTool",
        "7e0ccbab-011c-4635-99ae-3417c40a6bdb" => "SilentToolsPlusTool",
        _ => "Unknown tool type id"
        };
    /// <summary>
    /// The null-conditional makes the switched string null when DataModel is null, and null matches
    /// only the discard arm.
    /// </summary>
    private string PurposeIdString => DataModel?.PurposeId.ToString() switch
        {
        "39ff70e3-2a5d-401c-b695-dbf450909640" => "MachiningProcessRecordingGuid",
        "67c07442-da78-48d7-b8a7-99b11fa9c0c9" => "ToolCheckMeasurementGuid",
        _ => "Unknown purpose id"
        };

    /// <summary>
    /// The database upsert runs only when the save result is Ok. If no exception occurs, ExitEvent
    /// is raised whatever that result was. Any exception from the save or the upsert is logged with
    /// its message, and the method returns without raising ExitEvent.
    /// </summary>
    private async void Save()
    {
        isSaving = true;
        try
        {
        if (DataModel != null)
        {
			var result = await CutFileOperations.SaveAsync(DataModel, null);
			if( result == DataModelSaveResult.Ok)
			{
				await RecordDatabase.UpsertDataModelAsync(DataModel);
			}
        }
        
        }
        catch (Exception ex)
        {
            Log.Write(LogLevel.Error, "Could not save cut file metadata: {0}", ex.Message);
            return;
        }
        finally
        {
            isSaving = false;
        }

        await ExitEvent.InvokeAsync();
    }

    /// <summary>
    /// Receives the edited model through UpsertDataModelAsync once the save has reported Ok.
    /// </summary>
    [Inject] private IRecordDatabase RecordDatabase { get; set; }
}
