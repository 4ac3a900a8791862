/*
 * Handle on the remote object with id 0x04 on an Abcc connection; instances come only from
 * NewInstance, which rejects a null connection, and commands go through the inherited
 * Remote.SendCommandReceiveResponse.
 */
using System;
using TORRELIO.Abcc.Host.abcc;
using TORRELIO.Abcc.Host.remote;

namespace TORRELIO.Abcc.Host.networkconfig
{
    public class NetworkConfiguration : Remote
    {
        public static readonly byte ObjectId = 0x04;

        private NetworkConfiguration(Abcc.Host.abcc.Abcc abcc) : base(ObjectId, abcc)
        {
        }

        public static NetworkConfiguration NewInstance(Abcc.Host.abcc.Abcc abcc)
        {
            if (abcc == null)
            {
                throw new ArgumentNullException("abcc");
            }

            return new NetworkConfiguration(abcc);
        }
    }
}
