namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;

/// <summary>
/// Finds the markdown text of a subject (e.g. "liveView/page1") in the application's embedded resources, in the current culture where there is one.
/// </summary>
public interface IFindMarkdown
{
    /// <returns>The markdown text, or an empty string where none is found.</returns>
    string GetEmbeddedMarkdown(string subject, bool isWithinHelp = true);
}
