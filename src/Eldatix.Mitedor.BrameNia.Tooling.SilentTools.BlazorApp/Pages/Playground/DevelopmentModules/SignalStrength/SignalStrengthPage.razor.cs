using Microsoft.AspNetCore.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.SignalStrength;

[Route("/playground/signalstrength")]
public partial class SignalStrengthPage : Blazor.Components.SubscribingComponent
{}
