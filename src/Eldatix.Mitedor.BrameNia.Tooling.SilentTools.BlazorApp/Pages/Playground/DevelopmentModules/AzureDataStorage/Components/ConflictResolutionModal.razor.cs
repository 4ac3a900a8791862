/*
 * Shows one conflict between a local and a remote recording as a modal with the two sides'
 * metadata next to each other, and reports the user's choice through OnResolve. The parent
 * supplies the conflict, the transfer direction and the remaining count. The component itself
 * holds only two flags: the metadata view mode and the apply-to-all checkbox. Every button goes
 * through HandleResolve, which pairs the chosen resolution with the current apply-to-all flag in a
 * single decision. Both flags keep their values from one conflict to the next unless ResetState is
 * called, and nothing is rendered while CurrentConflict is null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Components;

public class ConflictResolutionModal : ComponentBase
{
	/// <summary>
	/// Passed as ShowAllMetadata to both MetadataDisplay cards and used to pick the toggle button's
	/// icon and label; flipped only by ToggleMetadataView and cleared by ResetState.
	/// </summary>
	private bool _showAllMetadata = false;

	/// <summary>
	/// Two-way bound to the checkbox and copied into every decision; it is not cleared after a
	/// resolve, so a ticked box stays ticked for the next conflict unless ResetState runs.
	/// </summary>
	private bool _applyToAll = false;

	[Parameter]
	public bool IsVisible { get; set; } = false;

	[Parameter, EditorRequired]
	public ConflictItem? CurrentConflict { get; set; }

	[Parameter]
	public bool IsUploadOperation { get; set; } = false;

	/// <summary>
	/// Shown as-is in the apply-to-all hint; no arithmetic is done on it here, so it must already
	/// be the count the parent wants displayed.
	/// </summary>
	[Parameter]
	public int RemainingConflictsCount { get; set; }

	/// <summary>
	/// Receives every outcome, including the header close button, which reports Cancel exactly like
	/// the footer Cancel button.
	/// </summary>
	[Parameter] public EventCallback<ConflictResolutionDecision> OnResolve { get; set; }
	
	private bool ShowAllMetadata
	{
		get => _showAllMetadata; 
		set => _showAllMetadata = value;
	}

	/// <summary>
	/// The checkbox binder writes through this setter, so a change in the browser lands in
	/// _applyToAll before any later button click reads it.
	/// </summary>
	private bool ApplyToAll
	{
		get => _applyToAll; 
		set => _applyToAll = value;
	}

	/// <summary>
	/// Reads _applyToAll at click time, so ticking the box and then pressing Skip yields Decision =
	/// Skip with ApplyToAll = true; the parent's handler is awaited before the event completes.
	/// </summary>
	private async Task HandleResolve(ConflictResolution resolution)
	{
		var decision = new ConflictResolutionDecision
		{
			Decision = resolution,
			ApplyToAll = _applyToAll
		};
		await OnResolve.InvokeAsync(decision);
	}

	/// <summary>
	/// Because the event callback is created with this component as receiver, Blazor re-renders
	/// after the flip, which refreshes the button label and both metadata cards.
	/// </summary>
	private void ToggleMetadataView()
	{
		_showAllMetadata = !_showAllMetadata;
	}

	/// <summary>
	/// Public so the parent can clear both flags between runs; it does not request a render itself,
	/// so the view only changes on the next render.
	/// </summary>
	public void ResetState()
	{
		_showAllMetadata = false;
		_applyToAll = false;
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// With no conflict the whole modal, including its buttons, is omitted, so no decision can
		// be raised.
		if (CurrentConflict == null)
			return;

		// Sequence numbers are hard-coded constants, one per call site, so Blazor's diff can match
		// frames between renders; new elements need new unique literals rather than computed
		// numbers.
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "modal-content");

		// Header
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "modal-header bg-warning text-dark");
		builder.AddMarkupContent(4, "<h5 class=\"modal-title\"><span class=\"material-icons align-middle me-2\">compare_arrows</span> Resolve Conflict</h5>");
		builder.OpenElement(5, "button");
		builder.AddAttribute(6, "type", "button");
		builder.AddAttribute(7, "class", "btn-close");
		// Closing the dialog is treated as cancelling the whole operation rather than skipping
		// this file.
		builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleResolve(ConflictResolution.Cancel)));
		builder.AddAttribute(9, "aria-label", "Close");
		builder.CloseElement();
		builder.CloseElement();

		// Body
		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "class", "modal-body");
		builder.AddMarkupContent(12, "<div class=\"alert alert-warning d-flex align-items-center mb-3\" role=\"alert\"><span class=\"material-icons me-2\">warning</span> <div><strong>This file already exists at the destination.</strong> <span class=\"ms-2\">Choose how to proceed:</span></div></div>");

		builder.OpenElement(13, "div");
		builder.AddAttribute(14, "class", "row g-3");

		// Source card
		builder.OpenElement(15, "div");
		builder.AddAttribute(16, "class", "col-12 col-lg-6");
		builder.OpenElement(17, "div");
		builder.AddAttribute(18, "class", "card border-primary h-100");
		builder.OpenElement(19, "div");
		builder.AddAttribute(20, "class", "card-header bg-primary text-white d-flex align-items-center");
		builder.OpenElement(21, "span");
		builder.AddAttribute(22, "class", "material-icons me-2");
		// The direction flag swaps the icons and titles of the two cards: an upload labels this
		// card Local (Source) with a computer icon, a download labels it Remote (Source) with a
		// cloud icon.
		builder.AddContent(23, IsUploadOperation ? "computer" : "cloud");
		builder.CloseElement();
		builder.AddMarkupContent(24, " ");
		builder.OpenElement(25, "strong");
		builder.AddContent(26, IsUploadOperation ? "Local (Source)" : "Remote (Source)");
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(27, "div");
		builder.AddAttribute(28, "class", "card-body");
		// A missing recording leaves the card body empty; each card passes the opposite side as
		// CompareWith, which may itself be null.
		if (CurrentConflict.LocalRecording != null)
		{
			builder.OpenComponent<MetadataDisplay>(29);
			builder.AddComponentParameter(30, "Recording", CurrentConflict.LocalRecording);
			builder.AddComponentParameter(31, "CompareWith", CurrentConflict.RemoteRecording);
			builder.AddComponentParameter(32, "ShowAllMetadata", ShowAllMetadata);
			builder.CloseComponent();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Destination card
		builder.OpenElement(33, "div");
		builder.AddAttribute(34, "class", "col-12 col-lg-6");
		builder.OpenElement(35, "div");
		builder.AddAttribute(36, "class", "card border-info h-100");
		builder.OpenElement(37, "div");
		builder.AddAttribute(38, "class", "card-header bg-info text-white d-flex align-items-center");
		builder.OpenElement(39, "span");
		builder.AddAttribute(40, "class", "material-icons me-2");
		builder.AddContent(41, IsUploadOperation ? "cloud" : "computer");
		builder.CloseElement();
		builder.AddMarkupContent(42, " ");
		builder.OpenElement(43, "strong");
		builder.AddContent(44, IsUploadOperation ? "Remote (Destination)" : "Local (Destination)");
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(45, "div");
		builder.AddAttribute(46, "class", "card-body");
		if (CurrentConflict.RemoteRecording != null)
		{
			builder.OpenComponent<MetadataDisplay>(47);
			builder.AddComponentParameter(48, "Recording", CurrentConflict.RemoteRecording);
			builder.AddComponentParameter(49, "CompareWith", CurrentConflict.LocalRecording);
			builder.AddComponentParameter(50, "ShowAllMetadata", ShowAllMetadata);
			// Only the destination card sets IsRemote, so the source card leaves that parameter at
			// its default.
			builder.AddComponentParameter(51, "IsRemote", true);
			builder.CloseComponent();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();

		// Metadata toggle
		builder.OpenElement(52, "div");
		builder.AddAttribute(53, "class", "mt-3 text-center");
		builder.OpenElement(54, "button");
		builder.AddAttribute(55, "class", "btn btn-sm btn-outline-secondary");
		// Uses the method-group overload; the receiver is again this component, so the re-render
		// follows automatically.
		builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMetadataView));
		builder.OpenElement(57, "span");
		builder.AddAttribute(58, "class", "material-icons align-middle");
		builder.AddAttribute(59, "style", "font-size: 16px;");
		builder.AddContent(60, ShowAllMetadata ? "visibility_off" : "visibility");
		builder.CloseElement();
		builder.AddMarkupContent(61, " ");
		builder.AddContent(62, ShowAllMetadata ? "Show Only Differences" : "Show All Details");
		builder.CloseElement();
		builder.CloseElement();

		// Apply to all
		builder.OpenElement(63, "div");
		builder.AddAttribute(64, "class", "mt-3 p-3 bg-light rounded");
		builder.OpenElement(65, "div");
		builder.AddAttribute(66, "class", "form-check");
		builder.OpenElement(67, "input");
		builder.AddAttribute(68, "class", "form-check-input");
		builder.AddAttribute(69, "type", "checkbox");
		builder.AddAttribute(70, "id", "applyToAllCheck");
		// The bool is formatted for the DOM's checked attribute, mirroring what @bind produces.
		builder.AddAttribute(71, "checked", BindConverter.FormatValue(ApplyToAll));
		builder.AddAttribute(72, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => ApplyToAll = value, ApplyToAll));
		// Tells the renderer that the browser updates checked itself, so the render tree stays in
		// step with the box after the user clicks it.
		builder.SetUpdatesAttributeName("checked");
		builder.CloseElement();
		builder.AddMarkupContent(73, " ");
		builder.OpenElement(74, "label");
		builder.AddAttribute(75, "class", "form-check-label");
		builder.AddAttribute(76, "for", "applyToAllCheck");
		builder.AddMarkupContent(77, "<strong>Apply my choice to all remaining conflicts</strong> ");
		builder.OpenElement(78, "small");
		builder.AddAttribute(79, "class", "d-block text-muted");
		builder.AddContent(80, "Your next action will be applied to all ");
		// Appended as its own text frame, so the sentence reads, for example, "applied to all 3
		// pending conflicts" when the parent passes 3.
		builder.AddContent(81, RemainingConflictsCount);
		builder.AddContent(82, " pending conflicts");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();

		// Footer
		builder.OpenElement(83, "div");
		builder.AddAttribute(84, "class", "modal-footer");
		builder.OpenElement(85, "button");
		builder.AddAttribute(86, "type", "button");
		builder.AddAttribute(87, "class", "btn btn-secondary");
		builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleResolve(ConflictResolution.Cancel)));
		builder.AddMarkupContent(89, "<span class=\"material-icons align-middle me-1\">cancel</span> Cancel Operation");
		builder.CloseElement();
		builder.AddMarkupContent(90, " ");
		builder.OpenElement(91, "button");
		builder.AddAttribute(92, "type", "button");
		builder.AddAttribute(93, "class", "btn btn-outline-primary");
		builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleResolve(ConflictResolution.Skip)));
		builder.AddMarkupContent(95, "<span class=\"material-icons align-middle me-1\">skip_next</span> Skip This File");
		builder.CloseElement();
		builder.AddMarkupContent(96, " ");
		builder.OpenElement(97, "button");
		builder.AddAttribute(98, "type", "button");
		builder.AddAttribute(99, "class", "btn btn-warning");
		// Overwrite is the only destructive choice; like the others it only reports the decision
		// and leaves the replacement to the parent.
		builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleResolve(ConflictResolution.Overwrite)));
		builder.AddMarkupContent(101, "<span class=\"material-icons align-middle me-1\">publish</span> Overwrite");
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}
}
