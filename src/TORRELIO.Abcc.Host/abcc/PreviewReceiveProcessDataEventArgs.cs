/*
 * Event data exposing a slice of received process data, its sequence number and a new-data flag.
 * Handlers can set a Cancel flag.
 */
using System;
using System.Collections.Generic;
using TORRELIO.Common;

namespace TORRELIO.Abcc.Host.abcc
{
    public class PreviewReceiveProcessDataEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public IList<byte> ProcessData { get; }
        public int SequenceNumber { get; }
        public bool IsNewData { get; }

        public PreviewReceiveProcessDataEventArgs(IList<byte> processData, int offset, int count, int sequenceNumber, bool isNewData)
        {
            // ProcessData shows only count elements, starting at offset of the given list.
            ProcessData = new ListSegment<byte>(processData, offset, count);
            SequenceNumber = sequenceNumber;
            IsNewData = isNewData;
        }
    }
}
