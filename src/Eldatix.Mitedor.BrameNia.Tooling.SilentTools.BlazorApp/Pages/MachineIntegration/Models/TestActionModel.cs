/*
 * Carries one integer action value, zero until set, for a test action.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration.Models;

class TestActionModel
{
    public int ActionValue { get; set; }
}
