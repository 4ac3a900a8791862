/*
 * Edits process metadata held by the injected ProcessMetadataService, and adds a process selector.
 * Each input binds both ways directly to a service property, so typing writes straight into the
 * shared service and each render reads current values from it. On initialization the component
 * subscribes to six value sources on the service, each tied to the base class's
 * CancelSubscriptionToken. Any notification from them triggers a re-render, so changes reported by
 * the service show up in the form.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    public class LiveMetadataEdit : SubscribingComponent
    {
        /// <summary>
        /// This is the only store for the edited values. The component keeps no copies and reads
        /// each property afresh on every render.
        /// </summary>
        [Inject] private ProcessMetadataService MetadataService { get; set; } = null!;
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // All six subscriptions use the same handler and the same CancelSubscriptionToken, so
            // they end together when that token is cancelled.
            MetadataService.ComponentIdSource.Subscribe(Update, CancelSubscriptionToken);
            MetadataService.OperationIdSource.Subscribe(Update, CancelSubscriptionToken);
            MetadataService.BatchNumberSource.Subscribe(Update, CancelSubscriptionToken);
            MetadataService.MachineNameSource.Subscribe(Update, CancelSubscriptionToken);
            MetadataService.MachineNumberSource.Subscribe(Update, CancelSubscriptionToken);
            MetadataService.CommentSource.Subscribe(Update, CancelSubscriptionToken);
        }
        /// <summary>
        /// The new value is ignored because rendering reads the service properties directly.
        /// InvokeAsync moves the re-render onto the component's dispatcher whichever thread raised
        /// the notification.
        /// </summary>
        private void Update(string _)
        {
            InvokeAsync(StateHasChanged);
        }
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Fields sit in a grid row of half-width columns, with the comment taking the full
            // width. Each label's for attribute matches the id passed to its input.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "row g-3");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "col-md-6");
            __builder.OpenElement(4, "label");
            __builder.AddAttribute(5, "for", "componentIdInput");
            __builder.AddAttribute(6, "class", "form-label text-muted");
            __builder.AddContent(7, (string)R["Metadata_ComponentId"]);
            // The asterisk after the label marks the field as required. Operation id gets the same
            // mark, and no other field does.
            __builder.AddContent(8, " *");
            __builder.CloseElement();
            // Whitespace text between label and input only keeps the rendered spacing and carries
            // no content.
            __builder.AddMarkupContent(9, "\n        ");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(10);
            // id and class are passed as component parameters. InputText forwards such unmatched
            // attributes to its input element, so the label's for target resolves.
            __builder.AddComponentParameter(11, "id", "componentIdInput");
            __builder.AddComponentParameter(12, "class", "form-control");
            __builder.AddComponentParameter(13, "Value", MetadataService.ComponentId);
            // ValueChanged writes the typed value straight into the service property. The current
            // value is passed only so the callback's string type can be inferred. Sequence numbers
            // must stay fixed for each position so that diffing can match elements and parameters
            // between renders.
            __builder.AddComponentParameter(14, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MetadataService.ComponentId = __value, MetadataService.ComponentId)));
            // ValueExpression names the bound property for InputText's field identifier, which
            // validation messages and CSS state would key on. InputText requires it whenever Value
            // and ValueChanged are bound.
            __builder.AddComponentParameter(15, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<System.String>>)(() => MetadataService.ComponentId));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\n    ");
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "col-md-6");
            __builder.OpenElement(19, "label");
            __builder.AddAttribute(20, "for", "processSelector");
            __builder.AddAttribute(21, "class", "form-label text-muted");
            // The process selector's label carries no asterisk, unlike the component id and
            // operation id labels.
            __builder.AddContent(22, (string)R["Metadata_ProcessSelectorLabel"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\n        ");
            // ProcessSelector receives no parameters from this form.
            __builder.OpenComponent<Pages.Process.ProcessSelector>(24);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\n    ");
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "col-md-6");
            __builder.OpenElement(28, "label");
            __builder.AddAttribute(29, "for", "operationIdInput");
            __builder.AddAttribute(30, "class", "form-label text-muted");
            __builder.AddContent(31, (string)R["Metadata_OperationIdLabel"]);
            __builder.AddContent(32, " *");
            __builder.CloseElement();
            __builder.AddMarkupContent(33, "\n        ");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(34);
            __builder.AddComponentParameter(35, "id", "operationIdInput");
            __builder.AddComponentParameter(36, "class", "form-control");
            // Operation id, batch number, machine name and machine number repeat the component id
            // pattern. Each one binds to its own service property and is re-rendered through its
            // own source subscription.
            __builder.AddComponentParameter(37, "Value", MetadataService.OperationId);
            __builder.AddComponentParameter(38, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MetadataService.OperationId = __value, MetadataService.OperationId)));
            __builder.AddComponentParameter(39, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<System.String>>)(() => MetadataService.OperationId));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\n    ");
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "class", "col-md-6");
            __builder.OpenElement(43, "label");
            __builder.AddAttribute(44, "for", "batchNumberInput");
            __builder.AddAttribute(45, "class", "form-label text-muted");
            __builder.AddContent(46, (string)R["Metadata_BatchNumberLabel"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(47, "\n        ");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(48);
            __builder.AddComponentParameter(49, "id", "batchNumberInput");
            __builder.AddComponentParameter(50, "class", "form-control");
            // A value the service sets through its own logic reaches this input only after
            // BatchNumberSource reports it and Update re-renders.
            __builder.AddComponentParameter(51, "Value", MetadataService.BatchNumber);
            __builder.AddComponentParameter(52, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MetadataService.BatchNumber = __value, MetadataService.BatchNumber)));
            __builder.AddComponentParameter(53, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<System.String>>)(() => MetadataService.BatchNumber));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(54, "\n    ");
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", "col-md-6");
            __builder.OpenElement(57, "label");
            __builder.AddAttribute(58, "for", "machineNameInput");
            __builder.AddAttribute(59, "class", "form-label text-muted");
            __builder.AddContent(60, (string)R["Metadata_MachineName"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(61, "\n        ");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(62);
            __builder.AddComponentParameter(63, "id", "machineNameInput");
            __builder.AddComponentParameter(64, "class", "form-control");
            __builder.AddComponentParameter(65, "Value", MetadataService.MachineName);
            __builder.AddComponentParameter(66, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MetadataService.MachineName = __value, MetadataService.MachineName)));
            __builder.AddComponentParameter(67, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<System.String>>)(() => MetadataService.MachineName));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(68, "\n    ");
            __builder.OpenElement(69, "div");
            __builder.AddAttribute(70, "class", "col-md-6");
            __builder.OpenElement(71, "label");
            __builder.AddAttribute(72, "for", "machineNumberInput");
            __builder.AddAttribute(73, "class", "form-label text-muted");
            __builder.AddContent(74, (string)R["Metadata_MachineNumber"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(75, "\n        ");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(76);
            __builder.AddComponentParameter(77, "id", "machineNumberInput");
            // The machine number is bound as a string like every other field, so no numeric
            // parsing or validation happens here.
            __builder.AddComponentParameter(78, "class", "form-control");
            __builder.AddComponentParameter(79, "Value", MetadataService.MachineNumber);
            __builder.AddComponentParameter(80, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MetadataService.MachineNumber = __value, MetadataService.MachineNumber)));
            __builder.AddComponentParameter(81, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<System.String>>)(() => MetadataService.MachineNumber));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(82, "\n    ");
            __builder.OpenElement(83, "div");
            // col-12 makes the comment span the whole row, below the five half-width fields and
            // the selector.
            __builder.AddAttribute(84, "class", "col-12");
            __builder.OpenElement(85, "label");
            __builder.AddAttribute(86, "for", "commentInput");
            __builder.AddAttribute(87, "class", "form-label text-muted");
            __builder.AddContent(88, (string)R["Metadata_CommentLabel"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(89, "\n        ");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputTextArea>(90);
            __builder.AddComponentParameter(91, "id", "commentInput");
            // rows is forwarded as an HTML attribute and gives the textarea three visible lines.
            __builder.AddComponentParameter(92, "rows", "3");
            __builder.AddComponentParameter(93, "class", "form-control");
            // The comment uses InputTextArea but binds to the service exactly like the single-line
            // inputs, through value, callback and expression.
            __builder.AddComponentParameter(94, "Value", MetadataService.Comment);
            __builder.AddComponentParameter(95, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MetadataService.Comment = __value, MetadataService.Comment)));
            __builder.AddComponentParameter(96, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<System.String>>)(() => MetadataService.Comment));
            __builder.CloseComponent();
            __builder.CloseElement();
            // This closes the outer row, which wraps all six field columns.
            __builder.CloseElement();
        }
    }
}
