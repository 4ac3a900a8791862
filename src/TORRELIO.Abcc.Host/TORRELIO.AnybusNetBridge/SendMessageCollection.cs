using System;
using System.Collections.Generic;
using System.Linq;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// The message types that a message channel sends to the PLC.
    /// </summary>
    public class SendMessageCollection
    {
        private readonly List<Tuple<ushort, MessageDefinition>> messages = new List<Tuple<ushort, MessageDefinition>>();

        /// <exception cref="ArgumentException">The message type is already in the collection.</exception>
        public void Add(ushort messageTypeId, MessageDefinition message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (messages.Any(item => item.Item1 == messageTypeId))
            {
                throw new ArgumentException($"The message type {messageTypeId} is already defined.", nameof(messageTypeId));
            }

            messages.Add(Tuple.Create(messageTypeId, message));
        }

        internal IEnumerable<Tuple<ushort, MessageDefinition>> GetMessages() => messages.AsEnumerable();
    }
}
