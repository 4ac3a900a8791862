/*
 * Declares the visual styles a notification button can use, and a read-only contract for a
 * button's label, style, and whether it closes or submits.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Nito.AsyncEx;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;

/// <summary>
/// Members take the values 0 to 8 in declaration order, so reordering them changes any stored
/// numeric value.
/// </summary>
public enum ButtonStyle
{
    Primary,
    Secondary,
    Success,
    Danger,
    Warning,
    Info,
    Light,
    Dark,
    Link
}

public interface IButtonConfiguration
{
    string Label { get; }

    ButtonStyle Style { get; }

    bool WillClose { get; }

    bool IsSubmit { get; }

    /// <summary>
    /// This event is declared internal, so it is accessible only within this assembly.
    /// </summary>
    internal event EventHandler? CallbackRun;
}
