namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Localization;

/// <summary>
/// File is used for generation of a .resx file containing all resources used in the application.
/// </summary>
public class Resource
{
}
