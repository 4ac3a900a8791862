/*
 * Gives host code a handle on the remote object with id 0x03 on an Abcc connection; commands go
 * through the inherited Remote.SendCommandReceiveResponse, and the Abcc property exposes the
 * connection within this assembly.
 */
using System;
using TORRELIO.Abcc.Host.abcc;
using TORRELIO.Abcc.Host.remote;

namespace TORRELIO.Abcc.Host.network
{
    public class Network : Remote
    {
        internal Abcc.Host.abcc.Abcc Abcc { get; private set; }

        public static readonly byte ObjectId = 0x03;

        private Network(Abcc.Host.abcc.Abcc abcc) : base(ObjectId, abcc)
        {
            if (abcc == null)
            {
                throw new ArgumentNullException("abcc");
            }
            Abcc = abcc;
        }

        /// <summary>
        /// This is the only way to create an instance, since the constructor is private.
        /// </summary>
        public static Network NewInstance(Abcc.Host.abcc.Abcc abcc)
        {
            if (abcc == null)
            {
                throw new ArgumentNullException("abcc");
            }

            return new Network(abcc);
        }
    }
}
