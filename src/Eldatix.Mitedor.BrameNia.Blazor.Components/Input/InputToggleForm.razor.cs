/*
 * Provides a form-bound toggle built on InputBase<bool>. Unlike InputToggle, it owns its value and
 * flips CurrentValue on each click, so the bound value and the EditContext are updated through the
 * base class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input
{
	public partial class InputToggleForm : InputBase<bool>
	{
		[Parameter] public bool IsBusy { get; set; }
		[Parameter] public EventCallback OnClick { get; set; }
		[Parameter] public string? TextStart { get; set; }
		[Parameter] public string? TextEnd { get; set; }
		[Parameter] public bool IsDisabled { get; set; }
		[Parameter] public bool RemoveMargin { get; set; }
		[Parameter] public string? CssClass { get; set; }
		[Parameter] public string ColorOff { get; set; } = Color.IncludeVarString(Color.gray_500_VAR);
		[Parameter] public string ColorOn { get; set; } = Color.IncludeVarString(Color.primary_VAR);
		private void handleToggle()
		{
			if (!IsDisabled)
			{
				// Assigning CurrentValue rather than Value is what raises ValueChanged and
				// notifies the edit context that the field changed.
				CurrentValue = !CurrentValue;
			}
		}

		/// <summary>
		/// This is only reached through CurrentValueAsString, so string-based binding fails with an
		/// exception.
		/// </summary>
		protected override bool TryParseValueFromString(string? value, out bool result, out string validationErrorMessage)
		{
			throw new NotSupportedException("This component does not parse string inputs. Bind to the 'CurrentValue' property, not 'CurrentValueAsString'.");
		}
	}
}
