using Microsoft.Extensions.Localization;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;

/// <summary>
/// This class provides an alternative wrapper for localization resources
/// that indexes values from the app conextual localizer first, and if no localization was found,
/// it will return the component localization
/// </summary>
/// <typeparam name="TLang">Application language class</typeparam>
public class LanguageResource<TLang> : ILocalizer
{
    private IStringLocalizer _appStringLocalizer;
    private IStringLocalizer _componentLocalizer;

    public LanguageResource(IStringLocalizer<LocalResource> baseLocalizer, IStringLocalizer<TLang> appLocalizer)
    {
        _componentLocalizer = baseLocalizer;
        _appStringLocalizer = appLocalizer;
    }

    LocalizedString ILocalizer.this[string name]
    {
        get
        {
            LocalizedString outLocString = _appStringLocalizer[name];
            if(outLocString.ResourceNotFound || string.IsNullOrEmpty(outLocString))
            {
                outLocString = _componentLocalizer[name];
            }
            var resNotFound = outLocString.ResourceNotFound;
            if (resNotFound)
            {
                outLocString = null;
            }
            return new LocalizedString(name, outLocString ?? name, resNotFound);
        }
    }

    LocalizedString ILocalizer.this[string name, params object[] arguments]
    {
        get
        {
            LocalizedString outLocString = _appStringLocalizer[name, arguments];
            if (outLocString.ResourceNotFound || string.IsNullOrEmpty(outLocString))
            {
                outLocString = _componentLocalizer[name, arguments];
            }
            return outLocString;
        }
    }
}
