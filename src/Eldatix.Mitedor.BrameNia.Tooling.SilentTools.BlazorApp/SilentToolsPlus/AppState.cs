/*
 * Holds state shared across the app: whether the user must accept the current SLAA, first-use and
 * postponed-sign-in flags, and a login redirect event. The SLAA flag is computed at construction
 * from the stored customer settings and the terms version.
 */
using NuGet.Versioning;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.AcceptSlaa;
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus;

public class AppState
{
    private readonly ISettingsManager _settingsManager;

    public bool UserMustAcceptSlaa { get; set; } = true;

    public EventHandler MitedorLoginRedirect;

    public double NPassMeasuredDiameter = 0;

    public AppState(ISettingsManager settingsManager)
    {
        // The settings manager is checked before SetUserMustAcceptSlaa, which reads the customer
        // settings through it.
        _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
        SetUserMustAcceptSlaa();
    }

    public void Raise_MitedorLoginRedirect(object sender, EventArgs e)
    {
        // With no subscribers the call does nothing.
        MitedorLoginRedirect?.Invoke(sender, e);
    }

    public bool IsFirstUse { get; set; }

    public string SlaaVersion { get; set; }

    public void SetUserMustAcceptSlaa()
    {
        SlaaVersion = TermsAndConditions.Version;
        var cachedVersion = SemanticVersion.Parse(SlaaVersion);

        var customer = _settingsManager.GetSettings<CustomerInformation>();
        if (string.IsNullOrEmpty(customer.LastAcceptedSlaaVersion)) //means its first use, so all pages should direct to accept SLAA
        {
            // Leaving early keeps the flag at its current value, which is true after construction.
            return;
        }
        // Only major and minor are compared: accepted 2.1.0 against terms 2.1.4 needs no
        // acceptance, while 1.9.0 against 2.0.0 does.
        var currentVersion = SemanticVersion.Parse(customer.LastAcceptedSlaaVersion); //old version 

        //If the last accepted version is lower than the cached version, we need to accept new SLAA
        UserMustAcceptSlaa = (currentVersion.Major < cachedVersion.Major) || ((currentVersion.Major == cachedVersion.Major) && (currentVersion.Minor < cachedVersion.Minor));
    }

    public bool IsSigninPostponed { get; set; }


}
