/*
 * Holds two optional settings for a remote API, a base address and a polling interval, both
 * nullable.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.RemoteApi
{
    public class RemoteApiSettings
    {
        public string? BaseAddress { get; set; }

        public TimeSpan? PollingInterval { get; set; }
    }
}
