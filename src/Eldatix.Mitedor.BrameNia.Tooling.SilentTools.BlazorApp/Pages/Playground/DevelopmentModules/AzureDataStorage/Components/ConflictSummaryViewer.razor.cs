/*
 * Shows a summary modal that lists every conflicting file before each one is reviewed. Each row
 * shows a name, a tool and a creation time, taken from the local recording first and from the
 * remote one when the local side is null. The component keeps no state: Proceed and Cancel (the
 * footer and header buttons) only forward to the parent's callbacks, which decide what happens
 * next.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Components;

public class ConflictSummaryViewer : ComponentBase
{
	/// <summary>
	/// Defaults to an empty list, which renders "0 file(s) already exist" and an empty table body.
	/// </summary>
	[Parameter, EditorRequired]
	public List<ConflictItem> Conflicts { get; set; } = [];

	[Parameter]
	public EventCallback OnProceed { get; set; }

	[Parameter]
	public EventCallback OnCancel { get; set; }

	private async Task HandleProceed()
	{
		await OnProceed.InvokeAsync();
	}

	private async Task HandleCancel()
	{
		await OnCancel.InvokeAsync();
	}

	/// <summary>
	/// A part number that is empty or only whitespace falls back to the placeholder, so a blank
	/// name never shows as an empty cell.
	/// </summary>
	private static string GetDisplayName(RecordingIndex record)
	{
		if (!string.IsNullOrWhiteSpace(record.PartNumber))
			return record.PartNumber;

		return "Unnamed Recording";
	}

	/// <summary>
	/// Only a null part number falls back here; an empty or whitespace part number is shown as it
	/// is, unlike the local case.
	/// </summary>
	private static string GetFileNameDisplay(RemoteRecordingIndex recording)
	{
		return recording.Process.PartNumber ?? "UnNamed Component";
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "modal-content");

		// Header
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "modal-header bg-warning text-dark");
		builder.AddMarkupContent(4, "<h5 class=\"modal-title\"><span class=\"material-icons align-middle me-2\">warning</span> Conflicts Detected</h5>");
		builder.OpenElement(5, "button");
		builder.AddAttribute(6, "type", "button");
		builder.AddAttribute(7, "class", "btn-close");
		// The header close button runs the same cancel path as the footer's Cancel Operation
		// button.
		builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancel));
		builder.AddAttribute(9, "aria-label", "Close");
		builder.CloseElement();
		builder.CloseElement();

		// Body
		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "class", "modal-body");
		builder.OpenElement(12, "div");
		builder.AddAttribute(13, "class", "alert alert-warning");
		builder.AddAttribute(14, "role", "alert");
		builder.OpenElement(15, "strong");
		builder.AddContent(16, Conflicts.Count);
		builder.AddContent(17, " file(s) already exist");
		builder.CloseElement();
		builder.AddMarkupContent(18, " at the destination.");
		builder.CloseElement();

		builder.AddMarkupContent(19, "<p class=\"mb-3\">The following files will be compared individually. You can choose to:</p>");
		builder.AddMarkupContent(20, "<ul class=\"mb-3\"><li><strong>Overwrite</strong> - Replace the existing file</li><li><strong>Skip</strong> - Keep the existing file, don't transfer this one</li><li><strong>Cancel</strong> - Stop the entire operation</li></ul>");

		builder.OpenElement(21, "div");
		builder.AddAttribute(22, "class", "table-responsive");
		builder.OpenElement(23, "table");
		builder.AddAttribute(24, "class", "table table-sm table-bordered");
		builder.AddMarkupContent(25, "<thead class=\"table-light\"><tr><th>File Name</th><th class=\"text-center\">Tool Name</th><th class=\"text-center\">Created</th></tr></thead>");
		builder.OpenElement(26, "tbody");
		// Every row reuses sequence numbers 27 to 35, which is allowed inside a loop; without
		// keys, Blazor matches rows by position between renders.
		foreach (var conflict in Conflicts)
		{
			// The local side wins whenever it exists: a local recording with a blank part number
			// shows "Unnamed Recording" even if the remote one has a part number, and "Unknown"
			// appears only when both sides are null.
			var fileName = conflict.LocalRecording != null
				? GetDisplayName(conflict.LocalRecording)
				: conflict.RemoteRecording != null ? GetFileNameDisplay(conflict.RemoteRecording) : "Unknown";
			var toolName = conflict.LocalRecording?.ToolName ?? conflict.RemoteRecording?.ToolName ?? "N/A";
			// DateTime.MinValue marks "no time available", so a recording whose creation time
			// really is MinValue is also shown as N/A.
			var created = conflict.LocalRecording?.CreationTime ?? conflict.RemoteRecording?.CreationTime ?? DateTime.MinValue;

			builder.OpenElement(27, "tr");
			builder.OpenElement(28, "td");
			builder.AddContent(29, fileName);
			builder.CloseElement();
			builder.OpenElement(30, "td");
			builder.AddAttribute(31, "class", "text-center");
			builder.AddContent(32, toolName);
			builder.CloseElement();
			builder.OpenElement(33, "td");
			builder.AddAttribute(34, "class", "text-center");
			// The invariant culture gives a four-digit year and a 24-hour clock whatever the
			// current culture is, so every row has the same layout.
			builder.AddContent(35, created != DateTime.MinValue ? created.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "N/A");
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.AddMarkupContent(36, "<div class=\"alert alert-info mt-3\" role=\"alert\"><span class=\"material-icons align-middle me-2\">info</span> You will be prompted to review each conflict individually.</div>");
		builder.CloseElement();

		// Footer
		builder.OpenElement(37, "div");
		builder.AddAttribute(38, "class", "modal-footer");
		builder.OpenElement(39, "button");
		builder.AddAttribute(40, "type", "button");
		builder.AddAttribute(41, "class", "btn btn-secondary");
		builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancel));
		builder.AddContent(43, "Cancel Operation");
		builder.CloseElement();
		builder.AddMarkupContent(44, " ");
		builder.OpenElement(45, "button");
		builder.AddAttribute(46, "type", "button");
		builder.AddAttribute(47, "class", "btn btn-warning");
		// Proceed passes no data back; the parent is expected to already hold the conflict list it
		// supplied.
		builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleProceed));
		builder.AddMarkupContent(49, "<span class=\"material-icons align-middle me-1\">navigate_next</span> Proceed to Review");
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}
}
