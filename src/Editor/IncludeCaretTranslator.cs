using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.Editor
{
    /// <summary>The include-context translation helpers: mapping a fragment line to an expanded line,
    /// recovering a project line from an expanded line, and the macro versions visible in scope at a point.</summary>
    internal static class IncludeCaretTranslator
    {
        /// <summary>The expanded line of <paramref name="originalLine"/> within the include instance of the fragment
        /// (the instance's fragment-mapped lines, nearest original line wins), or null when that line is not in the
        /// included expansion.</summary>
        public static int? FragmentLineToExpanded(HdlSourceMap map, HdlIncludeInstance instance, int originalLine)
        {
            // The instance path is normalised once here instead of on every mapping comparison.
            string fragment = FullPath(instance.ResolvedFilePath);
            return Translate(map, originalLine, instance.FirstExpandedLine, instance.LastExpandedLine,
                m => m.IsFromInclude && SamePath(m.OriginalFilePath, fragment));
        }

        /// <summary>The expanded line of a root line outside any include instance, or null when the line is inside one.</summary>
        public static int? RootLineToExpanded(HdlSourceMap map, int originalLine)
            => Translate(map, originalLine, 1, map.Count, m => !m.IsFromInclude);

        private static int? Translate(HdlSourceMap map, int originalLine, int first, int last,
                                      Func<HdlPreprocessedLineMapping, bool> belongs)
        {
            IReadOnlyList<HdlPreprocessedLineMapping> lines = map.Lines;
            // Original and expanded lines are 1-based, so a line below 1 cannot match anything.
            if (lines.Count == 0 || originalLine < 1) return null;
            // Clamps the requested range to the map; expanded line e is read from index e - 1.
            first = Math.Max(1, first);
            last = Math.Min(lines.Count, last);
            int? result = null;
            int bestOriginal = int.MinValue;
            for (int e = first; e <= last; e++)
            {
                HdlPreprocessedLineMapping mapping = lines[e - 1];
                if (!belongs(mapping)) continue;
                // The nearest original line at or before the project line (interpolates for unmapped lines).
                if (mapping.OriginalLine <= originalLine && mapping.OriginalLine > bestOriginal)
                {
                    bestOriginal = mapping.OriginalLine;
                    result = e;
                    // An exact match ends the search. Otherwise the greatest original line below
                    // the target wins. For example, with mapped originals 3, 7 and 10 and a target
                    // of 8, the result is the expanded line of 7.
                    if (bestOriginal == originalLine) break;
                }
            }
            return result;
        }

        /// <summary>The macros in effect at <paramref name="expandedLine"/>: the events applied before that line of the
        /// expansion, in event order, with define/undef/undefineall semantics.</summary>
        public static IReadOnlyList<HdlMacroDefinition> MacrosVisibleAt(IReadOnlyList<HdlMacroEvent> events, int expandedLine)
        {
            if (events.Count == 0) return Array.Empty<HdlMacroDefinition>();
            var table = new Dictionary<string, HdlMacroDefinition>(StringComparer.Ordinal);
            foreach (HdlMacroEvent e in events)
            {
                // Events are read as ordered by AfterExpandedLine. An event at or after the
                // requested line is not applied, and neither is anything following it.
                if (e.AfterExpandedLine >= expandedLine) break;
                switch (e.Kind)
                {
                    case HdlMacroEventKind.Define:
                        // A define without a definition leaves the table unchanged.
                        if (e.Definition != null) table[e.Name] = e.Definition;
                        break;
                    case HdlMacroEventKind.Undef:
                        table.Remove(e.Name);
                        break;
                    case HdlMacroEventKind.UndefineAll:
                        table.Clear();
                        break;
                }
            }
            // Sorted by name for a stable order regardless of event order.
            return table.Values.OrderBy(d => d.Name, StringComparer.Ordinal).ToList();
        }

        internal static string FullPath(string path)
        {
            // GetFullPath throws on malformed paths. In that case the raw path is compared as
            // given.
            try { return Path.GetFullPath(path); }
            catch (Exception) { return path; }
        }

        /// <summary>
        /// Paths compare case-insensitively after normalisation.
        /// </summary>
        internal static bool SamePath(string a, string b)
            => string.Equals(FullPath(a), FullPath(b), StringComparison.OrdinalIgnoreCase);
    }
}
