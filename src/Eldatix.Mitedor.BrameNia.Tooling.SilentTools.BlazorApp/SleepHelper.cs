/*
 * Keeps the display or the system awake through the Win32 SetThreadExecutionState call,
 * remembering the last flags it applied in currentState. Each public method passes a function that
 * sets or clears one flag on that cached value. By default the change is posted to a
 * SynchronizationContext captured on first use, so calls land on that context's thread; this
 * matters because the execution state belongs to the calling thread.
 */
using Eldatix.Mitedor.Common.Logging;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    public static class SleepHelper
    {
        static SynchronizationContext? syncContext = null;

        [System.FlagsAttribute]
        private enum EXECUTION_STATE : uint
        {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001,
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        /// <summary>
        /// Starts as ES_CONTINUOUS alone, meaning no wake requirement is set.
        /// </summary>
        static private EXECUTION_STATE currentState = EXECUTION_STATE.ES_CONTINUOUS;

        public static void DisableDisplaySleep(bool runOnSynchronizationContext = true)
            => RequestSetExecutionState((EXECUTION_STATE s) => s | EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_DISPLAY_REQUIRED, runOnSynchronizationContext);
        public static void EnableDisplaySleep(bool runOnSynchronizationContext = true)
            => RequestSetExecutionState((EXECUTION_STATE s) => s & ~EXECUTION_STATE.ES_DISPLAY_REQUIRED, runOnSynchronizationContext);
        public static void DisableSystemSleep(bool runOnSynchronizationContext = true)
             => RequestSetExecutionState((EXECUTION_STATE s) => s | EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED, runOnSynchronizationContext);
        public static void EnableSystemSleep(bool runOnSynchronizationContext = true)
             => RequestSetExecutionState((EXECUTION_STATE s) => s & ~EXECUTION_STATE.ES_SYSTEM_REQUIRED, runOnSynchronizationContext);


        private static void RequestSetExecutionState(Func<EXECUTION_STATE, EXECUTION_STATE> generateNewState, bool runOnSynchronizationContext = true)
        {
            if (runOnSynchronizationContext)
            {
                if (syncContext == null)
                    syncContext = SynchronizationContext.Current;
                // If no context was current at the first call, nothing is posted, and later calls
                // retry the capture.
                syncContext?.Post((object? s) => SetExecutionState(generateNewState), null);
            }
            else
                SetExecutionState(generateNewState);
        }

        private static void SetExecutionState(Func<EXECUTION_STATE, EXECUTION_STATE> generateNewState)
        {
            if (generateNewState == null)
                throw new ArgumentNullException(nameof(generateNewState));

            EXECUTION_STATE newState = generateNewState(currentState);
            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "Setting execution state. Current: {0} Target: {1}", currentState, newState);
            // The call returns the thread's previous state, or zero on failure, and the cache only
            // advances when that value matches it. Example: from 0x80000000, DisableDisplaySleep
            // sends 0x80000002, gets 0x80000000 back and caches 0x80000002; EnableDisplaySleep
            // then clears bit 2, returning to 0x80000000.
            if (SetThreadExecutionState(newState) == currentState)
                currentState = newState;
        }
    }
}
