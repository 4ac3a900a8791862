/*
 * Re-renders this Blazor page whenever the injected authentication service raises its
 * state-changed event, subscribing on initialization and unsubscribing on disposal.
 */
using System;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage
{
	[Route( "/playground/azureDataStorage" )]
	public partial class AzureDataStoragePage : IDisposable
	{
		[Inject] private AzureAuthenticationService AuthService { get; set; } = null!;
		protected override void OnInitialized()
		{
			AuthService.OnAuthenticationStateChanged += OnAuthStateChanged;
		}

		private void OnAuthStateChanged()
		{
			// InvokeAsync runs StateHasChanged on the component's dispatcher, since the event may
			// be raised from another thread.
			InvokeAsync( StateHasChanged );
		}
		public void Dispose()
		{
			// Unsubscribing keeps the service from holding this page alive and re-rendering it
			// after disposal.
			AuthService.OnAuthenticationStateChanged -= OnAuthStateChanged;
			GC.SuppressFinalize( this );
		}
	}
}
