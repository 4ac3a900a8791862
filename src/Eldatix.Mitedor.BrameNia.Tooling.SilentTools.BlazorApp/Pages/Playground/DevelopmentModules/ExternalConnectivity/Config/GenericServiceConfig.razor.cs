/*
 * Abstract Blazor component base, built on SubscribingComponent, that takes an external service, a
 * settings model of the type it demands, and an optional edit context as parameters.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;

public abstract class GenericServiceConfig<T,TSettings> : SubscribingComponent where T : IExternalService where TSettings : IConfigModel, new()
{
    [Parameter]
    public required T ExternalService { get; set; }

    [Parameter]
    public required TSettings Settings { get; set; }

    /// <summary>
    /// Not marked required, so it stays null when the parent passes no edit context.
    /// </summary>
    [Parameter]
    public Microsoft.AspNetCore.Components.Forms.EditContext EditContext { get; set; }
}
