namespace Eldatix.Mitedor.Common.Communication.Discovery
{
    /// <summary>
    /// Supported discovery service protocols
    /// </summary>
    public enum DiscoveryServiceProtocol
    {
        /// <summary>
        /// 0 -> Invalid
        /// </summary>
        Unknown,

        /// <summary>
        /// 1 -> Protocol buffer message over TCP
        /// </summary>
        Tcp,

        /// <summary>
        /// 2 -> Protocol buffer message over UDP
        /// </summary>
        Udp,

        /// <summary>
        /// 3 -> SOAP format XML message over HTTP
        /// </summary>
        Http,

        /// <summary>
        /// 4 -> SOAP format XML message over HTTPS 
        /// </summary>
        Https
    }
}
