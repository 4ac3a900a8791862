/*
 * Mutable settings with defaults of three connection attempts, zero reconnection attempts, an
 * empty name filter and PIN list, and a null tool name prefix.
 */
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    public class BackendConfig
    {
        public string ToolNamePrefix { get; set; }

        public int ConnectionAttempts { get; set; } = 3;

        public int ReconnectionAttempts { get; set; }

        public string[] DeviceNameFilter { get; set; } = [];

        public List<string> DefaultPinCodes { get; set; } = new List<string>();
    }
}
