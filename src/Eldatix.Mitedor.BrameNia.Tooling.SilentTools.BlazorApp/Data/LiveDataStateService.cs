/*
 * Relays graph placement requests, keyed by HTML area ID, to subscribers through two events; only
 * setting a location records the ID and writes an Information log.
 */
using System;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class LiveDataStateService
{
	public event Action<string> OnSetGraphLocation;

	public event Action<string> OnRemoveGraphLocation;

	public string LatestHtmlAreaID { get; private set; } = string.Empty;


	public void SetGraphLocation(string htmlAreaID)
	{
		// Assigned before the event fires, so handlers that read LatestHtmlAreaID already see the
		// new ID.
		LatestHtmlAreaID = htmlAreaID;
		this.OnSetGraphLocation?.Invoke(htmlAreaID);
		if (Log.CheckLogLevel(LogLevel.Information))
		{
			Log.Write(LogLevel.Information, "SetGraphLocation is triggered.");
		}
	}

	public void RemoveGraphLocation(string htmlAreaID)
	{
		this.OnRemoveGraphLocation?.Invoke(htmlAreaID);
	}
}
