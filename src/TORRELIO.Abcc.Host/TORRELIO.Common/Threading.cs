using System.Diagnostics;

namespace TORRELIO.Common;

public static class Threading
{
	/// <summary>
	/// Waits shorter than the system timer resolution by spinning.
	/// </summary>
	private static readonly TimeSpan SpinLimit = TimeSpan.FromMilliseconds(16);

	/// <summary>
	/// Waits for the given time: short waits spin, so that they are not stretched to the timer resolution, longer waits sleep.
	/// </summary>
	/// <exception cref="TaskCanceledException">The cancellation token was cancelled during the wait.</exception>
	public static async Task BusySpinOrSleep(TimeSpan timeout, CancellationToken cancellationToken)
	{
		if (timeout >= SpinLimit)
		{
			await Task.Delay(timeout, cancellationToken).ConfigureAwait(false);
			return;
		}

		var stopwatch = Stopwatch.StartNew();
		var spinWait = new SpinWait();
		while (stopwatch.Elapsed < timeout)
		{
			if (cancellationToken.IsCancellationRequested)
				throw new TaskCanceledException();

			spinWait.SpinOnce(-1);
		}
	}
}
