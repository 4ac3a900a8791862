using System;
using System.Collections.Generic;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// A bridge that streams raw process data to and from the PLC.
    /// </summary>
    public interface IDataStreamerBridge : IBridgeBase
    {
        /// <summary>
        /// Occurs at start with the configured process data sizes; handlers may change them.
        /// </summary>
        event EventHandler<ProcessDataSizesEventArgs> ProcessDataSizeRequest;

        /// <summary>
        /// Occurs when process data is received: the data, its sequence number and whether it is new data.
        /// </summary>
        event EventHandler<Tuple<IList<byte>, int, bool>> DataReceived;

        bool TryGetReceivedProcessData(out IList<byte> processData, out int sequenceNumber, out bool isNewData);

        void SendProcessData(IList<byte> processDataToTransmit);

        void SendProcessData(IList<byte> updatedProcessData, int offset);
    }
}
