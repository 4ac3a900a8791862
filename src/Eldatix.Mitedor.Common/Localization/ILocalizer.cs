using Microsoft.Extensions.Localization;

namespace Eldatix.Mitedor.Common.Localization;

/// <summary>
/// Localized texts by key, optionally formatted with arguments.
/// </summary>
public interface ILocalizer
{
    LocalizedString this[string name] { get; }

    LocalizedString this[string name, params object[] arguments] { get; }
}
