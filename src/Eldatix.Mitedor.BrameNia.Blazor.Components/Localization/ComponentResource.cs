/*
 * Adapts a string localizer for LocalResource to ILocalizer. The plain indexer returns the key
 * itself when the resource is missing, and keeps the not-found flag. The formatted indexer passes
 * straight through without that fallback.
 */
using Microsoft.Extensions.Localization;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;
public class ComponentResource : ILocalizer
{
    private IStringLocalizer _localResource;

    public ComponentResource(IStringLocalizer<LocalResource> localResource)
    {
        _localResource = localResource;
    }

    LocalizedString ILocalizer.this[string name] { get 
        {
            LocalizedString outLocString = _localResource[name];
            var resNotFound =outLocString.ResourceNotFound;
            if (resNotFound) 
            { 
                // Clearing the result makes the ?? below fall back to the key, so a missing "Save"
                // yields "Save".
                outLocString = null; 
            }
            return new LocalizedString(name, outLocString ?? name, resNotFound);
        }
    }

    LocalizedString ILocalizer.this[string name, params object[] arguments] { get => _localResource[name, arguments]; }
}
