namespace TORRELIO.AnybusNetBridge.Communication
{
    using System;

    /// <summary>
    /// This class controls remote access to the Bridge-to-Bridge object of the Anybus NetBridge.
    /// </summary>
    [Obsolete("This class was used to configure bridge-to-bridge communication. It is no longer supported.", false)]
    public class RemoteBridgeToBridge : RemoteObjectBase
    {
        /// <summary>
        /// Object ID specific to the Bridge-to-Bridge object.
        /// </summary>
        private const byte BridgeToBridgeObjectId = 0x5;

        /// <summary>
        /// Gets the unique object identifier.
        /// </summary>
        public override byte ObjectId => BridgeToBridgeObjectId;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteBridgeToBridge"/> class, allowing remote operations involving Anybus NetBridge CC-Link IE Field.
        /// </summary>
        /// <param name="channel">The command channel for communication.</param>
        public RemoteBridgeToBridge(CommandChannel channel) : base(channel)
        {
        }
    }
}
