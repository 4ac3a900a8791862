/*
 * Contract for the application's UI culture with change notification. PcCulture is captured by the
 * static constructor from the current culture when the interface's static members are first used.
 */
using System;
using System.Globalization;

namespace Eldatix.Mitedor.Common.Localization;

public interface IAppCulture
{
    public event EventHandler<ValueChangedEventArgs<CultureInfo>> CultureChanged;

    CultureInfo UICulture { get; set; }
    bool IsServerContext { get; set; }
    public static CultureInfo PcCulture { get; }

    static IAppCulture()
    {
        PcCulture = CultureInfo.CurrentCulture;
    }
}
