using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TalnoLor.Inspector;

namespace TalnoLor.Refactoring
{
    /// <summary>One modelled occurrence, laid out for the grid: where it is and the exact character
    /// range the rename replaces. The old name sits between Prefix and Suffix.</summary>
    internal sealed record RenamePreviewSiteRow(
        RenameSite Site,
        string LineLabel,
        string CategoryWord,
        string Prefix,
        string OldText,
        string NewText,
        string Suffix) : RenamePreviewRow
    {
        /// <summary>Left-pane grouping key. Reads through to the site rather than holding its own copy.</summary>
        public string Category => Site.Category.ToString();

        /// <summary>The kind label, followed by the occurrence's annotation when it has one.</summary>
        public string Detail => Site.Annotation.Length > 0
                                ? Site.KindLabel + " · " + Site.Annotation
                                : Site.KindLabel;
    }

    /// <summary>A documented limit, surfaced before commit rather than discovered as a build error.
    /// LocationText is empty when the limit is project-wide rather than at one occurrence.</summary>
    internal sealed record RenamePreviewBlockerRow(
        RenameBlocker Blocker,
        string LocationText) : RenamePreviewRow
    {
        public string Reason => Blocker.Reason;

        public bool HasLocation => Blocker.HasLocation;
    }

    /// <summary>Turns the resolved graph into grid rows, and states the edit in words. Everything here
    /// is a pure function of the analysis, so the dialog only ever displays what was proven.</summary>
    internal static class RenamePreviewRows
    {
        public static IReadOnlyList<RenamePreviewRow> Build(RenameAnalysis analysis, string newName)
        {
            List<RenamePreviewRow> rows = [];

            // Blockers are added first, so they sit above every file group in the grid.
            foreach (RenameBlocker blocker in analysis.Blockers)
            {
                rows.Add(new RenamePreviewBlockerRow(blocker,
                    LocationText: blocker.HasLocation
                        ? string.Create(CultureInfo.InvariantCulture, $"{FileName(blocker.FilePath)}:{blocker.Line}")
                        : string.Empty));
            }

            foreach (RenameFileSites file in analysis.Files)
            {
                bool declaring = RtlProjectFilePolicy.AreSameFile(file.FilePath, analysis.Target.DeclaringFile);
                rows.Add(new RenamePreviewGroupRow(file.FilePath, FileName(file.FilePath),
                                                   file.Sites.Count, declaring));

                foreach (RenameSite site in file.Sites)
                {
                    string line = site.LineText;
                    // Column and length are clamped to the line, so slicing never throws. E.g. a
                    // 10-character line, column 8, length 5: before 8, after 10, two characters
                    // shown as old text.
                    int before = Math.Clamp(site.ColumnInLine, 0, line.Length);
                    int after = Math.Clamp(before + site.Length, before, line.Length);
                    rows.Add(new RenamePreviewSiteRow(
                        site,
                        LineLabel: string.Create(CultureInfo.InvariantCulture, $"{site.Line}"),
                        CategoryWord: CategoryWord(site),
                        Prefix: line[..before].TrimStart(),
                        OldText: line[before..after],
                        NewText: newName.Length > 0 ? newName : "?",
                        Suffix: line[after..]));
                }
            }

            return rows;
        }

        /// <summary>How many occurrences the model found — the dialog leads with this so a reviewer
        /// knows the resolved set before reading a single row. A blocked plan still found these,
        /// it just will not write them.</summary>
        public static string Summary(RenameAnalysis analysis)
        {
            // E.g. "1 file, 3 occurrences".
            int files = analysis.FileCount;
            int sites = analysis.SiteCount;
            string found = string.Create(CultureInfo.InvariantCulture,
                $"{files} {(files == 1 ? "file" : "files")}, {sites} {(sites == 1 ? "occurrence" : "occurrences")}");

            if (!analysis.IsBlocked)
            {
                return found;
            }

            // E.g. "Cannot rename: 2 occurrences the analysis cannot account for. 1 file, 3
            // occurrences verified."
            int blockers = analysis.Blockers.Count;
            return string.Create(CultureInfo.InvariantCulture,
                $"Cannot rename: {blockers} {(blockers == 1 ? "occurrence" : "occurrences")} the analysis cannot account for. {found} verified.");
        }

        /// <summary>The category chip — the same vocabulary the Inspector uses; any other category
        /// is worded from the model's own kind label (Instantiation, Override, Reference).</summary>
        public static string CategoryWord(RenameSite site) => site.Category switch
        {
            InspectorReferenceCategory.Declaration => "Declaration",
            InspectorReferenceCategory.Write => "Write",
            InspectorReferenceCategory.Read => "Read",
            InspectorReferenceCategory.Connection => "Connection",
            _ => site.KindLabel == "Instantiation" ? "Instantiation"
               : site.KindLabel == "Parameter override" ? "Override"
               : "Reference",
        };

        /// <summary>
        /// Same fallback as the validator: the full path when no file name can be taken from it.
        /// </summary>
        private static string FileName(string path)
        {
            try
            {
                string name = Path.GetFileName(path);
                return name is { Length: > 0 } ? name : path;
            }
            catch (ArgumentException)
            {
                return path;
            }
        }
    }
}
