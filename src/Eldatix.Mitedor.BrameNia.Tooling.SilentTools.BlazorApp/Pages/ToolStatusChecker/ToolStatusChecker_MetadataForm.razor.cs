/*
 * Renders a hand-built Blazor edit form for a measurement's metadata: tool, machine and holder
 * names, bar diameter, overhang length and comment. On initialization it reads the user's length
 * unit and prepares `ToolCheck.CurrentMetadata`, copying it from the reference data model,
 * rebuilding it from the current data model, or creating an empty reference entry. The form then
 * binds to that shared object through `MetadataModel`, with lengths shown and entered in the
 * chosen unit but stored in millimetres. `TryNext` triggers validation, which runs the
 * data-annotation rules plus `ValidateForm`; on success it saves the measurement and raises
 * `ContinueEvent` with true. `Dispose` unhooks the validation handler.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Form;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker;

public class ToolStatusChecker_MetadataForm : SubscribingComponent
{
    [Inject]
    private ISettingsManager settingsManager { get; set; }

    [Inject]
    private ToolCheckModule ToolCheck { get; set; }

    /// <summary>
    /// Every read goes back to `ToolCheck.CurrentMetadata`, so the form edits the object held by
    /// the tool-check module. If that is null, each read returns a different new instance and edits
    /// would be lost, which is why `OnInitializedAsync` sets `CurrentMetadata` before building the
    /// edit context.
    /// </summary>
    public MeasurementMetadataModel MetadataModel { get => ToolCheck.CurrentMetadata ?? new MeasurementMetadataModel(); }

    [Parameter]
    public EventCallback<bool> ContinueEvent { get; set; }

    /// <summary>
    /// Created in `OnInitializedAsync` over the current metadata object; `TryNext` and `Dispose`
    /// both tolerate it being null.
    /// </summary>
    private EditContext? editContext;

    /// <summary>
    /// Holds the messages from `ValidateForm`; it is tied to `editContext`, so its messages count
    /// in `editContext.Validate()`.
    /// </summary>
    private ValidationMessageStore? messageStore;

    private ElementReference buttonReference;

    private string unitString = string.Empty;

    private LengthUnit unit;
    /// <summary>
    /// Shows the stored millimetre overhang in the user's unit; any unit other than mm is treated
    /// as inches. For example, 50.8 mm reads as 2 in, and entering 3 in stores 76.2 mm.
    /// </summary>
    private float? OverhangLength 
    {
        get => unit switch
        {
            LengthUnit.mm => MetadataModel.OverhangLengthInMm,
            _ => MetadataModel.OverhangLengthInMm / 25.4f
        };
        set => MetadataModel.OverhangLengthInMm = unit switch
        {
            LengthUnit.mm => value,
            _ => value * 25.4f
        }; 
    }

    /// <summary>
    /// Same conversion as `OverhangLength`, applied to the bar diameter: 12.7 mm shows as 0.5 in.
    /// </summary>
    private float? Diameter
    {
        get => unit switch
            {
                LengthUnit.mm => MetadataModel.BarDiameterInMm,
                _ => MetadataModel.BarDiameterInMm / 25.4f
            };
        set => MetadataModel.BarDiameterInMm = unit switch
        {
            LengthUnit.mm => value,
            _ => value * 25.4f
        };
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditForm>(0);
        builder.AddComponentParameter(1, "EditContext", editContext);
        // The `EditContext` argument the lambda receives is ignored; the body always renders from
        // the component's own fields, through `BuildFormContent` used as a `RenderFragment`.
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        // The reference's comment is shown only while editing a measurement (not a reference) that
        // has a reference to compare against.
        var showsReferenceComment = !MetadataModel.IsReference && ToolCheck.ReferenceDataModel != null;

        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "d-grid h-100 metadataContainer");
        builder.AddMarkupContent(3, "<div class=\"do-not-remove\"></div>");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row g-3");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "col-md-12");
        builder.OpenElement(8, "h4");
        builder.AddContent(9, (string)R["Metadata_ReferenceInformation"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col-md-9 mt-0");
        AddLabel(builder, 12, "ToolNameInput", RequiredLabelText("Common_Tool"), "toolcheck/info/metadata/tool");
        // Disabled unless this is a reference entry whose name is not protected, so measurements
        // always show the tool name read-only.
        AddTextInput<InputText>(builder, 13, "ToolNameInput", !MetadataModel.IsReference || MetadataModel.IsNameProtected, null,
            MetadataModel.ToolName, value => MetadataModel.ToolName = value, () => MetadataModel.ToolName);
        AddValidationMessage(builder, 14, () => MetadataModel.ToolName, true);
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "col-md-3 mt-0");
        AddLabel(builder, 17, "BarDiameterInMmInput", RequiredLabelText("Common_Diameter"), "toolcheck/info/metadata/overhangAndDiameter");
        AddLengthInput(builder, 18, "BarDiameterInMmInput", Diameter, value => Diameter = value, () => Diameter);
        AddValidationMessage(builder, 19, () => MetadataModel.BarDiameterInMm, true);
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-md-9");
        AddLabel(builder, 22, "MachineNameInput", (string)R["Common_Machine"]);
        AddTextInput<InputText>(builder, 23, "MachineNameInput", !MetadataModel.IsReference, null,
            MetadataModel.MachineName, value => MetadataModel.MachineName = value, () => MetadataModel.MachineName);
        AddValidationMessage(builder, 24, () => MetadataModel.MachineName, false);
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "col-md-3");
        AddLabel(builder, 27, "OverhangLengthInMmInput", RequiredLabelText("Metadata_MeasuredOverhang"), "toolcheck/info/metadata/overhangAndDiameter");
        AddLengthInput(builder, 28, "OverhangLengthInMmInput", OverhangLength, value => OverhangLength = value, () => OverhangLength);
        AddValidationMessage(builder, 29, () => MetadataModel.OverhangLengthInMm, true);
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "col-md-9");
        AddLabel(builder, 32, "HolderNameInput", (string)R["Common_ToolHolder"]);
        AddTextInput<InputText>(builder, 33, "HolderNameInput", !MetadataModel.IsReference, null,
            MetadataModel.HolderName, value => MetadataModel.HolderName = value, () => MetadataModel.HolderName);
        AddValidationMessage(builder, 34, () => MetadataModel.HolderName, false);
        builder.CloseElement();

        // Empty cell that fills the right column next to the holder field, keeping the grid rows
        // aligned.
        builder.AddMarkupContent(35, "<div class=\"col-md-3\"></div>");

        if (showsReferenceComment)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "col-12");
            AddLabel(builder, 38, "commentInput1", (string)R["Metadata_CommentLabel"]);
            // The string "true" makes the reference comment read-only; it is displayed for context
            // next to the measurement's own comment below.
            AddTextInput<InputTextArea>(builder, 39, "commentInput1", "true", "4",
                ToolCheck.ReferenceDataModel.Process.Comment, value => ToolCheck.ReferenceDataModel.Process.Comment = value, () => ToolCheck.ReferenceDataModel.Process.Comment);
            AddValidationMessage(builder, 40, () => MetadataModel.Comment, false);
            builder.CloseElement();

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "col-12 mt-3 pt-3");
            builder.OpenElement(43, "h4");
            builder.AddContent(44, (string)R["Metadata_MeasurementInformation"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(45, "div");
        // `mt-0` is added only when the reference block precedes this field, pulling it up under
        // the "measurement information" heading.
        builder.AddAttribute(46, "class", "col-12 " + (showsReferenceComment ? "mt-0" : string.Empty));
        AddLabel(builder, 47, "commentInput2", (string)R["Metadata_CommentLabel"]);
        AddTextInput<InputTextArea>(builder, 48, "commentInput2", null, "4",
            MetadataModel.Comment, value => MetadataModel.Comment = value, () => MetadataModel.Comment);
        AddValidationMessage(builder, 49, () => MetadataModel.Comment, false);
        builder.CloseElement();

        // The required-fields note appears only for reference entries, matching the asterisks that
        // `RequiredLabelText` adds.
        if (MetadataModel.IsReference)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "col-12 mt-2");
            builder.AddMarkupContent(52, "<hr>");
            builder.OpenElement(53, "small");
            builder.AddAttribute(54, "class", "text-muted small");
            builder.AddContent(55, "* " + (string)R["Common_Required"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.AddMarkupContent(56, "<div class=\"d-grid align-items-end justify-content-end\"></div>");
        builder.CloseElement();
    }

    private string RequiredLabelText(string key)
    {
        // Appends " *" only for reference entries; for example, the "Common_Tool" key gives the
        // localized text followed by " *" when `IsReference` is true.
        return (string)R[key] + (MetadataModel.IsReference ? " *" : string.Empty);
    }

    private void AddLabel(RenderTreeBuilder builder, int sequence, string forId, string text, string? infoFilePath = null)
    {
        // The region gives this helper its own sequence-number space, so the fixed inner numbers
        // 0–4 can repeat across calls without confusing Blazor's diffing.
        builder.OpenRegion(sequence);
        builder.OpenComponent<LabelWithInfo>(0);
        builder.AddComponentParameter(1, "For", forId);
        // `IsRequired` and `FilePath` are passed only when an info file is given; plain labels get
        // just `For` and `Text`.
        if (infoFilePath != null)
        {
            builder.AddComponentParameter(2, "IsRequired", MetadataModel.IsReference);
            builder.AddComponentParameter(3, "FilePath", infoFilePath);
        }
        builder.AddComponentParameter(4, "Text", text);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// `disabled` is an object so callers can pass a bool or the string "true"; null leaves the
    /// attribute off and the field editable. `rows` is only set for text areas.
    /// </summary>
    private void AddTextInput<TInput>(RenderTreeBuilder builder, int sequence, string id, object? disabled, string? rows,
        string? value, Action<string?> setValue, Expression<Func<string?>> valueExpression) where TInput : InputBase<string?>
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TInput>(0);
        if (disabled != null)
            builder.AddComponentParameter(1, "disabled", disabled);
        builder.AddComponentParameter(2, "id", id);
        if (rows != null)
            builder.AddComponentParameter(3, "rows", rows);
        builder.AddComponentParameter(4, "class", "form-control");
        builder.AddComponentParameter(5, "autocomplete", "off");
        builder.AddComponentParameter(6, "Value", value);
        // Creating the callback with `this` as receiver makes this component re-render after
        // `setValue` writes the model.
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string?>(this, setValue));
        // `InputBase` uses the expression to find the model field whose validation state and CSS
        // classes it shows.
        builder.AddComponentParameter(8, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Length inputs are enabled only for reference entries. The bound value and expression are the
    /// unit-converted properties, and the unit label is rendered as an input-group suffix.
    /// </summary>
    private void AddLengthInput(RenderTreeBuilder builder, int sequence, string id, float? value, Action<float?> setValue, Expression<Func<float?>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "input-group");
        builder.OpenComponent<InputNumber<float?>>(2);
        builder.AddComponentParameter(3, "disabled", !MetadataModel.IsReference);
        builder.AddComponentParameter(4, "id", id);
        builder.AddComponentParameter(5, "class", "form-control");
        builder.AddComponentParameter(6, "autocomplete", "off");
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<float?>(this, setValue));
        builder.AddComponentParameter(9, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "input-group-text");
        builder.AddAttribute(12, "id", "basic-addon1");
        builder.AddContent(13, unitString);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// When `wrapInFeedback` is true, the message sits inside an `invalid-feedback` div; otherwise
    /// the class is passed straight to `ValidationMessage`. The two branches use distinct sequence
    /// numbers (0–3 and 4–6), so switching branches is diffed as different content.
    /// </summary>
    private static void AddValidationMessage<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> field, bool wrapInFeedback)
    {
        builder.OpenRegion(sequence);
        if (wrapInFeedback)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "invalid-feedback");
            builder.OpenComponent<ValidationMessage<TValue>>(2);
            builder.AddComponentParameter(3, "For", field);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<ValidationMessage<TValue>>(4);
            builder.AddComponentParameter(5, "For", field);
            builder.AddComponentParameter(6, "class", "invalid-feedback");
            builder.CloseComponent();
        }
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        var prefs = settingsManager.GetSettings<UserPreferences>();
        // The unit is fixed at initialization; a preference change takes effect only when the
        // component is created again.
        unit = prefs.LengthUnit;
        unitString = R[unit == LengthUnit.mm ? "Unit_Millimeter" : "Unit_Inch"];
        if (ToolCheck != null)
        {
            // Choose the starting metadata. If a reference exists, start a new measurement copied
            // from the reference process, linked by `ReferenceDataModelId`, with an empty comment.
            // Otherwise, if a current data model and metadata exist, rebuild from that data model,
            // keeping the `IsReference` flag. If there is no metadata yet, create an empty
            // reference entry. Existing metadata with no data model is kept unchanged.
            if (ToolCheck.ReferenceDataModel != null)
            {
                ToolCheck.CurrentMetadata = new MeasurementMetadataModel
                {
                    ToolName = ToolCheck.ReferenceDataModel.Process.CustomerToolName,
                    MachineName = ToolCheck.ReferenceDataModel.Process.MachineName,
                    HolderName = ToolCheck.ReferenceDataModel.Process.CustomerHolderName,
                    BarDiameterInMm = ToolCheck.ReferenceDataModel.Process.ToolDiameterMm,
                    OverhangLengthInMm = ToolCheck.ReferenceDataModel.Process.ToolOverhangMm,
                    ReferenceDataModelId = ToolCheck.ReferenceDataModel.Id,
                    IsReference = false
                };
            }
            else if (ToolCheck.CurrentDataModel != null && ToolCheck.CurrentMetadata != null)
            {
                ToolCheck.CurrentMetadata = new MeasurementMetadataModel
                {
                    ToolName = ToolCheck.CurrentDataModel.Process.CustomerToolName,
                    MachineName = ToolCheck.CurrentDataModel.Process.MachineName,
                    HolderName = ToolCheck.CurrentDataModel.Process.CustomerHolderName,
                    Comment = ToolCheck.CurrentDataModel.Process.Comment,
                    BarDiameterInMm = ToolCheck.CurrentDataModel.Process.ToolDiameterMm,
                    OverhangLengthInMm = ToolCheck.CurrentDataModel.Process.ToolOverhangMm,
                    ReferenceDataModelId = ToolCheck.CurrentDataModel.ReferenceDataModelId,
                    IsReference = ToolCheck.CurrentMetadata.IsReference
                };
            }
            else if (ToolCheck.CurrentMetadata == null)
            {
                ToolCheck.CurrentMetadata = new MeasurementMetadataModel
                {
                    IsReference = true
                };
            }
        }
        // Must come after `CurrentMetadata` is set, so the context wraps the same object that
        // `MetadataModel` returns during rendering and validation.
        editContext = new EditContext(MetadataModel);
        // `EditContext.Validate()` raises this event, so `ValidateForm` runs alongside the
        // `DataAnnotationsValidator` rules.
        editContext.OnValidationRequested += HandleValidationRequested;
        messageStore = new ValidationMessageStore(editContext);
        await base.OnInitializedAsync();
    }

    public void TryNext()
    {
        // `Validate()` returns true only when no store holds any message after all validation
        // handlers have run, including the one filled by `ValidateForm`.
        if (editContext?.Validate() == true)
        {
            HandleFormValidSubmit();
        }
        _ = buttonReference;
    }

    private void HandleFormValidSubmit()
    {
        // The measurement is saved before the parent is told to continue with true.
        ToolCheck.SaveCurrentMeasurement();
        ContinueEvent.InvokeAsync(true);
    }

    private void DeleteRecording()
    {
        // Discards the current measurement and signals the parent with false, the counterpart to
        // `HandleFormValidSubmit`.
        ToolCheck?.DisposeCurrentMeasurement();
        ContinueEvent.InvokeAsync(false);
    }

    void HandleValidationRequested(object? sender, ValidationRequestedEventArgs args)
    {
        ValidateForm();
    }

    private void ValidateForm()
    {
        // Clearing first removes messages from the previous attempt, so fixed fields stop showing
        // errors.
        messageStore?.Clear();

        if (MetadataModel != null)
        {
            if (string.IsNullOrWhiteSpace(MetadataModel.ToolName))
                messageStore?.Add(() => MetadataModel.ToolName, R["Input_Required"]);

            // Limits are checked on the stored millimetre values whatever unit is displayed: 0.03
            // in becomes 0.762 mm and is rejected, while 0.04 in becomes 1.016 mm and passes.
            if (!MetadataModel.OverhangLengthInMm.HasValue)
                messageStore?.Add(() => MetadataModel.OverhangLengthInMm, R["Input_Required"]);
            else if (MetadataModel.OverhangLengthInMm < 1)
                messageStore?.Add(() => MetadataModel.OverhangLengthInMm, R["Value must be greater than 1*"]);

            if (!MetadataModel.BarDiameterInMm.HasValue)
                messageStore?.Add(() => MetadataModel.BarDiameterInMm, R["Input_Required"]);
            else if (MetadataModel.BarDiameterInMm < 1)
                messageStore?.Add(() => MetadataModel.BarDiameterInMm, R["Value must be greater than 1*"]);

            // Requests a re-render so the new validation messages appear.
            InvokeAsyncWithCulture(StateHasChanged);
        }
    }

    public override void Dispose()
    {
        // Unsubscribing keeps the edit context from calling into this component after it has been
        // disposed.
        if (editContext != null)
            editContext.OnValidationRequested -= HandleValidationRequested;

        base.Dispose();
    }
}
