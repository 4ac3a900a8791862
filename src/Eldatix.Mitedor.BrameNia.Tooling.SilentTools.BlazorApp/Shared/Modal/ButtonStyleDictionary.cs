/*
 * Translates each listed ButtonStyle value into the CSS class string that styles a button.
 */
using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Modal;

public static class ButtonStyleDictionary
{
    /// <summary>
    /// One static instance is shared by every caller. Indexing with a ButtonStyle value not listed
    /// here throws KeyNotFoundException.
    /// </summary>
    public static Dictionary<ButtonStyle, string> CssMap { get; } = new()
    {
        { ButtonStyle.Primary, "btn-primary" },
        { ButtonStyle.Secondary, "btn-secondary" },
        { ButtonStyle.Success, "btn-success" },
        { ButtonStyle.Danger, "btn-danger" },
        { ButtonStyle.Warning, "btn-warning" },
        { ButtonStyle.Info, "btn-info" },
        { ButtonStyle.Light, "btn-light" },
        { ButtonStyle.Dark, "btn-dark" },
        { ButtonStyle.Link, "btn-link" }
    };
}
