using System;
using System.Collections.Generic;
using TORRELIO.Common;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// A bridge that exchanges typed messages with the PLC over message channels.
    /// </summary>
    public interface IBridge : IBridgeBase
    {
        int NetworkMessageAcknowledgmentTimeoutInMS { get; set; }

        /// <summary>
        /// Gets the message channels; an entry is <c>null</c> for a channel without any messages.
        /// </summary>
        IReadOnlyList<IMessageChannel> Channels { get; }

        event EventHandler<TimedOperation.OperationTimedOutEventArgs> AliveAcknowledgeTimeout;
    }
}
