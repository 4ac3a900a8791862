/*
 * Blazor page at /settings/application, built by hand in BuildRenderTree. It renders a
 * data-recording component, three Tile sections (license import, configuration export, and about
 * information), and then an application-settings component. The license button runs
 * ImportFileAsync, which waits for the configuration import service and then calls the active-page
 * provider. The about tile reads the software name and version from the system info service on
 * every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;

using System;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Application;

/// <summary>
/// Represents the application settings page.
/// </summary>
[Route("/settings/application")]
public class Settings_Application : SubscribingComponent
{
	#region Inject properties
	/// <summary>
	/// Blazor fills these properties before the lifecycle methods run, so BuildRenderTree and
	/// ImportFileAsync read them without null checks.
	/// </summary>
	[Inject] private ISystemInfoService systemInfoService { get; set; }
	[Inject] private IActivePageProvider activePageProvider { get; set; }
	[Inject] private ISettingsManager settingsManager { get; set; }
	[Inject] private IConfigurationImportService configurationImportService { get; set; }
	[Inject] private INotificationService notificationService { get; set; }
	[Inject] private IJSRuntime JSRuntime { get; set; }
	[Inject] private ICurrentToolService CurrentToolService { get; set; }
	#endregion

	/// <summary>
	/// Blazor's diffing matches frames by their sequence numbers. These numbers must stay
	/// hard-coded and increase within each builder. Gaps such as 8, 10 and 24 are allowed, but
	/// renumbering changes how later renders are matched.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Opened and closed at once, so the component gets no parameters or child content.
		builder.OpenComponent<SetDataRecording>(0);
		builder.CloseComponent();
		builder.AddMarkupContent(1, "\n\n");

		// License
		builder.OpenComponent<Tile>(2);
		builder.AddComponentParameter(3, "CssClass", "place-settings-LicenseInformationOffline");
		builder.AddComponentParameter(4, "Title", (string)R["Settings_WidgetLicense.Title"]);
		builder.AddAttribute(5, "ChildContent", (RenderFragment)(tileBuilder =>
		{
			tileBuilder.OpenElement(6, "div");
			tileBuilder.AddAttribute(7, "class", "h-100 w-100 scrollable place-items-center d-grid");
			tileBuilder.OpenElement(9, "div");
			tileBuilder.OpenComponent<Button>(11);
			tileBuilder.AddComponentParameter(12, "Icon", "receipt_long");
			tileBuilder.AddComponentParameter(13, "Color", ButtonColor.Secondary);
			// Passing this as the receiver makes Blazor re-render this page once the awaited
			// ImportFileAsync task completes.
			tileBuilder.AddComponentParameter(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportFileAsync));
			tileBuilder.AddAttribute(15, "ChildContent", (RenderFragment)(buttonBuilder =>
			{
				buttonBuilder.AddContent(16, R["License_Button_Import_File"]);
			}));
			tileBuilder.CloseComponent();
			tileBuilder.CloseElement();
			tileBuilder.CloseElement();
		}));
		builder.CloseComponent();
		builder.AddMarkupContent(17, "\n\n");

		// Application configuration
		builder.OpenComponent<Tile>(18);
		builder.AddComponentParameter(19, "CssClass", "place-settings-AppConfiguration");
		builder.AddComponentParameter(20, "Title", (string)R["Settings_AppConfiguration"]);
		builder.AddAttribute(21, "ChildContent", (RenderFragment)(tileBuilder =>
		{
			tileBuilder.OpenElement(22, "div");
			tileBuilder.AddAttribute(23, "class", "h-100 w-100 scrollable place-items-center d-grid");
			tileBuilder.OpenElement(25, "div");
			tileBuilder.AddAttribute(26, "class", "d-flex flex-column gap-3");
			tileBuilder.OpenComponent<ExportSettings>(28);
			tileBuilder.CloseComponent();
			tileBuilder.CloseElement();
			tileBuilder.CloseElement();
		}));
		builder.CloseComponent();
		builder.AddMarkupContent(29, "\n\n");

		// About
		builder.OpenComponent<Tile>(30);
		builder.AddComponentParameter(31, "CssClass", "place-settings-About");
		builder.AddComponentParameter(32, "Title", (string)R["Settings_WidgetAbout.Title"]);
		builder.AddAttribute(33, "ChildContent", (RenderFragment)(tileBuilder =>
		{
			tileBuilder.OpenElement(34, "div");
			tileBuilder.AddAttribute(35, "class", "h-100 w-100 d-grid place-items-center text-center scrollable");
			tileBuilder.OpenElement(37, "div");
			tileBuilder.OpenElement(39, "h4");
			tileBuilder.AddContent(41, systemInfoService.SoftwareName);
			tileBuilder.CloseElement();
			tileBuilder.AddMarkupContent(42, "\n            <hr>\n            ");
			tileBuilder.OpenElement(43, "span");
			tileBuilder.AddAttribute(44, "class", "text-muted");
			// GetSoftwareVersion turns each dash in the version's string form into a dot, so a
			// value printing as 1-4-2 shows as 1.4.2.
			tileBuilder.AddContent(46, GetSoftwareVersion());
			tileBuilder.CloseElement();
			tileBuilder.CloseElement();
			tileBuilder.CloseElement();
			tileBuilder.AddMarkupContent(47, "\n    ");
			tileBuilder.OpenElement(48, "span");
			tileBuilder.AddAttribute(49, "class", "align-bottom text-center small text-muted");
			tileBuilder.AddContent(51, R["Copyright", DateTime.Now.Year]);
			tileBuilder.CloseElement();
		}));
		builder.CloseComponent();
		builder.AddMarkupContent(52, "\n\n");

		// Rendered last, after all three tiles, with no parameters.
		builder.OpenComponent<SetApplicationSettings>(53);
		builder.CloseComponent();
	}

	protected override void OnInitialized()
	{
		base.OnInitialized();
		// Runs once per component instance, after the base class's own initialization.
		Log.Write(LogLevel.Information, "SettingsPage_Application OnInitialized()");
	}

	/// <summary>
	/// Imports configuration from a file.
	/// </summary>
	/// <returns>A Task representing the asynchronous import operation</returns>
	private async Task ImportFileAsync()
	{
		// The import is awaited before the active pages change. If it throws, the change below is
		// skipped and the exception reaches the click handler.
		await configurationImportService.ImportFileAsync();
		activePageProvider.ChangeActivePages("");
	}

	public override void Dispose()
	{
		// Only forwards to the base class. Any cleanup added to this page belongs alongside this
		// call.
		base.Dispose();
	}

	/// <summary>
	/// Gets the software version by replacing any dashes with dots
	/// </summary>
	/// <returns>The software version String with dots instead of dashes</returns>
	private string GetSoftwareVersion()
		=> systemInfoService.SoftwareVersion.ToString().Replace('-', '.');
}
