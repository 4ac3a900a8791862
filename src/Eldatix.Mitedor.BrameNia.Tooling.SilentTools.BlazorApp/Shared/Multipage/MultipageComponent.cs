/*
 * Pairs a component type with a string-keyed parameter dictionary, both set only in the
 * constructors.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Multipage;

public class MultipageComponent
{
    public Type Type { get; private set; }
    public Dictionary<string, object> Parameters { get; private set; }

    public MultipageComponent(Type type)
    {
        Type = type;
        Parameters = new Dictionary<string, object>();
    }

    public MultipageComponent(Type type, Dictionary<string, object> parameters)
    {
        Type = type;
        // Keeps the caller's own dictionary, so later changes to it show here.
        Parameters = parameters;        
    }
}
