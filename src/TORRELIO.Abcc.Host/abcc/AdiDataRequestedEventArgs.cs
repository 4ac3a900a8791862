using System;
using System.Collections.Generic;

namespace TORRELIO.Abcc.Host.abcc
{
    /// <summary>
    /// Describes event arguments for the Abcc.AdiDataRequested event.
    /// </summary>
    public class AdiDataRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets whether the event args has been properly Handled.
        /// </summary>
        public bool Handled { get; set; }

        /// <summary>
        /// Gets the ADI instance number being requested.
        /// </summary>
        public ushort InstanceId { get; private set; }

        /// <summary>
        /// Gets a reference to the list of data to be sent to the bridge.
        /// </summary>
        public IList<byte> SendDataBuffer { get; private set; }

        /// <summary>
        /// Gets the indicated endian byte order for sending.
        /// </summary>
        public bool IsBigEndian { get; private set; }

        public AdiDataRequestedEventArgs(ushort instanceId, IList<byte> sendDataBuffer, bool isBigEndian)
        {
            this.InstanceId = instanceId;
            this.SendDataBuffer = sendDataBuffer;
            this.IsBigEndian = isBigEndian;
        }
    }
} // namespace TORRELIO.Abcc.Host.abcc
