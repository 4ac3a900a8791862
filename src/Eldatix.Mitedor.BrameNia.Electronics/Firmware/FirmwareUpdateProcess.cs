/*
 * Holds state for a firmware update exchange as internal properties that code in the same assembly
 * sets and reads; it contains no logic of its own.
 */
using System;
using System.Threading;
using NuGet.Versioning;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Electronics.Firmware
{
    public class FirmwareUpdateProcess
    {
        internal bool FirmwareResendSwitch { get; set; }
        internal IspState State { get; set; }
        internal DateTime LastReceivedFirmwareResponse { get; set; }
        internal Action<byte[]> SendBytesAction { get; set; }
        internal byte[] ReceivedBytes { get; set; }
        /// <summary>
        /// Starts at count zero with a maximum of one, so a waiter blocks until a release, and a
        /// second release before any wait throws SemaphoreFullException.
        /// </summary>
        internal SemaphoreSlim WaitForResponseSemaphoreSlim { get; set; } = new SemaphoreSlim(0, 1);
    }
}
