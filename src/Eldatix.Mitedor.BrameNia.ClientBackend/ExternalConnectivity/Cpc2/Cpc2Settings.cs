#nullable enable

using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Cpc2
{
    public class Cpc2Settings
    {
        public string? HostName { get; set; }

        // A CPC2 Configuration file that can be used to define the interface slot layout. 
        public string? ConfigurationXmlFilePath { get; set; }
    }
}
