using TORRELIO.Abcc.Host.message;
using System;

namespace TORRELIO.Abcc.Host.events
{
    /// <summary>
    /// Event argument class for event handling upon network data events.
    /// </summary>
    class MessageEventArgs : EventArgs
    {
        private readonly Message message;

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="message">Event argument</param>
        public MessageEventArgs(Message message)
        {
            this.message = message;
        }

        /// <summary>
        /// Gets the command message
        /// </summary>
        public Message Message
        {
            get
            {
                return this.message;
            }
        }
    }
}
