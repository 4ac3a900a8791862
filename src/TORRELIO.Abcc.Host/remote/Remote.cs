/*
 * Base for handles on remote objects. It keeps the Abcc connection and object id, and routes each
 * message through that connection after deriving a command addressed with the id.
 */
using System;
using TORRELIO.Abcc.Host.abcc;
using TORRELIO.Abcc.Host.message;

namespace TORRELIO.Abcc.Host.remote
{
    public abstract class Remote
    {
        private readonly Abcc.Host.abcc.Abcc abcc;
        private readonly byte id;

        protected Remote(byte id, Abcc.Host.abcc.Abcc abcc)
        {
            if (abcc == null)
            {
                throw new ArgumentNullException("abcc");
            }

            this.abcc = abcc;
            this.id = id;
        }

        public Message SendCommandReceiveResponse(Message message)
        {
            if(message == null)
                throw new ArgumentNullException("message");
            return abcc.SendCommandReceiveResponse(message.NewCommandFromDestinationObjectId(id));
        }
    }
}
