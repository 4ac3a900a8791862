/*
 * Serves /playground/markalldown, which lists every help markdown file under a fixed folder inside
 * one scrollable Tile, each under a black heading showing its relative path and followed by a
 * MarkdownOutput. OnInitialized derives the folder from the parent of the process's current
 * directory and walks it recursively. Each file path becomes a canonical path without the leading
 * part up to "md/" and without the extension. Paths on blackList are left out, and all paths are
 * gathered synchronously before the first render.
 */
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using System.IO;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground
{
    [Route("/playground/markalldown")]
    public class MarkAllDown : ComponentBase
    {
        /// <summary>
        /// Paths are kept in discovery order, with a directory's files before those of its
        /// subdirectories.
        /// </summary>
        private List<string> paths;
        private List<string> blackList;

        public MarkAllDown()
        {
            paths = new List<string>();
            // Entries are matched against the canonical form: relative to md/, with forward
            // slashes and no extension.
            blackList = [
                "help/about",
                "help/termsAndConditions",
                "help/settings/license"
            ];
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Tile>(0);
            builder.AddComponentParameter(1, "CssClass", "grs-1 gcs-1 gre-end gce-end");
            builder.AddComponentParameter(2, "Title", "Mark it all down");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(4, "div");
                content.AddAttribute(5, "class", "w-100 h-100 scrollable text-black markdownContainer");
                content.AddAttribute(6, "b-2iqjdvxjjp");
                content.AddMarkupContent(7, "<hr b-2iqjdvxjjp>");
                foreach (string path in paths)
                {
                    content.OpenElement(8, "h2");
                    content.AddAttribute(9, "style", "background:black;color:white;");
                    content.AddAttribute(10, "b-2iqjdvxjjp");
                    content.AddContent(11, path);
                    content.CloseElement();
                    content.AddMarkupContent(12, "    \n            ");
                    content.OpenElement(13, "div");
                    // Each document sits in its own newPage div between horizontal rules.
                    content.AddAttribute(14, "class", "newPage");
                    content.AddAttribute(15, "b-2iqjdvxjjp");
                    content.OpenComponent<MarkdownOutput>(16);
                    // MarkdownOutput receives the canonical path, not the file-system path.
                    content.AddComponentParameter(17, "FilePath", path);
                    content.CloseComponent();
                    content.CloseElement();
                    content.AddMarkupContent(18, "\n            <hr b-2iqjdvxjjp>");
                }
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // With a current directory of C:\src\App, rootdir is "C:/src". If there is no parent,
            // rootdir is empty and the target starts at "/BrameNia...".
            var rootdir = Directory.GetParent(Environment.CurrentDirectory)?.FullName?.Replace("\\","/") ?? "";
            string targetDirectory = rootdir + "/BrameNia.Tooling.SilentTools.BlazorApp/markdown/md/help/";
            ProcessDirectory(targetDirectory);

        }

        public void ProcessDirectory(string targetDirectory)
        {
            // Directory.GetFiles throws if the folder is missing, and that exception escapes
            // OnInitialized.
            string[] fileEntries = Directory.GetFiles(targetDirectory);
            foreach (string fileName in fileEntries)
                ProcessFile(fileName);

            string[] subdirectoryEntries = Directory.GetDirectories(targetDirectory);
            foreach (string subdirectory in subdirectoryEntries)
                ProcessDirectory(subdirectory);
        }


        public void ProcessFile(string path)
        {
            string splitter = "md/";
            // The cut happens after the first "md/" anywhere in the path, so
            // "…/markdown/md/help/about.md" becomes "help/about.md".
            string canonicalPath = path.Substring(path.IndexOf(splitter) + splitter.Length);
            // The last three characters are always dropped, so "help/about.md" becomes
            // "help/about".
            canonicalPath = canonicalPath.Substring(0, canonicalPath.Length - 3)   // remove .md extension
                                         .Replace("\\", "/");   // replace backslashes with slashes
            // Contains uses the default string equality, so a blacklist entry must match exactly,
            // including case.
            if (!blackList.Contains(canonicalPath)) paths.Add(canonicalPath);
        }
    }
}
