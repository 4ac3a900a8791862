/*
 * Edits the process metadata of a BrameNia data model in a form and saves the model. The render
 * tree is built by hand: BuildRenderTree places an EditForm whose body comes from BuildForm, plus
 * a modal that hosts MetadataCustomFields. BuildForm lays out labelled inputs through
 * AddSectionHeader, AddFieldColumn and AddTextField, binding each one to a property of metaData
 * through a setter lambda and an expression. OnParametersSet picks metaData and creates the
 * EditContext and message store that the form and the validation handler share. A valid submit
 * runs SaveAsync, which persists the model and reports completion through Done.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Process
{
    public class MetadataEditor : ComponentBase, IDisposable
    {
        /// <summary>
        /// Added as a valueless attribute to every element opened by OpenScopedElement and to every
        /// label, so all of them carry the same scope marker.
        /// </summary>
        private const string CssScope = "b-mgmwr6cy23";

        [Inject]
        private IRecordDatabase RecordDatabase { get; set; }
        [Inject]
        private ILocalizer R { get; set; }
        [Inject]
        private ProcessMetadataService MetadataSercice { get; set; }

        [Parameter]
        public BrameNiaDataModel EditDataModel { get; set; }
        [Parameter]
        public EventCallback<bool> Done { get; set; }
        /// <summary>
        /// The object the form edits; it is taken from EditDataModel.Process whenever parameters
        /// are set.
        /// </summary>
        private ProcessMetadata metaData;
        private EditContext presetEditContext;
        /// <summary>
        /// Filled by the reference capture in BuildRenderTree, so it stays null until the first
        /// render has completed.
        /// </summary>
        ModalGeneric SelectorModal;
        /// <summary>
        /// Holds the warning messages added by HandleValidationRequested; it belongs to the current
        /// presetEditContext.
        /// </summary>
        private ValidationMessageStore messageStore;
        /// <summary>
        /// Set after the first warning so that the next submit is not blocked again;
        /// CloseEditFields clears it.
        /// </summary>
        private bool isWarned;

        /// <summary>
        /// Emits two siblings: the edit form and the custom-fields modal, which stays hidden until
        /// OpenEditMetadata activates it.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "EditContext", presetEditContext);
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
            builder.AddComponentParameter(3, "class", "h-100");
            // The EditContext passed to the fragment is ignored, because BuildForm reads metaData
            // directly.
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment<EditContext>)(context => BuildForm));
            builder.CloseComponent();

            builder.OpenComponent<ModalGeneric>(5);
            builder.AddComponentParameter(6, "IsCancelButtonHidden", true);
            builder.AddComponentParameter(7, "IsVerifyButtonHidden", true);
            builder.AddComponentParameter(8, "ModalSize", ModalSize.ExtraLarge);
            builder.AddComponentParameter(9, "IsLightDismissEnabled", false);
            builder.AddComponentParameter(10, "TextTitle", (string)R[@"Metadata"]);
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)BuildCustomFields);
            // After rendering, this stores the modal instance so that OpenEditMetadata and
            // CloseEditFields can call Activate and Close on it.
            builder.AddComponentReferenceCapture(12, component => SelectorModal = (ModalGeneric)component);
            builder.CloseComponent();
        }

        private void BuildForm(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();

            // OpenScopedElement uses three sequence numbers (n, n+1, n+2), which is why the nested
            // divs start at 1, 4 and 7.
            OpenScopedElement(builder, 1, "div", "formContainer");
            OpenScopedElement(builder, 4, "div", "scrollable px-3");
            OpenScopedElement(builder, 7, "div", "row");

            AddSectionHeader(builder, 10, "col-12", @"Metadata_ProcessIdentificationHeader");

            OpenScopedElement(builder, 11, "div", "col-md-6");
            // Each field gets its own region, so a single outer sequence number such as 14 or 15
            // is enough per call.
            AddTextField(builder, 14, "procId", @"Metadata_ProcessId", metaData.ProcessId, value => metaData.ProcessId = value, () => metaData.ProcessId);
            AddTextField(builder, 15, "name", @"Metadata_ComponentId", metaData.PartNumber, value => metaData.PartNumber = value, () => metaData.PartNumber);
            AddTextField(builder, 16, "operationId", @"Metadata_OperationIdLabel", metaData.OperationId, value => metaData.OperationId = value, () => metaData.OperationId);
            AddTextField(builder, 17, "componentName", @"Metadata_NameLabel", metaData.ComponentName, value => metaData.ComponentName = value, () => metaData.ComponentName);
            AddTextField(builder, 18, "batchNumber", @"Metadata_BatchNo", metaData.BatchNumber, value => metaData.BatchNumber = value, () => metaData.BatchNumber, showValidation: false);
            AddTextField(builder, 19, "serialNumber", @"Metadata_ComponentSerialNumber", metaData.PartSerialNumber, value => metaData.PartSerialNumber = value, () => metaData.PartSerialNumber, showValidation: false);
            builder.CloseElement();

            OpenScopedElement(builder, 20, "div", "col-md-6");
            AddTextField(builder, 23, "processDescription", @"Metadata_ProcessDescriptionLabel", metaData.Comment, value => metaData.Comment = value, () => metaData.Comment, showValidation: false, multiline: true);
            AddTextField(builder, 24, "programName", @"Metadata_ProgramNameLabel", metaData.ProgramName, value => metaData.ProgramName = value, () => metaData.ProgramName);
            AddTextField(builder, 25, "machineName", @"Metadata_MachineName", metaData.MachineName, value => metaData.MachineName = value, () => metaData.MachineName);
            AddTextField(builder, 26, "machineNumber", @"Metadata_MachineNumber", metaData.MachineNumber, value => metaData.MachineNumber = value, () => metaData.MachineNumber);
            builder.CloseElement();

            AddSectionHeader(builder, 27, "col-12 mt-5", @"Metadata_CuttingProcessHeader");

            AddFieldColumn(builder, 28, "material", @"Metadata_MaterialLabel", metaData.Material, value => metaData.Material = value, () => metaData.Material);
            AddFieldColumn(builder, 29, "cuttingDepth", @"Metadata_CuttingDepthLabel", metaData.CuttingDepth, value => metaData.CuttingDepth = value, () => metaData.CuttingDepth);
            AddFieldColumn(builder, 30, "feedRate", @"Metadata_FeedLabel", metaData.Feed, value => metaData.Feed = value, () => metaData.Feed);
            AddFieldColumn(builder, 31, "cuttingSpeed", @"Metadata_CuttingSpeedLabel", metaData.CuttingSpeed, value => metaData.CuttingSpeed = value, () => metaData.CuttingSpeed);
            AddFieldColumn(builder, 32, "cuttingHead", @"Metadata_CuttingHeadLabel", metaData.CuttingHead, value => metaData.CuttingHead = value, () => metaData.CuttingHead);
            AddFieldColumn(builder, 33, "insert", @"Metadata_InsertLabel", metaData.InsertCode, value => metaData.InsertCode = value, () => metaData.InsertCode);

            OpenScopedElement(builder, 34, "div", "col-md-6");
            // This button opens the modal with the custom fields. It is not a submit button, so
            // clicking it skips validation.
            builder.OpenComponent<Button>(37);
            builder.AddComponentParameter(38, "class", "mt-5");
            builder.AddComponentParameter(39, "Color", ButtonColor.Secondary);
            builder.AddComponentParameter(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenEditMetadata));
            builder.AddComponentParameter(41, "ChildContent", (RenderFragment)(content => content.AddContent(0, (string)R[@"Custom_Fields"])));
            builder.CloseComponent();
            builder.CloseElement();

            // These two calls close the "row" and "scrollable px-3" divs; the final CloseElement
            // below closes "formContainer".
            builder.CloseElement();
            builder.CloseElement();

            OpenScopedElement(builder, 42, "div", "mt-5 text-end");
            builder.OpenComponent<Button>(45);
            builder.AddComponentParameter(46, "Color", ButtonColor.Primary);
            builder.AddComponentParameter(47, "Icon", "save");
            builder.AddComponentParameter(48, "Type", ButtonType.Submit);
            builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(content => content.AddContent(0, (string)R[@"Button_Save"])));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Child content of the modal. Its Done callback closes the modal again through
        /// CloseEditFields.
        /// </summary>
        private void BuildCustomFields(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MetadataCustomFields>(0);
            builder.AddComponentParameter(1, "EditDataModel", EditDataModel);
            builder.AddComponentParameter(2, "Done", EventCallback.Factory.Create<bool>(this, CloseEditFields));
            builder.CloseComponent();
        }

        /// <summary>
        /// Leaves the element open so the caller can add children; the caller must call
        /// CloseElement to match it.
        /// </summary>
        private static void OpenScopedElement(RenderTreeBuilder builder, int sequence, string elementName, string cssClass)
        {
            builder.OpenElement(sequence, elementName);
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, CssScope);
        }

        private void AddSectionHeader(RenderTreeBuilder builder, int sequence, string columnClass, string headerKey)
        {
            // The region gives the helper its own sequence numbering, so the 0 and 3 used inside
            // cannot collide with the caller's numbers.
            builder.OpenRegion(sequence);
            OpenScopedElement(builder, 0, "div", columnClass);
            OpenScopedElement(builder, 3, "h3", "col-form-label");
            builder.AddContent(6, (string)R[headerKey]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void AddFieldColumn(RenderTreeBuilder builder, int sequence, string id, string labelKey, string value, Action<string> setValue, Expression<Func<string>> valueExpression)
        {
            builder.OpenRegion(sequence);
            OpenScopedElement(builder, 0, "div", "col-md-6");
            AddTextField(builder, 3, id, labelKey, value, setValue, valueExpression);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders a label, an input bound to the field and, if requested, a validation message.
        /// The setter and the expression must point to the same property so that validation
        /// messages reach the right field.
        /// </summary>
        private void AddTextField(RenderTreeBuilder builder, int sequence, string id, string labelKey, string value, Action<string> setValue, Expression<Func<string>> valueExpression, bool showValidation = true, bool multiline = false)
        {
            builder.OpenRegion(sequence);

            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "for", id);
            builder.AddAttribute(2, "class", "form-label text-muted mt-3");
            builder.AddAttribute(3, CssScope);
            builder.AddContent(4, (string)R[labelKey]);
            builder.CloseElement();

            // The two branches use different sequence numbers (5 and 7), so switching multiline
            // swaps the component instead of reusing it.
            if (multiline)
            {
                builder.OpenComponent<InputTextArea>(5);
                builder.AddComponentParameter(6, "rows", "4");
            }
            else
            {
                builder.OpenComponent<InputText>(7);
            }
            builder.AddComponentParameter(8, "id", id);
            builder.AddComponentParameter(9, "class", "form-control");
            builder.AddComponentParameter(10, "Value", value);
            // Because the callback targets this component, each edit runs the setter and then
            // re-renders the editor.
            builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.AddComponentParameter(12, "ValueExpression", valueExpression);
            builder.CloseComponent();

            // Batch number, serial number and description pass false here, so those fields show no
            // message.
            if (showValidation)
            {
                builder.OpenComponent<ValidationMessage<string>>(13);
                builder.AddComponentParameter(14, "For", valueExpression);
                builder.AddComponentParameter(15, "class", "invalid-feedback");
                builder.CloseComponent();
            }

            builder.CloseRegion();
        }

        /// <summary>
        /// Runs before every render that follows a parameter change and builds a fresh EditContext
        /// around the current metaData.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            // With no model supplied, metaData keeps its previous value.
            if (EditDataModel != null)
            {
                metaData = EditDataModel.Process;
            }

            presetEditContext = new EditContext(metaData);
            presetEditContext.SetFieldCssClassProvider(new BootstrapFieldClassProvider());
            // The handler below runs on every Validate call, including the one EditForm makes on
            // submit, after the data-annotation checks.
            presetEditContext.OnValidationRequested += HandleValidationRequested;
            messageStore = new ValidationMessageStore(presetEditContext);
        }

        /// <summary>
        /// Runs only after a submit passes validation. It saves through CutFileOperations first and
        /// then updates the database entry.
        /// </summary>
        private async Task SaveAsync()
        {
            if (EditDataModel is null)
            {
                return;
            }

            await CutFileOperations.SaveAsync(EditDataModel, null);

            // The upsert happens only for a model the record database already holds, so a model it
            // does not contain is never added here.
            if (RecordDatabase.Contains(EditDataModel))
            {
                await RecordDatabase.UpsertDataModelAsync(EditDataModel);
            }


            // true tells the parent that the save completed.
            await Done.InvokeAsync(true);
        }

        /// <summary>
        /// Blocks the first submit with "recommended" messages on the identification fields. The
        /// flag lets the second submit through.
        /// </summary>
        private void HandleValidationRequested(object sender, ValidationRequestedEventArgs args)
        {
            // The store is cleared first, so earlier warnings disappear on every validation pass,
            // including passes after the warning has been shown.
            messageStore?.Clear();

            if (isWarned)
            {
                return;
            }

            // When this check matches, three fields get a message, which makes the EditContext
            // invalid so that OnValidSubmit is not raised for this submit.
            if (string.IsNullOrWhiteSpace(metaData.ProcessId) || (string.IsNullOrWhiteSpace(metaData.PartNumber)) && (string.IsNullOrWhiteSpace(metaData.PartNumber)))
            {
                messageStore?.Add(() => metaData.ProcessId, (string)R[@"Input_Recommended"]);
                messageStore?.Add(() => metaData.PartNumber, (string)R[@"Input_Recommended"]);
                messageStore?.Add(() => metaData.OperationId, (string)R[@"Input_Recommended"]);
                isWarned = true;
            }
        }

        /// <summary>
        /// The bool argument is ignored. Resetting isWarned means the next save shows the warning
        /// again if the fields are still blank.
        /// </summary>
        void CloseEditFields(bool triggerStateHasChanged)
        {

            SelectorModal?.Close();
            isWarned = false;
        }

        /// <summary>
        /// Does nothing before the first render, while the modal reference is still unset.
        /// </summary>
        private void OpenEditMetadata()
        {

            if (SelectorModal != null)
            {
                SelectorModal.Activate();
            }

        }
        /// <summary>
        /// Removes the handler from the current context, so the context no longer holds a reference
        /// back to this component.
        /// </summary>
        public void Dispose()
        {
            if (presetEditContext != null)
            {
                presetEditContext.OnValidationRequested -= HandleValidationRequested;
            }
        }
    }
}
