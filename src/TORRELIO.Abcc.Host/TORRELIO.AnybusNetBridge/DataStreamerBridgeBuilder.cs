using System.Net;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// Represents a builder for the data streamer bridge.
    /// </summary>
    public class DataStreamerBridgeBuilder : BridgeBuilderBase
    {
        /// <summary>
        /// Gets or sets how many received process data sets the receive queue holds at most.
        /// </summary>
        public int MaxReceiveProcessDataQueueCount { get; set; } = 100;

        /// <summary>
        /// Gets or sets a value indicating whether sent process data is transmitted at once instead of at the next send interval.
        /// </summary>
        public bool SendProcessDataImmediately { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether DataReceived is raised only when the received process data has changed.
        /// </summary>
        public bool RaiseDataReceivedOnChanged { get; set; }

        /// <summary>
        /// Instantiates a new instance of the <see cref="DataStreamerBridgeBuilder"/> class.
        /// </summary>
        /// <param name="bridgeAddress">The bridge ip address.</param>
        public DataStreamerBridgeBuilder(IPAddress bridgeAddress) : base(bridgeAddress)
        { }

        /// <summary>
        /// Builds a new data streamer bridge.
        /// </summary>
        public IDataStreamerBridge ToDataStreamer()
        {
            return new DataStreamer(this);
        }
    }
}
