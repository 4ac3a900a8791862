/*
 * Holds one fixed service-type Guid both as a string constant and as a parsed Guid.
 */
using System;

namespace Eldatix.Mitedor.Common.Communication.Discovery
{
    public static class DiscoveryServiceTypes
    {
        public const string SensorizedToolsAppServer = "1fc8aa6a-d51e-493c-970a-8e4fe6ee7cd2";
        /// <summary>
        /// Parsed once, when the class is initialized.
        /// </summary>
        public static readonly Guid SensorizedToolsAppServerGuid = new Guid(SensorizedToolsAppServer); 
    }
}
