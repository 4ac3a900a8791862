using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Application;

/// <summary>
/// Provides functionality for importing and exporting application settings.
/// </summary>
public class ExportSettings : SubscribingComponent
{
	#region Inject properties
	[Inject] private ConfigurationExportImport ConfigurationExport { get; set; }
	[Inject] private IExternalConnectivity ExternalConnectivity { get; set; }
	[Inject(Key = "Scoped")] public required INotificationService ScopedNotificationService { get; set; }
	[Inject] private NavigationManager navigationManager { get; set; }
	#endregion

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<Button>(0);
		builder.AddComponentParameter(1, "Icon", "export");
		builder.AddComponentParameter(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportSettingsAsync));
		builder.AddAttribute(3, "ChildContent", (RenderFragment)(buttonBuilder =>
		{
			buttonBuilder.AddContent(4, R["Settings_ExportAppConfiguration"]);
		}));
		builder.CloseComponent();
		builder.AddMarkupContent(5, "\n");
		builder.OpenComponent<Button>(6);
		builder.AddComponentParameter(7, "Icon", "import");
		builder.AddComponentParameter(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportExternalServiceFromFileAsync));
		builder.AddAttribute(9, "ChildContent", (RenderFragment)(buttonBuilder =>
		{
			buttonBuilder.AddContent(10, R["Settings_ImportAppConfiguration"]);
		}));
		builder.CloseComponent();
	}

	/// <summary>
	/// Asynchronously importing the External Services from a file.
	/// </summary>
	/// <returns></returns>
	private async Task ImportExternalServiceFromFileAsync()
	{
		await ConfigurationExport.ImportExternalServicesAsync(ScopedNotificationService, ExternalConnectivity);
		// Reload the current page
		string currentUri = navigationManager.Uri;
		navigationManager.NavigateTo(currentUri, forceLoad: true);
	}

	/// <summary>
	/// Asynchronous task for exporting settings by performing multiple operations.
	/// </summary>
	/// <returns></returns>
	private async Task ExportSettingsAsync()
	{
		// -- External Services

		// Configure and Stage External Services
		await ConfigurationExport.StageExternalServicesAsync(ScopedNotificationService, ExternalConnectivity.ExternalServices.ToArray());

		// State ToolMetadata Preset
		await ConfigurationExport.StageMetadataPresets();

		// -- Settings

		List<ISettingsContainer> list = new(5)
		{
			new CustomerInformation(),
			new ReportSettings(),
			new ExternalConnectivitySettings(),
			new ToolsMachineSettings(),
			new UserPreferences(),
		};

		// Configure and Stage Settings to export for each one of the containers.
		await ConfigurationExport.StageSettingsAsync(list.ToArray());

		// Retrieve the "Machines" But it is generic from the IExternalService
		foreach (IExternalService item in ExternalConnectivity.ExternalServices)
		{
			// we have more machines type and they are external services type.
			if (item is MachineManagerCpc1 machineManagerCpc1)
			{
				string extensionID = machineManagerCpc1.Id.ToString();

				// Configure and Stage the CPC1 XML files and settings.
				ConfigurationExport.StageCpc1XmlConfiguration(extensionID);
			}
		}

		// Saving the Tool Information
		await ConfigurationExport.StageToolInformationAsync();

		// Export and Save Staged Files to Compressed ZIP
		await ConfigurationExport.ExportStagedFilesAsync();
	}
}
