/*
 * Routes each received command to the registered local object whose Id matches the message's
 * destination object id, or answers with an UnsupportedObject error response. Register must run
 * before commands arrive, and it rejects duplicate ids.
 */
using System;
using System.Collections.Generic;
using TORRELIO.Abcc.Host.message;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.local;

namespace TORRELIO.Abcc.Host.abcc
{
    internal class LocalHandler
    {
        private readonly List<ILocal> localList = new List<ILocal>();

        public Message HandleReceivedCommand(Message message)
        {
            ILocal? local = localList.Find(cand => cand.Id == message.DestinationObjectId);
            if (local != null)
            {
                return local.HandleReceivedCommand(message);
            }
            return message.NewErrorResponse(ErrorCode.UnsupportedObject);
        }

        public void Register(ILocal local)
        {
            // The duplicate check throws before the add, so a rejected object leaves the list
            // unchanged.
            if (localList.Exists(cand => cand.Id == local.Id))
            {
                throw new InvalidOperationException("This object has already been registered");
            }
            localList.Add(local);
        }
    }
}
