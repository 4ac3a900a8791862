using System;
using System.Collections.Generic;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// Carries a message received from the PLC: its type and its values, one per parameter
    /// (an array for a parameter with more than one value).
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public ushort MessageTypeId { get; private set; }

        public IList<object> Values { get; private set; }

        public MessageReceivedEventArgs(ushort messageTypeId, IList<object> values)
        {
            MessageTypeId = messageTypeId;
            Values = values ?? throw new ArgumentNullException(nameof(values));
        }
    }
}
