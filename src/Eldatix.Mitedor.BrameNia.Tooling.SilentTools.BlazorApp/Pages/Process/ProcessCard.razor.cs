/*
 * Code-behind for a card that shows one process metadata preset and hands its delete, edit and
 * select actions to the parent through event callbacks, each carrying the preset.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.Common.Localization;
using Microsoft.AspNetCore.Mvc.Rendering;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Process;

public partial class ProcessCard
{
	[Inject] private ILocalizer R { get; set; } = default!;
	/// <summary>
	/// The handlers pass this with the null-forgiving operator, which only silences the warning, so
	/// an unset preset reaches the parent as null.
	/// </summary>
	[Parameter] public ProcessMetadataPreset? Preset { get; set; }
	[Parameter] public EventCallback<ProcessMetadataPreset> OnDelete { get; set; }
	[Parameter] public EventCallback<ProcessMetadataPreset> OnEdit { get; set; }
	[Parameter] public EventCallback<ProcessMetadataPreset> OnSelect { get; set; }
	/// <summary>
	/// The parent owns this flag; selecting only raises OnSelect and never sets it here.
	/// </summary>
	[Parameter] public bool IsSelected { get; set; }

	private async Task DeletePresetAsync()
	{
		// If the parent bound no handler, the call completes without doing anything.
		await OnDelete.InvokeAsync(Preset!);
	}

	private async Task EditPresetAsync()
	{
		await OnEdit.InvokeAsync(Preset!);
	}

	private async Task SelectPresetAsync()
	{
		await OnSelect.InvokeAsync(Preset!);
	}
}
