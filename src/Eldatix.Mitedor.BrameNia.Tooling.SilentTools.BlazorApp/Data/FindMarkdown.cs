/*
 * Loads Markdown text embedded in the app assembly. It tries culture- and subject-specific
 * resource names first and falls back to more general ones. It returns an empty string when none
 * exist.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.Common.Localization;
using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
public class FindMarkdown : IFindMarkdown
{
    private readonly IAppCulture appCulture;
    public FindMarkdown(IAppCulture appCulture)
    {
        this.appCulture = appCulture;
    }

    public string GetEmbeddedMarkdown(string subject, bool isWithinHelp = true)
    {
        // Culture
        var uiCulture = (appCulture.UICulture?.Name ?? string.Empty).Replace("-", "_");

        // Base Name (.help)
        var helpFolder = isWithinHelp ? ".help" : string.Empty;

        // Base Folder
        var assembly = GetType().Assembly;
        var componentName = assembly.GetName().Name!;
        var baseName = componentName + ".markdown.md";

        // Fallback order:
        // Culture + Subject
        // Culture
        // Subject

        List<string> candidates = new();

        // For assembly App, culture de_DE and subject tools/setup within help, the order is
        // App.markdown.md_de_DE.help.tools.setup.md, App.markdown.md.help.tools.setup.md,
        // App.markdown.md_de_DE.help.md, then App.markdown.md.help.md.
        if (!string.IsNullOrEmpty(subject))
        {
            var s = subject.Replace("/", ".");
            candidates.Add($"{baseName}_{uiCulture}{helpFolder}.{s}.md");
            candidates.Add($"{baseName}{helpFolder}.{s}.md");
        }

        candidates.Add($"{baseName}_{uiCulture}{helpFolder}.md");
        candidates.Add(baseName + helpFolder + ".md");
        var names = assembly.GetManifestResourceNames();
        foreach (var item in candidates)
        {
            // Names are checked first so only existing resources are opened; the first match wins.
            if (names.Contains(item))
            {
                using var stream = assembly.GetManifestResourceStream(item);
                if (stream != null)
                {
                    using var reader = new StreamReader(stream);

                    return reader.ReadToEnd();
                }
            }
        }

        return string.Empty;
    }
}
