using System;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// Carries the process data sizes configured in the bridge; an event handler may set other sizes.
    /// </summary>
    public class ProcessDataSizesEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the number of bytes received from the PLC.
        /// </summary>
        public int ReceiveProcessDataSize { get; set; }

        /// <summary>
        /// Gets or sets the number of bytes transmitted to the PLC.
        /// </summary>
        public int TransmitProcessDataSize { get; set; }
    }
}
