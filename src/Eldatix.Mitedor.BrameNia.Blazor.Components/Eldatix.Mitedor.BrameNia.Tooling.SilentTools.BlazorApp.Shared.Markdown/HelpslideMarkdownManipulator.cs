using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Markdown;

public static class HelpslideMarkdownManipulator
{
    public static string GenerateSections(string html)
    {
        try
        {
            return GenerateSectionsRecursively(html);
        }
        catch (Exception ex)
        {
            return "Format not supported";
        }
    }
    private static string GenerateSectionsRecursively(string Remaining, string Done = "")
    {
        int nextSectionStart = Remaining.IndexOf("<h1>", 3); // Find the start of the next section, ignoring first <h1>
        if (nextSectionStart == -1) // No more sections, return the remaining string
        {
            return Done + "<section>" + SectionImgFormator(Remaining) + "</section>";
        }
        else // Extract the current section and continue with the rest
        {
            //Extract the extact lenght of the section containing <h1> at the start. Insert the missing "<section>" and </section> tags.
            string currentSection = Remaining.Substring(0, nextSectionStart);
            Done += "<section>" + SectionImgFormator(currentSection) + "</section>";
            return GenerateSectionsRecursively(Remaining[nextSectionStart..], Done);
        }
    }

    private static string SectionImgFormator(string Section)
    {
        // Define the HTML parts
        string part1 = "<article><aside>";
        string part2 = "</aside><div>";
        string part3 = "</div></article>";

        // Extract the images and remove from the section, then remove all line endings and empty paragraphs
        (string cleanSection, string images) = ImgExtractor(Section);
        string cleanedCleanSection = cleanSection.Replace("\n", "").Replace("\r", "").Replace("<p></p>", "");

        // If no images were found, return the original string
        if (string.IsNullOrEmpty(images))
        {
            return Section;
        }

        // Construct the final string
        return part1 + cleanedCleanSection + part2 + images + part3;
    }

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

            if (after.StartsWith("</p>") && before.EndsWith("<p>"))
            {
                after = after.Substring(4, after.Length - 4);
                before = before.Substring(0, before.Length - 3);
            }

            return ImgExtractor(before + after, Images + " " + imgTag);
        }
    }
}
