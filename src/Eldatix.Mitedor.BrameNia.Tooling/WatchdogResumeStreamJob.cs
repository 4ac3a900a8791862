/*
 * Gives the base watchdog job a check and the interval it was given. Each run restarts the stream
 * of one sensor module, but only when the module is flagged to stream and is not streaming, and it
 * logs a warning first.
 */
using System;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Watchdog;

namespace Eldatix.Mitedor.BrameNia.Tooling;

/// <summary>
/// Restarts the stream of a sensor module that should stream but has sent no stream data lately.
/// </summary>
public class WatchdogResumeStreamJob : WatchdogJob
{
    /// <summary>
    /// The null check sits inside the lambda, so a null sensor module throws when the job first
    /// runs, not when it is constructed.
    /// </summary>
    public WatchdogResumeStreamJob(ISensorModule sensorModule, TimeSpan interval, bool isAutoStart = false)
        : base(_ => ResumeStreamAsync(sensorModule ?? throw new ArgumentNullException(nameof(sensorModule))), interval, isAutoStart)
    {
    }

    private static async Task ResumeStreamAsync(ISensorModule sensorModule)
    {
        // Both flags must hold, so a module that should not stream, or that already streams, is
        // left untouched.
        if (sensorModule.ShouldStream && !sensorModule.IsStreaming)
        {
            // Checking the level first skips the call to Log.Write when warnings are filtered out.
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, "No stream data from {0} ({1}), restarting the stream.", sensorModule.NetworkAddress, sensorModule.Name);
            }
            await sensorModule.RestartStreamAsync();
        }
    }
}
