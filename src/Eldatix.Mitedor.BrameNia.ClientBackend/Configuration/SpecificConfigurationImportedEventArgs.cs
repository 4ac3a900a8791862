/*
 * Event data carrying one ISpecificConfig instance, set by the constructor and replaceable through
 * its public setter.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;

public class SpecificConfigurationImportedEventArgs : EventArgs
{
    public ISpecificConfig SpecificConfiguration { get; set; }

    public SpecificConfigurationImportedEventArgs(ISpecificConfig specificConfiguration) 
    {
        SpecificConfiguration = specificConfiguration;
    }
}
