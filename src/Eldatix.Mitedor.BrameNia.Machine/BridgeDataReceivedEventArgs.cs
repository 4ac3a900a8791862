using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Machine
{
    public class BridgeDataReceivedEventArgs : EventArgs
    {
        public BridgeDataReceivedEventArgs(int sequenceNumber, IList<byte> data, DateTime timestamp)
        {
            SequenceNumber = sequenceNumber;
            Data = data;
            Timestamp = timestamp;
        }

        public DateTime Timestamp { get; }

        public int SequenceNumber { get; }

        // The use of IList to pass the data is a deliberate design choice to be able to be able to pass an array pass value by reference to avoid extra copying when crossing bridge layers.
        public IList<byte> Data { get; }
    }
}
