using System;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    /// <summary>
    /// Network node supporting only Generic Data as a Mivelin node
    /// </summary>
    public class GenericNetworkClient : NetworkClient
    {
        /// <summary>
        /// Generates when generic data is received
        /// </summary>
        public event EventHandler<GenericDataReceivedEventArgs> GenericDataReceived;

        /// <summary>
        /// When generic data is received
        /// </summary>
        /// <param name="sourceAddress">Source address.</param>
        /// <param name="data">Generic data payload.</param>
        protected void OnGenericDataReceived(ushort sourceAddress, byte[] data)
        {
            GenericDataReceived?.Invoke(this, new GenericDataReceivedEventArgs(sourceAddress, data));
        }

        /// <summary>
        /// When application data is received
        /// </summary>
        /// <param name="packet">The received packet.</param>
        protected override void HandleApplicationData(Packet packet)
        {
            OnGenericDataReceived(packet.Header.Source, packet.Data);
        }
    }
}
