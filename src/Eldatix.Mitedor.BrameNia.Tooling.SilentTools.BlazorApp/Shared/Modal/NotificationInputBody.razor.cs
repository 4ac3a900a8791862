/*
 * Renders a modal body that asks the user for the inputs a notification requests and hands the
 * filled-in responses back through the notification's submit callback. OnParametersSet rebuilds
 * one response object per requested input and picks the callback of the single submit button. The
 * render methods bind each input to its response and add one footer button per configured button.
 * File inputs only record the chosen files. ValidSubmit reads them into memory when the form
 * passes validation, reports progress, stores them on their responses and then invokes the stored
 * callback.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Modal;

/// <summary>
/// Modal body that collects the inputs requested by a notification.
/// </summary>
public class NotificationInputBody : SubscribingComponent
{
    /// <summary>
    /// Gets or sets the notification request.
    /// </summary>
    [Parameter]
    public required NotificationRequest Notification { get; set; }

    /// <summary>
    /// EditForm needs a model, so this placeholder object fills that role. The entered values live
    /// in the response objects, not here.
    /// </summary>
    private readonly object editFormModel = new();
    /// <summary>
    /// Holds one response per entry of Notification.Inputs, in the same order. It is rebuilt in
    /// OnParametersSet and passed by reference to callbacks, so callbacks see the values typed so
    /// far.
    /// </summary>
    private readonly List<IInputResponse> responses = [];
    /// <summary>
    /// Maps each file response to the files last chosen for it. The files are read only at submit
    /// time, in ValidSubmit.
    /// </summary>
    private readonly Dictionary<InputResponse<IEnumerable<FileRequestInfo>>, IReadOnlyList<IBrowserFile>> selectedFilesDictionary = [];
    /// <summary>
    /// Set from the submit button in OnParametersSet and invoked only by ValidSubmit.
    /// </summary>
    private Action<IReadOnlyCollection<IInputResponse>>? SubmitCallback;
    /// <summary>
    /// Captured from the rendered ProgressBar. With several file inputs, it holds whichever one was
    /// captured last.
    /// </summary>
    private ProgressBar? progressBar;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditForm>(0);
        builder.AddComponentParameter(1, nameof(EditForm.Model), editFormModel);
        builder.AddComponentParameter(2, nameof(EditForm.OnValidSubmit), EventCallback.Factory.Create<EditContext>(this, ValidSubmit));
        // The lambda ignores the EditContext and returns the method group as a RenderFragment, so
        // the form body is built by BuildFormContent.
        builder.AddComponentParameter(3, nameof(EditForm.ChildContent), (RenderFragment<EditContext>)(context => BuildFormContent));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-body text-start");
        builder.OpenElement(6, "p");
        builder.AddContent(7, StringHelpers.GetMessageText(R, Notification.Message, Notification.MessageArguments));
        builder.CloseElement();

        // Each response gets a wrapper, a label whose for attribute matches the input id, and the
        // input itself. Sequence numbers repeat across iterations, which is how Blazor diffs loop
        // content.
        foreach (IInputResponse response in responses)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "mb-3");
            builder.OpenElement(10, "label");
            builder.AddAttribute(11, "for", response.RelatedInputParameter.Id);
            builder.AddAttribute(12, "class", "form-label");
            builder.AddContent(13, (string)R[response.RelatedInputParameter.Label]);
            builder.CloseElement();
            BuildInput(builder, response);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(61, "\n\n    ");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "modal-footer");

        // Buttons are rendered from last to first. With buttons [A, B, C], the footer shows C, B,
        // A.
        foreach (IButtonConfiguration button in Enumerable.Reverse<IButtonConfiguration>(Notification.Buttons))
        {
            string cssClass = "btn " + ButtonStyleDictionary.CssMap[button.Style];
            if (button.IsSubmit)
            {
                // A submit button is rendered only for the response-typed configuration. It is a
                // plain submit input and has no handler of its own. Clicking it submits the
                // EditForm, which calls ValidSubmit only when validation passes.
                if (button is ButtonConfiguration<IReadOnlyCollection<IInputResponse>>)
                {
                    builder.OpenElement(64, "input");
                    builder.AddAttribute(65, "type", "submit");
                    builder.AddAttribute(66, "class", cssClass);
                    builder.AddEventStopPropagationAttribute(67, "onclick", true);
                    builder.AddAttribute(68, "value", (string)R[button.Label]);
                    builder.CloseElement();
                }
            }
            else if (button is ButtonConfiguration buttonConfiguration)
            {
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "type", "button");
                builder.AddAttribute(71, "class", cssClass);
                // The callback is optional here. A button without one still renders, and clicking
                // it does nothing.
                builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => buttonConfiguration.Callback?.Invoke()));
                builder.AddEventStopPropagationAttribute(73, "onclick", true);
                builder.AddContent(74, (string)R[button.Label]);
                builder.CloseElement();
            }
            else if (button is ButtonConfiguration<IReadOnlyCollection<IInputResponse>> responseButtonConfiguration)
            {
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "type", "button");
                builder.AddAttribute(77, "class", cssClass);
                // Passes the live responses list, so the callback sees current input values. Files
                // chosen but not yet read are not included, because only ValidSubmit reads them.
                builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => responseButtonConfiguration.Callback(responses)));
                builder.AddEventStopPropagationAttribute(79, "onclick", true);
                builder.AddContent(80, (string)R[button.Label]);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void BuildInput(RenderTreeBuilder builder, IInputResponse response)
    {
        IInputParameter parameter = response.RelatedInputParameter;
        // Each case renders only when the response has the runtime type that case expects. On any
        // mismatch, or for an unhandled DataType, only the label is shown.
        switch (parameter.DataType)
        {
            case InputType.Date:
                if (response is InputResponse<DateTime> dateResponse)
                {
                    builder.OpenComponent<InputDate<DateTime>>(14);
                    // The Blazor input components pass unmatched parameters such as class, id and
                    // required through to the rendered input element as HTML attributes.
                    builder.AddComponentParameter(15, "class", "form-control");
                    builder.AddComponentParameter(16, "id", parameter.Id);
                    builder.AddComponentParameter(17, "required", parameter.IsRequired);
                    builder.AddComponentParameter(18, "Value", dateResponse.Value);
                    // ValueChanged writes the edit back into the response object. ValueExpression
                    // gives EditForm the field identity it uses for validation, and InputBase
                    // components require it when bound this way.
                    builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, value => { dateResponse.Value = value; }));
                    builder.AddComponentParameter(20, "ValueExpression", (Expression<Func<DateTime>>)(() => dateResponse.Value));
                    builder.CloseComponent();
                }
                break;
            case InputType.Email:
                if (response is InputResponse<string> emailResponse)
                {
                    builder.OpenComponent<InputText>(21);
                    builder.AddComponentParameter(22, "class", "form-control");
                    builder.AddComponentParameter(23, "id", parameter.Id);
                    builder.AddComponentParameter(24, "type", "email");
                    builder.AddComponentParameter(25, "required", parameter.IsRequired);
                    builder.AddComponentParameter(26, "Value", emailResponse.Value);
                    builder.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { emailResponse.Value = value; }));
                    builder.AddComponentParameter(28, "ValueExpression", (Expression<Func<string>>)(() => emailResponse.Value));
                    builder.CloseComponent();
                }
                break;
            case InputType.Number:
                if (response is InputResponse<double> doubleResponse)
                {
                    builder.OpenComponent<InputNumber<double>>(29);
                    builder.AddComponentParameter(30, "class", "form-control");
                    builder.AddComponentParameter(31, "id", parameter.Id);
                    builder.AddComponentParameter(32, "required", parameter.IsRequired);
                    builder.AddComponentParameter(33, "Value", doubleResponse.Value);
                    builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<double>(this, value => { doubleResponse.Value = value; }));
                    builder.AddComponentParameter(35, "ValueExpression", (Expression<Func<double>>)(() => doubleResponse.Value));
                    builder.CloseComponent();
                }
                break;
            case InputType.Password:
                if (response is InputResponse<string> passwordResponse)
                {
                    builder.OpenComponent<InputText>(36);
                    builder.AddComponentParameter(37, "class", "form-control");
                    builder.AddComponentParameter(38, "id", parameter.Id);
                    builder.AddComponentParameter(39, "type", "password");
                    builder.AddComponentParameter(40, "required", parameter.IsRequired);
                    builder.AddComponentParameter(41, "Value", passwordResponse.Value);
                    builder.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { passwordResponse.Value = value; }));
                    builder.AddComponentParameter(43, "ValueExpression", (Expression<Func<string>>)(() => passwordResponse.Value));
                    builder.CloseComponent();
                }
                break;
            case InputType.Text:
                if (response is InputResponse<string> textResponse)
                {
                    builder.OpenComponent<InputText>(44);
                    builder.AddComponentParameter(45, "class", "form-control");
                    builder.AddComponentParameter(46, "id", parameter.Id);
                    builder.AddComponentParameter(47, "required", parameter.IsRequired);
                    builder.AddComponentParameter(48, "Value", textResponse.Value);
                    builder.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { textResponse.Value = value; }));
                    builder.AddComponentParameter(50, "ValueExpression", (Expression<Func<string>>)(() => textResponse.Value));
                    builder.CloseComponent();
                }
                break;
            case InputType.File:
                // A file input needs both a file-typed response and a file parameter, because the
                // file types and the multi-file flag come from the parameter.
                if (response is InputResponse<IEnumerable<FileRequestInfo>> fileResponse
                    && parameter is InputParameterFile fileParameter)
                {
                    builder.OpenComponent<LocalizedInputFile>(51);
                    // File types are joined into an accept list. For example, [".png", ".jpg"]
                    // becomes ".png,.jpg".
                    builder.AddComponentParameter(52, "AcceptedFileTypes", string.Join(',', fileParameter.FileTypes));
                    builder.AddComponentParameter(53, "IsRequired", parameter.IsRequired);
                    builder.AddComponentParameter(54, "IsMultiFile", fileParameter.IsMultiFile);
                    // Choosing files only records them. Nothing is read from the browser until
                    // submit.
                    builder.AddComponentParameter(55, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, e => OnInputFileChange(fileResponse, e)));
                    builder.CloseComponent();
                    builder.AddMarkupContent(56, "\n                                ");
                    builder.OpenElement(57, "div");
                    builder.AddAttribute(58, "class", "mt-3");
                    builder.OpenComponent<ProgressBar>(59);
                    builder.AddComponentReferenceCapture(60, value => progressBar = (ProgressBar)value);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                break;
        }
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // All entered values and chosen files are discarded whenever parameters are set again,
        // including when the parent re-renders with a new Notification.
        responses.Clear();
        selectedFilesDictionary.Clear();
        if (Notification is not null)
        {
            // A null Inputs collection produces no fields.
            foreach (var inputParameter in Notification.Inputs ?? [])
            {
                responses.Add(inputParameter.CreateResponse());
            }

            // Single throws unless exactly one button has IsSubmit. SubmitCallback is assigned
            // only when that button is response-typed, and otherwise keeps its previous value.
            if (Notification.Buttons.Single(b => b.IsSubmit) is ButtonConfiguration<IReadOnlyCollection<IInputResponse>> submitButtonConfiguration)
            {
                SubmitCallback = submitButtonConfiguration.Callback;
            }
        }
    }

    private async void ValidSubmit()
    {
        // Progress is measured in files, not bytes. For example, with 4 files the bar reports
        // 0.25, 0.5, 0.75 and then 1.
        int totalFiles = selectedFilesDictionary.Values.Sum(v => v.Count);
        int filesCopied = 0;
        
        foreach (KeyValuePair<InputResponse<IEnumerable<FileRequestInfo>>, IReadOnlyList<IBrowserFile>> keyValuePair in selectedFilesDictionary)
        {
            List<FileRequestInfo> fileRequestInfos = [];
            foreach (IBrowserFile fileInfo in keyValuePair.Value)
            {
                MemoryStream stream = new();
                // The maxAllowedSize argument caps each read at 2 GiB, and OpenReadStream throws
                // for larger files. The whole file is buffered in memory.
                await fileInfo.OpenReadStream(2147483648).CopyToAsync(stream);
                // Rewinding lets the consumer read the stream from the start rather than from its
                // end.
                stream.Position = 0;
                fileRequestInfos.Add(new FileRequestInfo(fileInfo.Name, stream));
                
                filesCopied++;
                progressBar?.Report(filesCopied / (double)totalFiles);
            }
            // Replaces the response value with the read files. A file response with no selection
            // keeps the value its input parameter created.
            keyValuePair.Key.Value = fileRequestInfos;
        }

        // Ensures the bar reaches full even when no files were chosen. In that case totalFiles is
        // 0 and the loop never divides by it.
        progressBar?.Report(1);
        // Relies on OnParametersSet having found a response-typed submit button.
        SubmitCallback!(responses);
    }

    private void OnInputFileChange(InputResponse<IEnumerable<FileRequestInfo>> inputResponse, InputFileChangeEventArgs e)
    {
        // GetMultipleFiles throws if more than 200 files are chosen. Choosing again for the same
        // response replaces the earlier selection.
        selectedFilesDictionary[inputResponse] = e.GetMultipleFiles(200);
    }
}
