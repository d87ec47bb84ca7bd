using System;
using System.Collections.Generic;
using System.Globalization;
using TalnoLor.Constraints;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Inspector;

/// <summary>
/// Builds the "Constraints" Symbol section: every physical-design command
/// that names a port of the inspected top module, each row carrying its exact
/// source location. Absence (including an empty section) is never asserted
/// unless the constraint index can prove it.
/// </summary>
internal static class InspectorConstraintProjection
{
    internal const string SectionHeader = "Constraints";
    internal const int MaxRows = 50;
    internal const string NoConstraintsText = "No constraint file in this project refers to this port.";
    internal const string NotATopPortText = "Constraint files address top-level ports. This symbol is not one of the top module's ports.";

    /// <summary>
    /// Returns null when there are no constraint files, when the index cannot
    /// prove absence, or when the symbol name is empty. A symbol that is not
    /// a top-level port yields null, unless <paramref name="kind"/> is
    /// <see cref="HdlSymbolKind.Port"/>, in which case a notice row says so.
    /// A top-level port with no usages gets the "no constraint refers to this
    /// port" notice.
    /// </summary>
    public static InspectorSection? Build(ConstraintDesignIndex? index, string symbolName, HdlSymbolKind kind)
    {
        // Each of these guards returns null before any notice row can be built, so no absence is
        // ever shown when it is unproven.
        if (index is null || !index.HasConstraintFiles)
            return null;
        if (!index.CanProvePortAbsence)
            return null;
        if (symbolName.Length == 0)
            return null;
        // The "not a top port" notice is only for port symbols. Other symbol kinds simply get no
        // section.
        if (!index.FindPort(symbolName).HasValue)
        {
            return kind == HdlSymbolKind.Port
                ? new InspectorSection(SectionHeader, new[] { InspectorRow.Notice(NotATopPortText) })
                : null;
        }
        var usages = index.UsagesFor(symbolName);
        if (usages.Count == 0)
            return new InspectorSection(SectionHeader, new[] { InspectorRow.Notice(NoConstraintsText) });
        // The extra slot leaves room for the overflow notice.
        var rows = new List<InspectorRow>(usages.Count + 1);
        var shown = 0;
        foreach (var usage in usages)
        {
            if (shown == MaxRows)
                break;
            rows.Add(InspectorRow.LinkTo(LabelFor(usage), new InspectorSourceLink(usage.FilePath, usage.Span.Line, usage.Span.Column, IsCrossFile: true)));
            shown++;
        }
        // For example, 57 usages give 50 link rows plus "Showing the first 50; 7 more are not
        // listed."
        if (usages.Count > shown)
            rows.Add(InspectorRow.Notice(string.Create(CultureInfo.InvariantCulture, $"Showing the first {shown}; {usages.Count - shown} more are not listed.")));
        return new InspectorSection(SectionHeader, rows);
    }

    private static string LabelFor(ConstraintPortUsage usage)
    {
        if (usage.IsPinAssignment)
        {
            var pinLabel = usage.DisplayName + " -> pin " + usage.PackagePin;
            // The IO standard is appended only when it is non-empty.
            return usage.IoStandard is { Length: > 0 } standard ? pinLabel + " (" + standard + ")" : pinLabel;
        }
        return usage.Summary.Length > 0 ? usage.Command + " (" + usage.Summary + ")" : usage.Command;
    }
}
