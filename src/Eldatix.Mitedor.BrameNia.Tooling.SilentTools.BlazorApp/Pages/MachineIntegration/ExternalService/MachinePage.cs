/*
 * Declares MachinePage as a public class with no members or behavior of its own here.
 */
using Microsoft.Extensions.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration.ExternalService;

public class MachinePage
{
}
