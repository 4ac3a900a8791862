using System;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.Common;

public static class TaskExtensions
{
    /// <summary>
    /// Lets a task run on without awaiting it; an exception that it ends with is logged instead of being lost.
    /// </summary>
    public static async void FireAndForgetSafeAsync(this Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, "Fire and forget task failed: {0}", e);
            }
        }
    }
}
