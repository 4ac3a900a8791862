/*
 * Renders a button that asks for confirmation before running an action. When IsActive is true, a
 * click calls the script function activateScPopover with this instance's Id. When it is false,
 * OnVerify is invoked at once. On initialization, an empty title, body text or prompt button text
 * is filled from R.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input;

public partial class Button_Verify : SubscribingComponent
{
	public enum PopoverPosition
	{
		topLeft,
		topRight,
		topCenter,
		downRight
	}

	[Parameter] public RenderFragment ChildContent { get; set; } = default!;
	[Parameter] public ButtonType Type { get; set; } = ButtonType.Button;
	[Parameter] public ButtonColor Color { get; set; } = ButtonColor.Primary;
	[Parameter] public ButtonColor ColorContinue { get; set; } = ButtonColor.Primary;
	[Parameter] public ButtonColor ColorCancel { get; set; } = ButtonColor.Secondary;
	[Parameter] public string CssClass { get; set; } = string.Empty;
	[Parameter] public string ContainerCssClass { get; set; } = string.Empty;
	[Parameter] public string ButtonTextContinue { get; set; } = string.Empty;
	[Parameter] public string ButtonTextCancel { get; set; } = string.Empty;
	[Parameter] public string Title { get; set; } = string.Empty;
	[Parameter] public string Text { get; set; } = string.Empty;
	[Parameter] public string Icon { get; set; } = "save";
	[Parameter] public string IconCancel { get; set; } = "close";
	[Parameter] public string IconContinue { get; set; } = "checkmark";

	[Parameter] public bool IsActive { get; set; } = true;
	[Parameter] public bool IsLeftMarginNeeded { get; set; } = false;
	[Parameter] public bool IsButtonOutlined { get; set; } = false;
	[Parameter] public bool IsDisabled { get; set; } = false;

	[Parameter] public PopoverPosition Position { get; set; } = PopoverPosition.topCenter;

	[Parameter] public EventCallback OnVerify { get; set; }

	[Inject] private IJSRuntime JS { get; set; } = default!;
	/// <summary>
	/// A fresh GUID for each component instance, so each instance hands the script a distinct Id
	/// even when several buttons share a page.
	/// </summary>
	private string Id = Guid.NewGuid().ToString();

	/// <summary>
	/// Chooses between prompting and acting: with IsActive false, the confirmation step is skipped
	/// and OnVerify runs directly.
	/// </summary>
	void ActivateVerificationPrompt()
	{
		if (IsActive)
		{
			JS.InvokeVoidAsync("activateScPopover", Id);
		}
		else
		{
			OnVerify.InvokeAsync();
		}
	}

	/// <summary>
	/// Only null or empty values are replaced, so any text the parent supplies is kept. These
	/// defaults are set here once, before the base initialization runs.
	/// </summary>
	protected override void OnInitialized()
	{
		if (string.IsNullOrEmpty(ButtonTextCancel))
		{
			ButtonTextCancel = (string)R["Button_Cancel"];
		}

		if (string.IsNullOrEmpty(ButtonTextContinue))
		{
			ButtonTextContinue = (string)R["Button_Continue"];
		}

		if (string.IsNullOrEmpty(Title))
		{
			Title = (string)R["Common_PermanentAction"];
		}

		if (string.IsNullOrEmpty(Text))
		{
			Text = (string)R["Verify_DiscardUnsavedChanges"];
		}

		base.OnInitialized();
	}
}
