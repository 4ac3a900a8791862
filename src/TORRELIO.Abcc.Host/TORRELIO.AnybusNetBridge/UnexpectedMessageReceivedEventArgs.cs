using System;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// Carries the type of a message received from the PLC that the channel does not expect.
    /// </summary>
    public class UnexpectedMessageReceivedEventArgs : EventArgs
    {
        public ushort MessageTypeId { get; private set; }

        public UnexpectedMessageReceivedEventArgs(ushort messageTypeId)
        {
            MessageTypeId = messageTypeId;
        }
    }
}
