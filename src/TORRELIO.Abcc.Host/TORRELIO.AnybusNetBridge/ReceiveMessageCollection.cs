using System;
using System.Collections.Generic;
using System.Linq;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// The message types that a message channel receives from the PLC, each with an optional handler.
    /// </summary>
    public class ReceiveMessageCollection
    {
        private readonly List<Tuple<ushort, MessageDefinition, EventHandler<MessageReceivedEventArgs>>> messages =
            new List<Tuple<ushort, MessageDefinition, EventHandler<MessageReceivedEventArgs>>>();

        /// <exception cref="ArgumentException">The message type is already in the collection.</exception>
        public void Add(ushort messageTypeId, MessageDefinition message, EventHandler<MessageReceivedEventArgs> messageHandler = null)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (messages.Any(item => item.Item1 == messageTypeId))
            {
                throw new ArgumentException($"The message type {messageTypeId} is already defined.", nameof(messageTypeId));
            }

            messages.Add(Tuple.Create(messageTypeId, message, messageHandler));
        }

        internal IEnumerable<Tuple<ushort, MessageDefinition, EventHandler<MessageReceivedEventArgs>>> GetMessages() => messages.AsEnumerable();
    }
}
