namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;
/// <summary>
/// Dummy class used by the static localization DI injection
/// </summary>
public class LocalResource
{
    public LocalResource()
    {
    }
}
