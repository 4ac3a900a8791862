/*
 * Renders a recording's metadata as a definition list. GetRows maps either index type to the same
 * eleven labeled rows in the same order, so the rows of Recording and CompareWith can be matched
 * by label. Rows flagged as non-main are hidden unless ShowAllMetadata is set. When CompareWith is
 * given, values that differ from it are highlighted.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Components;

/// <summary>
/// Shows the metadata of a local (<see cref="RecordingIndex"/>) or remote (<see cref="RemoteRecordingIndex"/>) recording;
/// rows that differ from <see cref="CompareWith"/> are marked.
/// </summary>
public class MetadataDisplay : ComponentBase
{
	/// <summary>
	/// Only RecordingIndex and RemoteRecordingIndex produce rows. Null or any other type renders an
	/// empty list.
	/// </summary>
	[Parameter] public object? Recording { get; set; }

	[Parameter] public object? CompareWith { get; set; }

	[Parameter] public bool ShowAllMetadata { get; set; }

	[Parameter] public bool IsRemote { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		var rows = GetRows(Recording);
		var other = GetRows(CompareWith);

		builder.OpenElement(0, "dl");
		builder.AddAttribute(1, "class", "row small mb-0");
		// Blazor omits an attribute whose value is false, so data-remote is present only when
		// IsRemote is true.
		builder.AddAttribute(2, "data-remote", IsRemote);
		foreach (var (label, value, isMain) in rows)
		{
			if (!isMain && !ShowAllMetadata)
			{
				continue;
			}

			// The lookup is by label, and a missing label yields the default tuple with a null
			// Value. Because of this, a null on one side and "" on the other count as different,
			// even though both display as "-". Example: local Tags null versus remote Tags empty
			// gives null != "", so the row is marked.
			bool differs = CompareWith is not null && other.FirstOrDefault(row => row.Label == label).Value != value;
			builder.OpenElement(3, "dt");
			builder.AddAttribute(4, "class", "col-5 text-muted");
			builder.AddContent(5, label);
			builder.CloseElement();
			builder.OpenElement(6, "dd");
			builder.AddAttribute(7, "class", differs ? "col-7 text-warning fw-bold" : "col-7");
			builder.AddContent(8, string.IsNullOrEmpty(value) ? "-" : value);
			builder.CloseElement();
		}
		builder.CloseElement();
	}

	/// <summary>
	/// Name, Tool, Created and Duration are the main rows. Local Tool falls back to the serial
	/// number, and a null local IsReference reads as "False". "u" formats times as "yyyy-MM-dd
	/// HH:mm:ssZ" without converting them to UTC.
	/// </summary>
	private static List<(string Label, string? Value, bool IsMain)> GetRows(object? recording) => recording switch
	{
		RecordingIndex local =>
		[
			("Name", local.Name, true),
			("Tool", local.ToolName ?? local.ToolSerialNumber, true),
			("Created", local.CreationTime?.ToString("u"), true),
			("Duration", local.Duration?.ToString(), true),
			("Part number", local.PartNumber, false),
			("Component", local.ComponentName, false),
			("Machine", local.MachineName, false),
			("Operation", local.OperationId, false),
			("Batch", local.BatchNumber, false),
			("Reference", (local.IsReference ?? false).ToString(), false),
			("Tags", local.Tags is null ? null : string.Join(", ", local.Tags), false)
		],
		RemoteRecordingIndex remote =>
		[
			("Name", remote.Name, true),
			("Tool", remote.ToolName, true),
			("Created", remote.CreationTime.ToString("u"), true),
			("Duration", remote.Duration?.ToString(), true),
			("Part number", remote.Process.PartNumber, false),
			("Component", remote.Process.ComponentName, false),
			("Machine", remote.Process.MachineName, false),
			("Operation", remote.Process.OperationId, false),
			("Batch", remote.Process.BatchNumber, false),
			("Reference", remote.IsReference.ToString(), false),
			("Tags", string.Join(", ", remote.Tags), false)
		],
		_ => []
	};
}
