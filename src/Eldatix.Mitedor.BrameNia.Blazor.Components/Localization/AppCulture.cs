/*
 * Holds the app's current UI culture and raises CultureChanged with the old and new values when
 * UICulture is set to a different culture. Setting an equal culture does nothing. The starting
 * culture is the one passed to the constructor, or else the thread's CurrentUICulture at
 * construction time.
 */
using System.Globalization;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;

public class AppCulture : IAppCulture
{
    public bool IsServerContext { get; set; } = true;
    private CultureInfo _UICulture;

    /// <summary>Handles culture change notification</summary>
    public event EventHandler<ValueChangedEventArgs<CultureInfo>>? CultureChanged;

    public AppCulture(CultureInfo? defaultCulture = null)
    {
        if(defaultCulture is null){
            _UICulture = CultureInfo.CurrentUICulture;
        } else {
            _UICulture = defaultCulture;
        }
    }

    /// <inheritdoc/>
    public CultureInfo UICulture
    {
        get => _UICulture;
        set
        {
            // The static Object.Equals also compares null safely, so only a real change notifies
            // listeners.
            if (!System.Object.Equals(this._UICulture, value))
            {
                var oldCulture = _UICulture;
                _UICulture = value;
                this.OnCultureChanged(oldCulture, value);
            }
        }
    }

    private void OnCultureChanged(CultureInfo oldCulture, CultureInfo newCulture)
    {
        this.CultureChanged?.Invoke(this, new ValueChangedEventArgs<CultureInfo>(oldCulture, newCulture));
    }
}
