/*
 * Shows a modal form for each finished recording that belongs to this client's connection, lets
 * the user edit its process metadata, and then saves or discards the recording. OnInitialized
 * subscribes to pending recordings, and PendingInputRecordingUpdatedAsync hands each matching one
 * to HandleInputAsync. HandleInputAsync wraps it in event args, takes a deferral and opens the
 * modal through OpenInputAndGetDeferral, then waits on the event args' deferrals. Save
 * (HandleFormValidSubmit) or Discard (DeleteRecording) ends in CloseModal, which disposes that
 * deferral and clears the per-recording state (currentArgs, currentDeferral, editContext,
 * messageStore). After the wait, HandleInputAsync either deletes the file or writes the cut file
 * and database entry.
 */
#nullable enable

using System;
using System.IO;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using LiteDB;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using ProtoBuf;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Process
{
    public class SaveRecording : ComponentBase, IDisposable
    {
        [Inject] private ILocalizer R { get; set; } = null!;
        [Inject] private ClientScope clientScope { get; set; } = null!;
        [Inject] private PendingRecordingInputService PendingRecordings { get; set; } = null!;
        [Inject] private ProcessMetadataService MetadataService { get; set; } = null!;
        
        /// <summary>
        /// Replaced with a fresh, prefilled instance by each OpenModal call; the edit context and
        /// every input field bind to it.
        /// </summary>
        private SaveRecordingModel saveModel = new();

        private ModalGeneric? SaveRecordingModal { get; set; }

#pragma warning disable 8618 // Set during initialization
        /// <summary>
        /// Created together with editContext in OpenModal and set back to null in CloseModal, so
        /// both are only valid while the modal is open.
        /// </summary>
        private ValidationMessageStore messageStore;
        private EditContext editContext;
#pragma warning restore 8618
        
        private CompositeDisposable? cleanup;
        /// <summary>
        /// Args of the recording being edited. Set before OpenModal runs, because
        /// GetProcessMetadata and HandleFormValidSubmit read them; cleared in CloseModal.
        /// </summary>
        private PostProcessDataModelEventArgs? currentArgs;
        /// <summary>
        /// Besides holding the wait open, a non-null value blocks OpenInputAndGetDeferral from
        /// taking another recording until CloseModal clears it.
        /// </summary>
        private IDisposable? currentDeferral;
        private IDisposable? newPendingRecordingSubscription;
        /// <summary>
        /// Separate copy of the recording's process built in OpenModal; it is only written back to
        /// the data model on a valid submit.
        /// </summary>
        private ProcessMetadata? processMetadata;
        /// <summary>
        /// Makes the "recommended input" warning block only the first submit of each modal session;
        /// CloseModal resets it.
        /// </summary>
        private bool isWarned;

        /// <summary>
        /// The modal's own title-bar, cancel, verify and close buttons are hidden and light dismiss
        /// is off, so only the form's Discard and Save buttons end the dialog.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ModalGeneric>(0);
            builder.AddComponentParameter(1, "TextTitle", (string)R["SaveRecording_Title"]);
            builder.AddComponentParameter(2, "IsModalBodyNotUsed", true);
            builder.AddComponentParameter(3, "IsCancelButtonHidden", true);
            builder.AddComponentParameter(4, "IsVerifyButtonHidden", true);
            builder.AddComponentParameter(5, "IsLightDismissEnabled", false);
            builder.AddComponentParameter(6, "IsCloseButtonHidden", true);
            builder.AddComponentParameter(7, "ModalSize", ModalSize.Large);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildForm);
            // Keeps the rendered modal instance so OpenModal and CloseModal can call Activate and
            // Close on it.
            builder.AddComponentReferenceCapture(9, component => SaveRecordingModal = (ModalGeneric)component);
            builder.CloseComponent();
        }

        private void BuildForm(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            // The EditContext is passed instead of a Model so the custom OnValidationRequested
            // handler attached in OpenModal takes part in validation.
            builder.AddComponentParameter(1, "EditContext", editContext);
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleFormValidSubmit));
            // The context argument is not used; the form content reads saveModel and the field
            // editContext directly.
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
            builder.CloseComponent();
        }

        private void BuildFormContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "modal-body");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row g-3");

            // Each call takes a single outer sequence number because AddInputField wraps its
            // markup in a region, where its inner numbering restarts at 0.
            AddInputField<InputText>(builder, 5, "col-md-6", "processIdInput", "Metadata_ProcessId",
                saveModel.ProcessId, value => saveModel.ProcessId = value, () => saveModel.ProcessId);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col-md-6");
            builder.OpenElement(8, "label");
            builder.AddAttribute(9, "for", "processSelector");
            builder.AddAttribute(10, "class", "form-label text-muted");
            builder.AddContent(11, (string)R["Metadata_ProcessSelectorLabel"]);
            builder.CloseElement();
            builder.OpenComponent<ProcessSelector>(12);
            // Choosing a preset overwrites four of the model's fields through HandlePresetChanged.
            builder.AddComponentParameter(13, "SelectedPresetIdChanged", EventCallback.Factory.Create<ObjectId>(this, HandlePresetChanged));
            builder.CloseComponent();
            builder.CloseElement();

            AddInputField<InputText>(builder, 14, "col-md-6", "componentIdInput", "Metadata_ComponentId",
                saveModel.ComponentId, value => saveModel.ComponentId = value, () => saveModel.ComponentId);
            AddInputField<InputText>(builder, 15, "col-md-6", "serialInput", "Metadata_ComponentSerialNumber",
                saveModel.PartSerialNumber, value => saveModel.PartSerialNumber = value, () => saveModel.PartSerialNumber);
            AddInputField<InputText>(builder, 16, "col-md-6", "operationIdInput", "Metadata_OperationIdLabel",
                saveModel.OperationId, value => saveModel.OperationId = value, () => saveModel.OperationId);
            AddInputField<InputText>(builder, 17, "col-md-6", "batchNumberInput", "Metadata_BatchNumberLabel",
                saveModel.BatchNumber, value => saveModel.BatchNumber = value, () => saveModel.BatchNumber);
            AddInputField<InputText>(builder, 18, "col-md-6", "machineNameInput", "Metadata_MachineName",
                saveModel.MachineName, value => saveModel.MachineName = value, () => saveModel.MachineName);
            AddInputField<InputText>(builder, 19, "col-md-6", "machineNumberInput", "Metadata_MachineNumber",
                saveModel.MachineNumber, value => saveModel.MachineNumber = value, () => saveModel.MachineNumber);
            AddInputField<InputTextArea>(builder, 20, "col-12", "commentInput", "Metadata_CommentLabel",
                saveModel.Comment, value => saveModel.Comment = value, () => saveModel.Comment, "3");

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "modal-footer");

            // Asks for confirmation first and only calls DeleteRecording when the user continues.
            builder.OpenComponent<Button_Verify>(23);
            builder.AddComponentParameter(24, "Color", ButtonColor.Secondary);
            builder.AddComponentParameter(25, "ColorContinue", ButtonColor.Danger);
            builder.AddComponentParameter(26, "Icon", "delete");
            builder.AddComponentParameter(27, "IconContinue", "delete");
            builder.AddComponentParameter(28, "Title", (string)R["Recording_DiscardRecordingTitle"]);
            builder.AddComponentParameter(29, "Text", (string)R["Recording_DiscardRecordingText"]);
            builder.AddComponentParameter(30, "ButtonTextContinue", (string)R["Button_Discard"]);
            builder.AddComponentParameter(31, "OnVerify", EventCallback.Factory.Create(this, DeleteRecording));
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(content => content.AddContent(0, (string)R["Button_Discard"])));
            builder.CloseComponent();

            builder.OpenComponent<Button>(33);
            builder.AddComponentParameter(34, "Color", ButtonColor.Primary);
            builder.AddComponentParameter(35, "Icon", "save");
            // A submit button triggers EditForm validation, which runs HandleValidationRequested
            // before HandleFormValidSubmit can be reached.
            builder.AddComponentParameter(36, "Type", ButtonType.Submit);
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(content => content.AddContent(0, (string)R["Button_Save"])));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Renders a labelled two-way-bound input plus its validation message. Value, ValueChanged
        /// and ValueExpression must describe the same model property so that edits reach saveModel
        /// and validation messages attach to the right field.
        /// </summary>
        private void AddInputField<TInput>(RenderTreeBuilder builder, int sequence, string columnClass, string inputId, string labelKey,
            string? value, Action<string?> setValue, Expression<Func<string?>> valueExpression, string? rows = null)
            where TInput : InputBase<string?>
        {
            // The region isolates the inner sequence numbers 0 to 15 from the caller's numbering,
            // so several fields can share this code.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", columnClass);

            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "for", inputId);
            builder.AddAttribute(4, "class", "form-label text-muted");
            builder.AddContent(5, (string)R[labelKey]);
            builder.CloseElement();

            builder.OpenComponent<TInput>(6);
            builder.AddComponentParameter(7, "id", inputId);
            // Only the comment textarea passes rows; the text inputs omit the parameter entirely.
            if (rows != null)
            {
                builder.AddComponentParameter(8, "rows", rows);
            }
            builder.AddComponentParameter(9, "class", "form-control");
            builder.AddComponentParameter(10, "Value", value);
            builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string?>(this, setValue));
            builder.AddComponentParameter(12, "ValueExpression", valueExpression);
            builder.CloseComponent();

            builder.OpenComponent<ValidationMessage<string?>>(13);
            // The same expression given to the input identifies the field, so messages added in
            // HandleValidationRequested appear under the matching control.
            builder.AddComponentParameter(14, "For", valueExpression);
            builder.AddAttribute(15, "class", "invalid-feedback");
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The subscription is stored so Dispose can end it; the handler is async void and is
        /// started without being awaited.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            newPendingRecordingSubscription = PendingRecordings.PendingInputObservable.Subscribe(tup =>
            {
                PendingInputRecordingUpdatedAsync(tup.connectionId, tup.dataModel);
            });
        }

        /// <summary>
        /// Copies the recording's process by serializing it with a fixed 32-bit length prefix and
        /// deserializing it as a new ProcessMetadata, then overwrites the editable fields. Needs
        /// currentArgs to be set, which OpenInputAndGetDeferral does before OpenModal calls this.
        /// </summary>
        private ProcessMetadata GetProcessMetadata(SaveRecordingModel savingModel)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                Serializer.SerializeWithLengthPrefix(memoryStream, currentArgs!.DataModel.Process, PrefixStyle.Fixed32);
                // After writing, the stream sits at its end; without rewinding, the read would
                // find no data.
                memoryStream.Position = 0;

                ProcessMetadata processMetadata = Serializer.DeserializeWithLengthPrefix<ProcessMetadata>(memoryStream, PrefixStyle.Fixed32);
                processMetadata.ProcessId = savingModel.ProcessId;
                processMetadata.PartNumber = savingModel.ComponentId;
                processMetadata.BatchNumber = savingModel.BatchNumber;
                processMetadata.PartSerialNumber = savingModel.PartSerialNumber;
                processMetadata.OperationId = savingModel.OperationId;
                processMetadata.Comment = savingModel.Comment;
                
                processMetadata.MachineName = savingModel.MachineName;
                processMetadata.MachineNumber = savingModel.MachineNumber;
                
                return processMetadata;
            }
        }
        
        
        /// <summary>
        /// An id with no stored preset leaves the model untouched. Note that the preset's Name
        /// fills ComponentId and its ProcessDescription fills Comment.
        /// </summary>
        private void HandlePresetChanged(ObjectId presetId)
        {
            ProcessMetadataPreset? preset = MetadataService.GetPreset(presetId);
            if (preset != null)
            {
                saveModel.ProcessId = preset.ProcessId;
                saveModel.ComponentId = preset.Name;
                saveModel.OperationId = preset.OperationId;
                saveModel.Comment = preset.ProcessDescription;
            }
        }
        
        private void OpenModal()
        {
            // Prefills from the values held by the metadata service; HandleFormValidSubmit stores
            // the machine name and number there, so they carry over to the next recording.
            saveModel = new SaveRecordingModel
            {
                ProcessId = MetadataService.ProcessId,
                ComponentId = MetadataService.ComponentId,
                BatchNumber = MetadataService.BatchNumber,
                PartSerialNumber = MetadataService.PartSerialNumber,
                OperationId = MetadataService.OperationId,
                MachineName = MetadataService.MachineName,
                MachineNumber = MetadataService.MachineNumber,
                Comment = MetadataService.Comment,
            };
            processMetadata = GetProcessMetadata(saveModel);
            
            // A new context per opening drops any validation state left from the previous
            // recording.
            editContext = new EditContext(saveModel);
            editContext.SetFieldCssClassProvider(new BootstrapFieldClassProvider());
            // Unsubscribed again in CloseModal, so each context has exactly one handler attached.
            editContext.OnValidationRequested += HandleValidationRequested;
            messageStore = new ValidationMessageStore(editContext);

            SaveRecordingModal?.Activate();
        }

        /// <summary>
        /// Disposing the deferral is what HandleInputAsync's wait depends on, and nulling it lets
        /// the next recording open the modal. The handler is detached before editContext is nulled,
        /// while the reference still exists.
        /// </summary>
        private void CloseModal()
        {
            SaveRecordingModal?.Close();
            
            currentDeferral?.Dispose();
            currentDeferral = null;
            currentArgs = null;
            cleanup?.Dispose();
            cleanup = null;
            if (editContext != null)
            {
                editContext.OnValidationRequested -= HandleValidationRequested;
            }

            messageStore = null!;
            editContext = null!;

            isWarned = false;
        }

        /// <summary>
        /// The flag is read in HandleInputAsync once the deferral wait ends; with no current args,
        /// the modal simply closes.
        /// </summary>
        private void DeleteRecording()
        {
            if (currentArgs != null)
            {
                currentArgs.IsMarkedForDeletion = true;
            }

            CloseModal();
        }

        /// <summary>
        /// Adds a soft warning rather than a hard rule. If ProcessId and ComponentId are both
        /// blank, messages go on three fields, which makes the form invalid and blocks this submit.
        /// Example: the first Save with empty ids shows the warnings and sets isWarned; the second
        /// Save clears the store, returns early and submits.
        /// </summary>
        private void HandleValidationRequested(object? sender, ValidationRequestedEventArgs args)
        {
            messageStore?.Clear();

            if (isWarned)
            {
                return;
            }

            // OperationId gets a message too, but its value does not affect whether the warning
            // fires.
            if (string.IsNullOrWhiteSpace(saveModel.ProcessId) && string.IsNullOrWhiteSpace(saveModel.ComponentId))
            {
                messageStore?.Add(new FieldIdentifier(saveModel, nameof(saveModel.ProcessId)), R["Input_Recommended"]);
                messageStore?.Add(() => saveModel.ComponentId, R["Input_Recommended"]);
                messageStore?.Add(() => saveModel.OperationId, R["Input_Recommended"]);

                isWarned = true;
            }
        }

        /// <summary>
        /// Copies the fields again because the user may have edited them after OpenModal built
        /// processMetadata, then attaches the copy to the recording.
        /// </summary>
        private void HandleFormValidSubmit()
        {
            if (currentArgs is null)
            {
                // Guards against a submit after CloseModal has cleared the args.
                throw new InvalidOperationException("currentArgs is null");
            }
            
            processMetadata!.ProcessId = saveModel.ProcessId;
            processMetadata!.PartNumber = saveModel.ComponentId;
            processMetadata!.BatchNumber = saveModel.BatchNumber;
            processMetadata!.OperationId = saveModel.OperationId;
            processMetadata!.Comment = saveModel.Comment;
            processMetadata!.MachineName = saveModel.MachineName;
            processMetadata!.MachineNumber = saveModel.MachineNumber;
            processMetadata!.PartSerialNumber = saveModel.PartSerialNumber;

            currentArgs.DataModel.Process = processMetadata!;

            // Looks the preset up by the entered ProcessId. A missing RunCount counts as 0, so
            // null becomes 1 and 4 becomes 5.
            ProcessMetadataPreset? preset = MetadataService.GetPreset(saveModel.ProcessId);
            if (preset != null)
            {
                preset.LastLogged = DateTime.UtcNow;
                preset.RunCount = (preset.RunCount ?? 0) + 1;
                
                MetadataService.SavePreset(preset);
            }

            MetadataService.MachineName = saveModel.MachineName;
            MetadataService.MachineNumber = saveModel.MachineNumber;
            // Receives the preset, which may be null when no preset matches the ProcessId.
            MetadataService.PopulateDataModel(currentArgs.DataModel, preset);
            
            CloseModal();
        }

        /// <summary>
        /// Only recordings for this client's scope are handled. The task is stored on the data
        /// model before it is awaited, so other code can wait for the user's decision, and because
        /// the method is async void, failures are logged here instead of propagating.
        /// </summary>
        private async void PendingInputRecordingUpdatedAsync(Guid? connectionId, BrameNiaDataModel dataModel)
        {
            if (connectionId == clientScope.ScopeId)
            {
                dataModel.WaitForPendingUserInput = HandleInputAsync(connectionId, dataModel);
                try
                {
                    await dataModel.WaitForPendingUserInput;
                }
                catch (Exception ex)
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, $"Failed to process pending recording: {ex.Message}");
                    }
                }
            }
        }

        private void OpenInputAndGetDeferral(PostProcessDataModelEventArgs e)
        {
            // Previous deferral not closed yet, single user does not need to save multiple files concurrently.
            // For single connection, events sent in sequence, but we can receive a new event before the
            // previous has finished / closed the deferral.
            if (currentDeferral is null)
            {
                // Matches the check in PendingInputRecordingUpdatedAsync; recordings from other
                // connections never take a deferral here.
                if (e.ConnectionId == clientScope.ScopeId)
                {
                    currentDeferral = e.GetDeferral();
                    currentArgs = e;

                    OpenModal();
                }
            }
        }
        
        /// <summary>
        /// Runs the full decision for one recording: open the input, wait until the deferral is
        /// released, then act on the user's choice.
        /// </summary>
        public async Task HandleInputAsync(Guid? connectionId, BrameNiaDataModel dataModel)
        {
            // If another recording is already being edited, these args take no deferral from this
            // component and never open the modal.
            PostProcessDataModelEventArgs eventArgs = new PostProcessDataModelEventArgs(connectionId, dataModel);

            OpenInputAndGetDeferral(eventArgs);

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, $"Post process data model wait for deferrals start connection {connectionId}");
            }
            
            await eventArgs.WaitForDeferralsAsync();

            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Post process data model wait for deferrals finish");
            }


            // Only DeleteRecording sets this flag; any path that closes the deferral without it
            // leads to saving.
            if (eventArgs.IsMarkedForDeletion)
            {
                try
                {
                    if (!string.IsNullOrEmpty(dataModel.FilePath))
                    {
                        // A failed file delete is only logged; the pending-recording entry below
                        // is removed either way.
                        System.IO.File.Delete(dataModel.FilePath);
                    }
                }
                catch (Exception ex)
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, $"Failed to delete file: {ex.Message}");
                    }
                }
                
                PendingRecordings.DeleteRecording(dataModel);
            }
            else
            {
                // The cut file is written first and the database upsert follows, each logged at
                // debug level.
                DataModelSaveResult result = await CutFileOperations.SaveAsync(dataModel, null);
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, $"Saved metadata to cut file: {result}");
                }

                await PendingRecordings.UpsertDatabaseAsync(dataModel);
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "Update record database finished");
                }
            }
        }
        
        #region *** Dispose design pattern ***

        private bool disposedValue;
        
        /// <summary>
        /// Releases any deferral still held and ends the pending-recording subscription, so a page
        /// torn down mid-edit does not leave the recording waiting. The disposedValue flag makes
        /// repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    currentDeferral?.Dispose();
                    currentDeferral = null;
                    cleanup?.Dispose();
                    cleanup = null;
                    newPendingRecordingSubscription?.Dispose();
                    newPendingRecordingSubscription = null;
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
