/*
 * Razor Pages error page model that captures a request identifier on GET for display, with caching
 * and antiforgery validation disabled.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages;

[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[IgnoreAntiforgeryToken]

public class ErrorModel : PageModel
{
	private readonly ILogger<ErrorModel> _logger;

	public string? RequestId { get; set; }

	public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

	public ErrorModel(ILogger<ErrorModel> logger)
	{
		_logger = logger;
	}

	public void OnGet()
	{
		// Uses the current Activity's trace id when present, otherwise the per-request
		// TraceIdentifier.
		RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
	}
}
