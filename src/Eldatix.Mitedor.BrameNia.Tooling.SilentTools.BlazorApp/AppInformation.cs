using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    // The app's title and version, as the build writes them into this assembly's attributes.
    public static class AppInformation
    {
        public static string? AppTitle => typeof(AppInformation).Assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;

        // The informational version: the version, then "+" and the source revision (e.g. 1.2.3.4+hash).
        public static string? AppVersion => typeof(AppInformation).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
    }
}
