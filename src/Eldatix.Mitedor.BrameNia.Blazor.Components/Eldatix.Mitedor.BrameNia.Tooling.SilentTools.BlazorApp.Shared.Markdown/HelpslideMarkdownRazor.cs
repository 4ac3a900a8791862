/*
 * Turns rendered HTML help content into Blazor markup and expands placeholders in source text.
 * GenerateDictionary splits the HTML at each <h1> and numbers the pieces from 0. Each piece goes
 * through SectionImgFormator, which uses the recursive ImgExtractor to pull every <img> tag out
 * and lays the section out as an article, with the text in an aside and the images in a div.
 * InsertReferencedMarkdown replaces @{(path)} placeholders with markdown fetched from an
 * IFindMarkdown. InsertLanguageStrings replaces @R[key] placeholders with strings from an
 * ILocalizer.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.Common.Localization;
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Markdown;

public static class HelpslideMarkdownRazor
{
    public static Dictionary<int, MarkupString> GenerateDictionary(string htmlContent)
    {
        Dictionary<int, MarkupString> dictionary = [];
        // Split removes the tag, so it is prepended again. RemoveEmptyEntries drops the empty
        // piece before a leading <h1>, so "<h1>A<h1>B" gives keys 0 and 1. Text before the first
        // <h1>, such as "intro<h1>A", becomes its own entry "<h1>intro".
        string[] sections = htmlContent.Split("<h1>", StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < sections.Length; i++)
        {
            dictionary.Add(i, SectionImgFormator("<h1>" + sections[i]));
        }
        return dictionary;
    }

    public static MarkupString SectionImgFormator(string Section)
    {
        // Define the HTML parts
        string part1 = "<article><aside>";
        string part2 = "</aside><div>";
        string part3 = "</div></article>";

        // Extract the images and remove from the section, then remove all line endings and empty paragraphs
        (string cleanSection, string images) = ImgExtractor(Section);
        // Order matters. A newline right after '>' is dropped, other newlines become spaces so
        // wrapped words stay apart, and then carriage returns and empty paragraphs are removed.
        // For example, ">\r\n" becomes "> ".
        string cleanedCleanSection = cleanSection.Replace(">\n", ">").Replace("\n", " ").Replace("\r", "").Replace("<p></p>", "");

        // If no images were found, return the original string
        if (string.IsNullOrEmpty(images))
        {
            // With no image, the section keeps its line breaks and gets no article layout.
            return (MarkupString)Section;
        }

        // Construct the final string
        return (MarkupString)(part1 + cleanedCleanSection + part2 + images + part3);
    }

    /// <summary>
    /// Each call removes the first &lt;img ...&gt; tag, which ends at the first '&gt;' after it.
    /// The method then recurses, appending the tag to Images with a leading space, so two images
    /// give " &lt;img a&gt; &lt;img b&gt;". An &lt;img with no '&gt;' stops extraction and stays in
    /// the text.
    /// </summary>
    private static (string, string) ImgExtractor(string Section, string Images = "")
    {
        int imgStart = Section.IndexOf("<img");

        if (imgStart == -1) // No more images, return the remaining string
        {
            return (Section, Images);
        }
        else
        {
            string before = Section.Substring(0, imgStart);
            string after = Section[imgStart..];

            int tagEnd = after.IndexOf(">") + 1;
            if (tagEnd == 0) // Unterminated tag, keep the remaining string as is
            {
                return (Section, Images);
            }
            string imgTag = after.Substring(0, tagEnd);

            after = after[tagEnd..];

            // When an image was a paragraph's only content, as in "<p><img src=x></p>", the empty
            // wrapper is cut too: 3 characters before and 4 after.
            if (after.StartsWith("</p>") && before.EndsWith("<p>"))
            {
                after = after.Substring(4, after.Length - 4);
                before = before.Substring(0, before.Length - 3);
            }

            return ImgExtractor(before + after, Images + " " + imgTag);
        }
    }

    public static string InsertReferencedMarkdown(string value, IFindMarkdown markdownFinder)
    {
        return PrivateInsertReferencedMarkdown(value, markdownFinder);
    }

    /// <summary>
    /// Each match is replaced, and the whole string is then searched again, so placeholders inside
    /// inserted markdown are expanded too. count rises once per replacement, not per nesting level.
    /// Up to 100 replacements succeed, but with a 101st pending the deepest call returns an empty
    /// string, and that becomes the entire result.
    /// </summary>
    private static string PrivateInsertReferencedMarkdown(string value, IFindMarkdown markdownFinder, int count = 0)
    {
        if (count > 100)
        {
            if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Warning))
            {
                Common.Logging.Log.Write(Common.Logging.LogLevel.Warning, "Insert referenced markdown exceeded the recursion limit. (Is there a self reference?)");
            }
            return string.Empty;
        }

        string pattern = @"@\{\([^)]*\)\}";
        // The path may contain any character but ')'. The range [3..^2] strips "@{(" and ")}", so
        // "@{(help/intro)}" gives "help/intro".
        Match match = Regex.Match(value, pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);

        if (match.Success)
        {
            string matchValue = match.Value;
            string innerText = matchValue[3..^2];
            string link = string.Empty;

            try
            {
                link = markdownFinder.GetEmbeddedMarkdown(innerText, true);
            }
            catch (Exception e)
            {
                if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Warning))
                {
                    Common.Logging.Log.Write(Common.Logging.LogLevel.Warning, $"Insert referenced markdown failed to find markdown for path: {innerText}. Exception: {e.Message}");
                }
            }
            // If the lookup failed, link stays empty, so the placeholder is deleted rather than
            // kept; this also stops it from matching again. Replace swaps every identical
            // occurrence at once.
            value = value.Replace(matchValue, link);
            value = PrivateInsertReferencedMarkdown(value, markdownFinder, count + 1);
        }
        return value;
    }

    public static string InsertLanguageStrings(string value, ILocalizer R)
    {
        // Matches "@R[" followed by word characters or double quotes and then "]". The range
        // [3..^1] plus Trim('"') means @R["Save"] and @R[Save] both look up "Save". Repeated
        // identical matches are all replaced on the first pass, so later passes change nothing.
        string pattern = @"@R\[[\w""]+\]";

        MatchCollection matches = Regex.Matches(value, pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (matches.Count > 0)
        {
            foreach (Match match in matches)
            {
                string matchValue = match.Value;
                string innerText = matchValue[3..^1].Trim('"');
                string literalString = (string)R[innerText]!;
                value = value.Replace(matchValue, literalString);
            }
        }
        return value;
    }
}
