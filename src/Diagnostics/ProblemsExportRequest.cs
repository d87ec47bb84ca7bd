using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalnoLor.Diagnostics;

/// <summary>
/// One diagnostic export as the user chose it: which diagnostics (the visible results or the
/// complete session, with or without ignored ones), in which format, sorted and stamped.
/// </summary>
internal sealed record ProblemsExportRequest(
    ProblemsSessionInfo Session,
    IReadOnlyList<ProblemsDiagnosticItem> Items,
    ProblemsTab ActiveTab,
    DiagnosticExportSource Source,
    DiagnosticExportFormat Format,
    bool IncludeIgnored,
    DateTimeOffset ExportedAtUtc)
{
    public bool HasItems => Items.Count > 0;

    /// <summary>
    /// A new list is built on every read.
    /// </summary>
    public IReadOnlyList<HdlSyntaxError> Diagnostics => Items.Select(i => i.Diagnostic).ToList();

    /// <summary>Identities of the exported diagnostics that are ignored, so the exporters can mark them.</summary>
    public IReadOnlySet<string> IgnoredIdentities
        => Items.Where(i => i.IsIgnored).Select(i => i.Identity).ToHashSet(StringComparer.Ordinal);

    public static ProblemsExportRequest Resolve(
        ProblemsWorkspaceSnapshot snapshot,
        IReadOnlyList<ProblemsDiagnosticItem> visibleItems,
        ProblemsTab activeTab,
        DiagnosticExportSource source,
        DiagnosticExportFormat format,
        bool includeIgnored,
        ProblemsSortMode sortMode,
        DateTimeOffset nowUtc)
    {
        // Visible results are exported as shown, whatever includeIgnored says. The whole session
        // takes AllItems or ActiveItems by that flag.
        IEnumerable<ProblemsDiagnosticItem> chosen = source == DiagnosticExportSource.VisibleResults
            ? visibleItems
            : includeIgnored ? snapshot.AllItems : snapshot.ActiveItems;

        // The items are copied before sorting so neither the snapshot lists nor the caller's
        // visible list are reordered.
        var items = chosen.ToList();
        items.Sort(ProblemsSortComparers.For(sortMode));
        // The sort mode is not kept on the request; only the resulting order is.
        return new ProblemsExportRequest(snapshot.Session, items, activeTab, source, format, includeIgnored, nowUtc);
    }

    /// <summary>The session header the exporters write.</summary>
    public HdlDiagnosticExportContext BuildContext() => new()
    {
        AnalysisScope = Session.ScopeLabel,
        SessionId = Session.SessionId,
        SessionState = Session.StateLabel,
        IsStale = Session.IsStale,
        ProjectName = Session.ExportProjectName,
        TargetDisplayName = Session.TargetDisplayName,
        ExportMode = Source.ToString(),
        VisibleTab = ActiveTab.ToString(),
        IncludeIgnored = IncludeIgnored || Items.Any(i => i.IsIgnored),
        TotalCount = Items.Count,
        ErrorCount = Items.Count(i => i.Severity == HdlDiagnosticSeverity.Error),
        WarningCount = Items.Count(i => i.Severity == HdlDiagnosticSeverity.Warning),
        InfoCount = Items.Count(i => i.Severity == HdlDiagnosticSeverity.Info),
        IgnoredCount = Items.Count(i => i.IsIgnored),
        ExportedAtUtc = ExportedAtUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
    };
}
