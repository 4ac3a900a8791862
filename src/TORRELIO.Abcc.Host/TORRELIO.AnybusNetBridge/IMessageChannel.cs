using System;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// Sends messages to and receives messages from the PLC.
    /// </summary>
    public interface IMessageChannel
    {
        string Name { get; }

        /// <summary>
        /// Gets a value indicating whether the channel is busy sending a message.
        /// </summary>
        bool IsBusy { get; }

        event EventHandler<MessageReceivedEventArgs> MessageReceived;

        event EventHandler<UnexpectedMessageReceivedEventArgs> UnexpectedMessageReceived;

        void PostMessage(ushort messageTypeId, params object[] values);

        void Flush();
    }
}
