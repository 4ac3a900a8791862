/*
 * Lets JavaScript write into the application log through static methods callable by JS interop,
 * one per severity. Each method checks the log level first and skips writing when that level is
 * off.
 */
using Microsoft.JSInterop;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.JSInvokable
{
    public static class JSLogger
    {
        /// <summary>
        /// Critical messages are checked and written at Error level, so they appear the same as
        /// JSLog_Error entries.
        /// </summary>
        [JSInvokable]
        public static void JSLog_Critical(string text)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, text);
            }
        }
        [JSInvokable]
        public static void JSLog_Error(string text)
        {
            if (Log.CheckLogLevel(LogLevel.Error))
            {
                Log.Write(LogLevel.Error, text);
            }
        }
        [JSInvokable]
        public static void JSLog_Warning(string text)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, text);
            }
        }
        [JSInvokable]
        public static void JSLog_Info(string text)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, text);
            }
        }
        [JSInvokable]
        public static void JSLog_Verbose(string text)
        {
            if (Log.CheckLogLevel(LogLevel.Verbose))
            {
                Log.Write(LogLevel.Verbose, text);
            }
        }
    }
}
