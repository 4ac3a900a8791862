/*
 * Renders a toggle switch that never changes its own state. A click is only forwarded to the
 * parent through OnClick, so IsActive changes only when the parent passes a new value back in.
 */
using Microsoft.AspNetCore.Components;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input;

public partial class InputToggle : ComponentBase
{
	[Parameter] public bool IsActive { get; set; }
	[Parameter] public bool IsSmall { get; set; }
	[Parameter] public bool IsBusy { get; set; }
	[Parameter] public  EventCallback OnClick { get; set; }
	[Parameter] public string? TextStart { get; set; }
	[Parameter] public string? TextEnd { get; set; }
	[Parameter] public bool IsDisabled { get; set; }
	[Parameter] public bool RemoveMargin { get; set; }
	[Parameter] public bool RemoveMarginStart { get; set; }
	[Parameter] public bool RemoveMarginEnd { get; set; }
	[Parameter] public string? CssClass { get; set; }
	[Parameter] public string ColorOff { get; set; } = Color.IncludeVarString(Color.gray_500_VAR);
	[Parameter] public string ColorOn { get; set; } = Color.IncludeVarString(Color.primary_VAR);
	/// <summary>
	/// Clicks are ignored while IsDisabled is set, so OnClick never fires for a disabled toggle.
	/// </summary>
	private void handleToggle()
	{
		if (!IsDisabled)
		{
			OnClick.InvokeAsync();
		}
	}
}
