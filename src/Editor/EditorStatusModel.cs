using TalnoLor.Files;

namespace TalnoLor.Editor;

/// Everything the status strip needs to know, captured at one instant.
///
/// <para>A plain snapshot rather than a reference to the editor, so the model stays pure
/// and cheap to test. Building the strip is a <b>pure projection</b> of these inputs: no UI, no I/O,
/// no randomness, so it is safe to recompute whenever anything here changes.</para>
internal readonly record struct EditorStatusInputs(
    bool HasDocument,
    bool IsWelcome,
    EditorLanguage Language,
    SourceTextEncoding Encoding,
    bool EncodingDecodedExactly,
    NewlineStyle Newline,
    IndentationInfo Indentation,
    bool EditorInsertsSpaces,
    int EditorIndentWidth,
    string? ProjectName,
    string? TopModuleName,
    bool DocumentInProject,
    EditorDiagnosticScope DiagnosticScope,
    int ErrorCount,
    int WarningCount,
    bool AnalysisRunning,
    bool AnalysisEverRan,
    bool AnalysisFailed,
    bool AnalysisCancelled,
    long DocumentChangeCounter,
    long AnalyzedChangeCounter,
    EditorAnalysisSession? Session = null,
    bool IncludeOnlyFragment = false,
    int InfoCount = 0);

/// Builds the editor's status strip as a **pure projection** of an
/// <see cref="EditorStatusInputs"/> snapshot: no UI, no I/O, no randomness, and no
/// assumption about what changed, so it is safe to recompute whenever an input changes.
/// A complete snapshot yields a complete <see cref="EditorStatusInfo"/>.
internal static class EditorStatusModel
{
    /// Shown in place of a project when this document belongs to a project with no top
    /// module. Distinct from a blank, which would read as forgotten.
    public const string NoTopModule = "No top module";

    /// <summary>
    /// Returns Empty for no document or the Welcome page. Otherwise every field is filled.
    /// </summary>
    public static EditorStatusInfo Build(in EditorStatusInputs inputs)
    {
        if (!inputs.HasDocument || inputs.IsWelcome)
            return Empty;

        var state = ResolveAnalysisState(inputs);
        var analysis = DescribeAnalysis(state);
        // A session line, when there is one, replaces the plain analysis state. The tooltip below
        // prefers the session tooltip in the same way.
        if (DescribeSession(inputs.Session) is { } sessionLine)
            analysis = sessionLine;

        return new EditorStatusInfo(
            Language: EditorLanguageResolver.DisplayName(inputs.Language),
            LanguageTooltip: EditorLanguageResolver.CapabilityNote(inputs.Language),
            Encoding: DescribeEncoding(inputs),
            LineEndings: DescribeNewline(inputs.Newline),
            LineEndingsTooltip: NewlineTooltip(inputs.Newline),
            Indentation: inputs.Indentation.DisplayName,
            IndentationTooltip: IndentationTooltip(inputs),
            Project: DescribeProject(inputs),
            TopModule: DescribeTopModule(inputs),
            Diagnostics: DescribeDiagnostics(inputs, state),
            DiagnosticsTooltip: DiagnosticsTooltip(inputs, state),
            AnalysisState: analysis,
            AnalysisTooltip: SessionTooltip(inputs.Session) ?? AnalysisTooltip(inputs, state));
    }

    /// Nothing worth reporting: the Welcome page, or an editor with no document. Blanks
    /// are used rather than dashes, which would look broken rather than empty.
    public static EditorStatusInfo Empty => new(
        Language: "", LanguageTooltip: null, Encoding: "", LineEndings: "", LineEndingsTooltip: null,
        Indentation: "", IndentationTooltip: null, Project: "", TopModule: "",
        Diagnostics: "", DiagnosticsTooltip: null, AnalysisState: "", AnalysisTooltip: null);

    /// <summary>
    /// A document whose diagnostics came from the project it belongs to is "within" that
    /// project and says so. If the project has no top module, the text says that rather than
    /// pretending the file is unassigned.
    /// </summary>
    private static string DescribeProject(in EditorStatusInputs inputs) =>
        inputs.DocumentInProject && !string.IsNullOrWhiteSpace(inputs.ProjectName)
            ? inputs.ProjectName!
            : "";

    private static string DescribeTopModule(in EditorStatusInputs inputs)
    {
        // The top module is shown only when a project is shown, so both are blank together.
        if (DescribeProject(inputs).Length == 0) return "";
        return string.IsNullOrWhiteSpace(inputs.TopModuleName) ? NoTopModule : inputs.TopModuleName!;
    }

    /// <summary>
    /// Works out whether the diagnostics now being counted still describe this document.
    /// Order matters: a document that was never analyzed is <i>not analyzed</i> whatever its
    /// change counters say, and an in-progress analysis is not "out of date" just
    /// because a newer change may be queued behind it.
    /// </summary>
    public static EditorAnalysisState ResolveAnalysisState(in EditorStatusInputs inputs)
    {
        // Only languages with HDL structure support, plus VHDL, get an analysis state.
        if (!EditorLanguageResolver.SupportsHdlStructure(inputs.Language)
            && inputs.Language != EditorLanguage.Vhdl)
            return EditorAnalysisState.NotApplicable;

        // An include fragment has no real context of its own: its diagnostics come from the
        // enclosing unit. Reporting it as "Not analyzed" would be a lie, because this editor
        // never ran the tools and never will.
        if (inputs.IncludeOnlyFragment)
            return EditorAnalysisState.NotApplicable;

        // Running is checked first, so even a document's first check shows Analyzing rather than
        // Not analyzed.
        if (inputs.AnalysisRunning) return EditorAnalysisState.Analyzing;
        if (!inputs.AnalysisEverRan) return EditorAnalysisState.NotAnalyzed;
        // Failed and Cancelled are checked before the counters, so such a run never reads as
        // current or stale.
        if (inputs.AnalysisFailed) return EditorAnalysisState.Failed;
        if (inputs.AnalysisCancelled) return EditorAnalysisState.Cancelled;
        // Only exact equality counts as current. For example, document counter 7 against analyzed
        // counter 5 is stale.
        return inputs.DocumentChangeCounter == inputs.AnalyzedChangeCounter
            ? EditorAnalysisState.Current
            : EditorAnalysisState.Stale;
    }

    /// A running session reports its progress; one that was cancelled or failed says so,
    /// noting that the last result is still on screen. Otherwise there is nothing to add.
    private static string? DescribeSession(EditorAnalysisSession? session)
    {
        // With no session there is nothing to add, and the analysis state text stands.
        if (session is not { } s) return null;
        if (s.Running)
        {
            // A pending cancellation overrides the progress text.
            if (s.CancellationRequested) return $"{s.ScopeLabel}: cancelling…";
            // "3 of 12 files" appears only when both counts are known. Otherwise the stage label
            // is shown.
            return s.CurrentItem is { } n && s.TotalItems is { } total
                ? $"{s.ScopeLabel}: {n} of {total} files"
                : $"{s.ScopeLabel}: {s.StageLabel}";
        }

        // A session that ended in any other way leaves the analysis state text in place.
        return s.Ending switch
        {
            EditorSessionEnding.Cancelled => $"{s.ScopeLabel} cancelled. Previous results retained.",
            EditorSessionEnding.Failed => $"{s.ScopeLabel} failed. Previous results retained.",
            _ => null
        };
    }

    private static string? SessionTooltip(EditorAnalysisSession? session)
    {
        if (session is not { } s) return null;
        if (s.Running)
        {
            return s.CancellationRequested
                ? "Cancellation was requested. The check stops at its next cancellation point; "
                  + "nothing it produced will be published."
                : $"A {s.ScopeLabel.ToLowerInvariant()} is running. Current stage: {s.StageLabel}.";
        }
        return s.Ending switch
        {
            EditorSessionEnding.Cancelled =>
                "The last check was cancelled, so it published nothing. The diagnostics shown "
                + "are still those of the last check that completed.",
            EditorSessionEnding.Failed =>
                "The last check failed, so it published nothing. The diagnostics shown "
                + "are still those of the last check that completed.",
            _ => null
        };
    }

    private static string DescribeAnalysis(EditorAnalysisState state) => state switch
    {
        EditorAnalysisState.Analyzing => "Analyzing…",
        EditorAnalysisState.Current => "Analysis: current",
        EditorAnalysisState.Stale => "Analysis: stale",
        EditorAnalysisState.Failed => "Analysis: failed",
        EditorAnalysisState.Cancelled => "Analysis: cancelled",
        EditorAnalysisState.NotApplicable => "No analysis",
        _ => "Not analyzed"
    };

    private static string AnalysisTooltip(in EditorStatusInputs inputs, EditorAnalysisState state) =>
        state switch
        {
            EditorAnalysisState.NotApplicable when inputs.IncludeOnlyFragment =>
                "No project source is known to include this file. An include fragment is analyzed inside "
                + "each project source that `includes it (Check Project); it is not checked on its own.",
            EditorAnalysisState.NotApplicable =>
                "RTLStation applies no HDL analysis to this file type.",
            EditorAnalysisState.Analyzing =>
                "A syntax check is running for this file.",
            EditorAnalysisState.Current =>
                "The diagnostics shown were produced from the document as it currently stands.",
            EditorAnalysisState.Stale =>
                "The document has changed since these diagnostics were produced. "
                + "Run Check File (F7) to refresh them.",
            EditorAnalysisState.Failed =>
                "The last analysis did not complete. The diagnostics shown may be incomplete.",
            EditorAnalysisState.Cancelled =>
                "The last analysis was superseded before it finished.",
            _ => "This file has not been analyzed yet. Run Check File (F7)."
        };

    private static string DescribeDiagnostics(in EditorStatusInputs inputs, EditorAnalysisState state)
    {
        // "No problems reported" is only a claim once the diagnostics scope has actually been
        // analysed; otherwise it would read as a green sign off a file that was never
        // checked.
        if (inputs.DiagnosticScope == EditorDiagnosticScope.None
            || state is EditorAnalysisState.NotAnalyzed or EditorAnalysisState.NotApplicable)
            return "";

        // Every scope other than ActiveProject reads as "File".
        string scope = inputs.DiagnosticScope == EditorDiagnosticScope.ActiveProject ? "Project" : "File";
        // For example, "File: 1 error, 0 warnings". Info appears only when its count is positive,
        // and it is never pluralised.
        return $"{scope}: {inputs.ErrorCount} error{Plural(inputs.ErrorCount)}, "
               + $"{inputs.WarningCount} warning{Plural(inputs.WarningCount)}"
               + (inputs.InfoCount > 0 ? $", {inputs.InfoCount} info" : "");
    }

    private static string? DiagnosticsTooltip(in EditorStatusInputs inputs, EditorAnalysisState state)
    {
        // Unlike the count text, the tooltip is given even when the scope was not analyzed. It is
        // left out only for scope None.
        if (inputs.DiagnosticScope == EditorDiagnosticScope.None) return null;

        string scope = inputs.DiagnosticScope == EditorDiagnosticScope.ActiveProject
            ? "the active project" : "this file";
        // The stale note is added only for Stale.
        string stale = state == EditorAnalysisState.Stale
            ? " These counts describe an earlier version of the document." : "";

        return $"Errors and warnings currently reported for {scope}, after ignored diagnostics "
               + $"are removed.{stale}";
    }

    /// <summary>
    /// Zero takes the plural, as in "0 errors".
    /// </summary>
    private static string Plural(int count) => count == 1 ? "" : "s";

    /// A file whose bytes did not decode exactly in its encoding is flagged as carrying
    /// damaged characters.
    private static string DescribeEncoding(in EditorStatusInputs inputs) =>
        inputs.EncodingDecodedExactly
            ? inputs.Encoding.DisplayName
            : $"{inputs.Encoding.DisplayName} - damaged characters";

    private static string DescribeNewline(NewlineStyle newline) => newline switch
    {
        NewlineStyle.CrLf => "CRLF",
        NewlineStyle.Lf => "LF",
        NewlineStyle.Cr => "CR",
        NewlineStyle.Mixed => "Mixed line endings",
        _ => "No line endings"
    };

    private static string NewlineTooltip(NewlineStyle newline) => newline switch
    {
        NewlineStyle.Mixed =>
            "This file contains more than one line-ending style. "
            + "RTLStation preserves them exactly as they are and never normalizes them on save.",

        NewlineStyle.None =>
            "This file contains no line breaks.",

        _ =>
            "RTLStation writes this file back with the line endings it arrived with."
    };

    private static string IndentationTooltip(in EditorStatusInputs inputs)
    {
        // This comes from the editor's settings, not from the detected indentation of the
        // document.
        string pressTab = inputs.EditorInsertsSpaces
            ? $"{inputs.EditorIndentWidth} spaces"
            : "a tab";

        string evidence = inputs.Indentation.Kind switch
        {
            IndentationKind.Tabs => "This document is indented with tabs.",
            IndentationKind.Spaces => inputs.Indentation.Width <= 0
                ? "This document is indented with spaces."
                : $"This document is indented with {inputs.Indentation.Width} spaces.",
            IndentationKind.Mixed => "This document mixes tabs and spaces for indentation.",
            _ => "There is not enough indented text to detect this document's style."
        };

        return $"{evidence} Pressing Tab inserts {pressTab}. "
               + "RTLStation does not convert indentation.";
    }
}
