/*
 * Carries the device whose information changed, as ConnectableDevice.OnInformationUpdated passes
 * it when raising InformationUpdated.
 */
using System;

namespace Eldatix.Mitedor.Common.Communication
{
    /// <summary>
    /// Arguments of <see cref="ConnectableDevice.InformationUpdated"/>.
    /// </summary>
    public class InformationUpdatedEventArgs : EventArgs
    {
        public InformationUpdatedEventArgs(ConnectableDevice device)
        {
            Device = device;
        }

        public ConnectableDevice Device { get; }
    }
}
