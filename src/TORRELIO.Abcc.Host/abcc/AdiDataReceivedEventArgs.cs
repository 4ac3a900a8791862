using System;
using System.Collections.Generic;

namespace TORRELIO.Abcc.Host.abcc
{
    /// <summary>
    /// Describes arguments for the Abcc.AdiDataReceived event.
    /// </summary>
    public class AdiDataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets whether this data received was handled or not.
        /// </summary>
        public bool Handled { get; set; }

        /// <summary>
        /// Gets the relevant ADI instance number for the event.
        /// </summary>
        public ushort InstanceId { get; private set; }

        /// <summary>
        /// Gets the read only list of bytes for the ADI instance just received.
        /// </summary>
        public IReadOnlyList<byte> ReceivedDataBuffer { get; private set; }

        /// <summary>
        /// Gets the indicated endian byte order of receiving data.
        /// </summary>
        public bool IsBigEndian { get; private set; }

        public AdiDataReceivedEventArgs(ushort instanceId, IReadOnlyList<byte> receivedDataBuffer, bool isBigEndian)
        {
            this.InstanceId = instanceId;
            this.ReceivedDataBuffer = receivedDataBuffer;
            this.IsBigEndian = isBigEndian;
        }
    }
} // namespace TORRELIO.Abcc.Host.abcc
