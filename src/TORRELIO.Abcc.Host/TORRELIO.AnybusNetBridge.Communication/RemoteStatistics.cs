namespace TORRELIO.AnybusNetBridge.Communication
{
    using System;

    /// <summary>
    /// This class controls remote access to the statistics object of the Anybus NetBridge.
    /// </summary>
    public class RemoteStatistics : RemoteObjectBase
    {
        /// <summary>
        /// Object ID specific to the statistics object.
        /// </summary>
        private const byte StatisticsObjectId = 0x6;

        /// <summary>
        /// Gets the unique object identifier.
        /// </summary>
        public override byte ObjectId => StatisticsObjectId;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteStatistics"/> class, allowing remote operations involving the Anybus NetBridge CC-Link IE Field statistics.
        /// </summary>
        /// <param name="channel">The command channel for communication.</param>
        public RemoteStatistics(CommandChannel channel) : base(channel)
        {
        }
    }
}
