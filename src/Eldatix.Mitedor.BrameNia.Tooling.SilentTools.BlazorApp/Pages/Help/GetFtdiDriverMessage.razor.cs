/*
 * Shows a warning panel with the markdown text at "toolcheck/missingDriver" and a button that
 * offers a driver installer. The installer is embedded in this assembly. On click it is written to
 * a temporary file once and then passed to the export file provider.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Licensing;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using System.Buffers;
using System.Text.Json;
using System.Reflection;
using System.Runtime.Loader;
using Eldatix.Mitedor.Common.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.IO;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.Common.Blob;
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Help;

public class GetFtdiDriverMessage : ComponentBase
{
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "class", "_toolItemContent");
		__builder.AddAttribute(2, "b-lx49k62ywh");
		__builder.AddMarkupContent(3, "<span class=\"material-icons me-1 text-primary d-grid align-self-center justify-self-center status-warning\" b-lx49k62ywh>\n        bobben\n    </span>\n    ");
		__builder.OpenElement(4, "div");
		__builder.AddAttribute(5, "class", "container");
		__builder.AddAttribute(6, "b-lx49k62ywh");
		__builder.OpenComponent<Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.MarkdownOutput>(7);
		__builder.AddComponentParameter(8, "FilePath", (object)"toolcheck/missingDriver");
		__builder.CloseComponent();
		__builder.AddMarkupContent(9, "\n        ");
		__builder.OpenElement(10, "div");
		__builder.AddAttribute(11, "class", "mt-2");
		__builder.AddAttribute(12, "b-lx49k62ywh");
		__builder.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Input.Button>(13);
		// The click runs SaveFtdiDriver; its result is not awaited by anything here.
		__builder.AddComponentParameter(14, "onclick", (object)(Action)(() => SaveFtdiDriver()));
		__builder.AddAttribute(15, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			__builder2.AddContent(16, "Get bundled driver");
		});
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
	}

	[Inject]
	public required IExportFileProvider exportFileProvider {get; set;}

	[Inject]
	public required Common.IStoragePathProvider storagePathProvider {get; set;}

	private void SaveFtdiDriver()
	{
		var fileName = "CDM212364_Setup.exe";
		// The temp path is checked first, so the resource is extracted only when no file already
		// exists there. Later clicks export the existing file.
		var toPath = storagePathProvider.GetTempPathForFile(fileName);
		if(!File.Exists(toPath))
		{
			var asm = this.GetType().Assembly;
			// The resource name joins the assembly name, ".Dependencies.ftdi." and the file name,
			// which is the form of a manifest resource name for a file embedded under
			// Dependencies/ftdi.
			var resource = asm.GetName().Name + ".Dependencies.ftdi" + "." + fileName;
			using (Stream stream = asm.GetManifestResourceStream(resource))
			{
				// If no such resource exists, the method returns without creating a file or
				// exporting anything.
				if (stream == null)
				{
					return;
				}
				using(FileStream fileStream = File.Create(toPath))
				{
					stream.CopyTo(fileStream);
				}
			}
		}
		// The returned task is not awaited, so SaveFtdiDriver returns before the export completes.
		exportFileProvider.ExportFileAsync(toPath, true);
	}
}
