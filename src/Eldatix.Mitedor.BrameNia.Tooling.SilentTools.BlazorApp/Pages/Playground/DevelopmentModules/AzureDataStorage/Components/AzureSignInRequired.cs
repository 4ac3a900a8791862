/*
 * Gates its child content on the Azure sign-in state. It subscribes to the authentication service
 * when initialized, re-renders whenever that service reports a change, and unsubscribes in
 * Dispose. Each render picks either the child content or a prompt with a sign-in button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Components;

/// <summary>
/// Shows its content once the user is signed in to Azure (<see cref="AzureAuthenticationService"/>), else a sign-in button.
/// </summary>
public class AzureSignInRequired : ComponentBase, IDisposable
{
	[Inject] private AzureAuthenticationService AuthService { get; set; } = null!;

	[Parameter] public RenderFragment? ChildContent { get; set; }

	protected override void OnInitialized()
	{
		AuthService.OnAuthenticationStateChanged += OnAuthStateChanged;
	}

	private void OnAuthStateChanged()
	{
		// The event may be raised outside the renderer's context. InvokeAsync marshals
		// StateHasChanged onto that context.
		InvokeAsync(StateHasChanged);
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		if (AuthService.IsAuthenticated)
		{
			builder.AddContent(0, ChildContent);
			return;
		}

		builder.OpenElement(1, "div");
		builder.AddAttribute(2, "class", "d-grid justify-content-center align-content-center h-100 text-center");
		builder.AddMarkupContent(3, "<p class=\"text-muted\">Sign in with your Azure account to use the Azure data storage.</p>");
		builder.OpenElement(4, "button");
		builder.AddAttribute(5, "class", "btn btn-primary");
		// The button is disabled while a sign-in is running, which prevents a second click from
		// starting another one. EventCallback also re-renders this component when
		// AuthenticateAsync yields and when it completes, so the label can switch to "Signing
		// in...".
		builder.AddAttribute(6, "disabled", AuthService.IsAuthenticating);
		builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AuthService.AuthenticateAsync));
		builder.AddContent(8, AuthService.IsAuthenticating ? "Signing in..." : "Sign in");
		builder.CloseElement();
		builder.CloseElement();
	}

	public void Dispose()
	{
		// Dropping the handler stops a longer-lived service from holding this component or
		// re-rendering it after disposal.
		AuthService.OnAuthenticationStateChanged -= OnAuthStateChanged;
	}
}
