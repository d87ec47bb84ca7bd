using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TalnoLor.Project;

namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>
/// Static HDL preprocessor. Produces a sanitized, line-preserving output
/// together with a source map, diagnostics and the final macro and
/// conditional state.
///
/// Line invariant: every input line yields exactly one output line. A line that
/// becomes empty still emits an empty output line. Included-file content is
/// expanded inline.
///
/// Handles nested <c>`include</c> with cycle protection and depth limits,
/// function-like and object-like <c>`define</c> (including default and variadic
/// parameters), <c>`ifdef/`ifndef/`elsif/`else/`endif</c> nesting,
/// <c>`timescale</c>/<c>`default_nettype</c> validation, translate_off/on
/// regions, protected envelopes and a set of record-only directives.
/// </summary>
internal static class HdlPreprocessor
{
    /// <summary>
    /// The root file is depth 0. An `include is refused once the including file is at depth 32, so
    /// at most 32 nested levels of included files appear below the root.
    /// </summary>
    private const int MaxIncludeDepth = 32;
    /// <summary>
    /// Counted in entries of the visiting chain. When a new entry would take the chain past 64,
    /// that expansion becomes empty text.
    /// </summary>
    private const int MaxMacroExpansionDepth = 64;

    /// <summary>
    /// Upper bound, in characters, on the total text produced by macro
    /// expansion and included files while preprocessing one root file. A
    /// well-behaved macro expands into at most a few times its own size, so
    /// this only stops inputs that genuinely cannot be expanded safely - for
    /// example deeply-nested macros whose every level doubles the last.
    /// </summary>
    internal const long MaxMacroExpansionOutputChars = 8_000_000;

    /// <summary>Directives the preprocessor interprets itself.</summary>
    private static readonly HashSet<string> DirectiveKeywords = new(StringComparer.Ordinal)
    {
        "define", "undef", "include",
        "ifdef", "ifndef", "elsif", "else", "endif",
        "timescale", "default_nettype",
    };

    /// <summary>
    /// Other recognized compiler directives. They are recorded (and a few
    /// update local state) but are not otherwise interpreted.
    /// </summary>
    private static readonly HashSet<string> ReservedDirectives = new(StringComparer.Ordinal)
    {
        "celldefine", "endcelldefine", "resetall", "undefineall", "line",
        "begin_keywords", "end_keywords",
        "unconnected_drive", "nounconnected_drive",
        "pragma", "default_decay_time", "default_trireg_strength",
        "delay_mode_distributed", "delay_mode_path", "delay_mode_unit", "delay_mode_zero",
        "protect", "endprotect", "uselib",
        "__FILE__", "__LINE__",
        // Tracked as Protected provenance; erased from semantic output the
        // way other record-only directives are.
        "protected", "endprotected",
    };

    /// <summary>
    /// Directive names the preprocessor may emit as a preprocessor-owned
    /// host command (a parser instruction, not analysed source): the
    /// conditional and macro directives plus the reserved set above.
    /// </summary>
    internal static IReadOnlyList<string> KnownDirectiveNames =>
        DirectiveKeywords.Concat(ReservedDirectives)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Only these names send a line to HandleDirective. Any other backtick word is treated as a
    /// macro reference.
    /// </summary>
    private static bool IsDirectiveWord(string name) =>
        DirectiveKeywords.Contains(name) || ReservedDirectives.Contains(name);

    /// <summary>Values accepted by <c>`default_nettype</c>.</summary>
    private static readonly HashSet<string> ValidNetTypes = new(StringComparer.Ordinal)
    {
        "wire", "tri", "tri0", "tri1", "wand", "triand", "wor", "trior", "trireg", "uwire", "none",
    };

    /// <summary>
    /// Runs the preprocessor over the supplied raw HDL text.
    ///
    /// <paramref name="source"/> is the saved or live text of <paramref name="filePath"/>.
    /// Include resolution uses <paramref name="filePath"/>'s directory first, then
    /// <paramref name="includeDirectories"/> in order, then <paramref name="projectRootDirectory"/>.
    /// Cancellation throws <see cref="OperationCanceledException"/> from per-line checkpoints.
    ///
    /// <paramref name="includeTextOverrides"/>: include-resolution keys to
    /// normalized text, for unsaved-root editor analysis. Matched by full path
    /// before disk loading, joining the same include-stack and macro state the
    /// on-disk file would reach; nested includes resolve from disk as usual.
    /// </summary>
    public static HdlPreprocessResult Process(
        string source,
        bool isSystemVerilog,
        string? filePath = null,
        string? projectRootDirectory = null,
        IReadOnlyList<string>? includeDirectories = null,
        CancellationToken cancellationToken = default,
        IReadOnlyList<string>? projectMemberDirectories = null,
        IReadOnlyDictionary<string, string>? includeTextOverrides = null,
        IHdlIncludeTextSource? includeTextSource = null)
    {
        // With no file path, currentDir is empty. The including-file directory is then never
        // searched, because empty search directories are skipped.
        var filePathOrEmpty = filePath ?? "";
        var currentDir = filePathOrEmpty is { Length: > 0 }
            ? Path.GetDirectoryName(filePathOrEmpty) ?? ""
            : "";

        // Allowed roots are built once from the root file's directory. Every nested include is
        // checked against these same roots, not against roots rebuilt for its own folder.
        var ctx = new PreprocessContext
        {
            ProjectRootDirectory = projectRootDirectory,
            IncludeDirectories = includeDirectories ?? Array.Empty<string>(),
            CancellationToken = cancellationToken,
            AllowedIncludeRoots = TalnoLor.Project.ProjectSourceAccess
                .BuildAllowedIncludeRoots(projectRootDirectory, includeDirectories, currentDir,
                    projectMemberDirectories),
            IncludeTextOverrides = NormalizeOverrides(includeTextOverrides),
            IncludeTextSource = includeTextSource,
            ResolutionKeyPrefix = currentDir + "\n"
        };
        // The root goes into OpenFiles, so a header that includes the root back is reported as a
        // cycle. Unnamed source has no entry.
        if (filePathOrEmpty.Length > 0) ctx.OpenFiles.Add(NormalizePath(filePathOrEmpty));
        // The chain starts with one entry. InsideInclude is true only while it holds more than
        // one.
        ctx.IncludeChain.Add(filePathOrEmpty.Length > 0 ? Path.GetFileName(filePathOrEmpty) : "<source>");

        // A null source is processed as a single empty line.
        ProcessFile(source ?? "", filePathOrEmpty, currentDir, ctx, includeDepth: 0);

        // Per-line checks fire only every 256 lines, so cancellation is checked once more before
        // results are built.
        cancellationToken.ThrowIfCancellationRequested();

        // Translate and protected state live on the context and cross include boundaries. So they
        // are reported unterminated only once, at the point where they opened, after all files are
        // done.
        if (ctx.InsideTranslateOff)
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.UnterminatedTranslateOff,
                PreprocessorSeverity.Error,
                "'translate_off' is missing a matching 'translate_on'.",
                ctx.TranslateOffStartLine, file: ctx.TranslateOffStartFile);

        if (ctx.InsideProtected)
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.UnterminatedProtectedRegion,
                PreprocessorSeverity.Warning,
                "'`pragma protect begin_protected' is missing a matching 'end_protected'; the rest of the file was treated as protected content.",
                ctx.ProtectedStartLine, file: ctx.ProtectedStartFile);

        if (ctx.Output.Count == 0)
        {
            // Preserve at least one line so downstream line numbering stays valid.
            // Always a source origin - an empty input file has nothing upstream.
            EmitLine(ctx, "", filePathOrEmpty, originalLine: 1, isFromInclude: false);
        }

        // Joined without a trailing newline. Output line k (0-based) is described by source map
        // entry k.
        var preprocessedSource = string.Join("\n", ctx.Output);
        var stateSummary = new HdlConditionalStateSummary(ctx.MaxNestingDepth, ctx.UnterminatedIfDirectiveLines);

        return new HdlPreprocessResult(
            preprocessedText: preprocessedSource,
            sourceMap: ctx.SourceMap,
            diagnostics: ctx.Diagnostics,
            macros: ctx.Macros,
            conditionals: stateSummary,
            includes: ctx.Includes,
            unresolvedIncludes: ctx.UnresolvedIncludes,
            activeTimescale: ctx.ActiveTimescale,
            activeDefaultNettype: ctx.ActiveDefaultNettype,
            translateOffRegions: ctx.TranslateOffRegions,
            casePragmas: ctx.CasePragmas,
            directives: ctx.Directives,
            includeInstances: ctx.IncludeInstances,
            macroEvents: ctx.MacroEvents,
            macroUsages: ctx.MacroUsages,
            protectedRegions: ctx.ProtectedRegions);
    }

    /// <summary>
    /// Normalizes override keys to full paths once per run, so lookups use
    /// one canonical spelling regardless of how an include site writes the
    /// path. Malformed keys are dropped rather than failing analysis.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? NormalizeOverrides(
        IReadOnlyDictionary<string, string>? overrides)
    {
        // Null rather than an empty map, so TryGetIncludeOverride can stop at once.
        if (overrides == null || overrides.Count == 0) return null;

        // Keys that differ only in case collapse into one entry, and the one written last wins.
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, text) in overrides)
        {
            // Entries with an empty key or null text are dropped. They could never be matched, or
            // would replace a file with nothing.
            if (string.IsNullOrEmpty(key) || text == null) continue;
            try
            {
                normalized[Path.GetFullPath(key)] = text;
            }
            catch (Exception)
            {
                // An unrepresentable path simply never matches a resolved one.
            }
        }

        return normalized.Count > 0 ? normalized : null;
    }

    /// <summary>Looks up an in-memory replacement for a resolved include.</summary>
    private static bool TryGetIncludeOverride(PreprocessContext ctx, string resolved, out string text)
    {
        text = "";
        if (ctx.IncludeTextOverrides == null) return false;
        string full;
        // The same GetFullPath normalization as the keys, so "inc/../a.vh" and "a.vh" meet at the
        // same full path.
        try { full = Path.GetFullPath(resolved); }
        catch (Exception) { return false; }

        return ctx.IncludeTextOverrides.TryGetValue(full, out text!);
    }

    // ------------------------------------------------------------------
    // Per-file processing
    // ------------------------------------------------------------------

    private static void ProcessFile(string source, string filePath, string currentDir,
        PreprocessContext ctx, int includeDepth)
    {
        // Frames opened by an including file sit below this depth. Only frames opened in this file
        // are closed and reported when it ends.
        var initialDepth = ctx.ConditionalStack.Count;

        // "\r\n" is folded before lone '\r', so a CRLF counts as one break. A trailing newline
        // yields a final empty line: "a\n" has two lines.
        var rawLines = source.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        var lineCount = rawLines.Length;
        var insideBlockComment = false;
        var i = 0;
        while (i < lineCount)
        {
            if ((i & 0xFF) == 0) ctx.CancellationToken.ThrowIfCancellationRequested();
            var lineNumber = i + 1;
            var line = rawLines[i];

            // A protected source envelope: content between `pragma protect
            // begin_protected (or `protected) and the first `pragma protect
            // end_protected (or an `endprotected), even when it crosses
            // `include boundaries. Protected content is opaque to this
            // analysis: no nested `include, expansion or diagnostics, and it
            // never reaches the parser - only the protected region record.
            if (ctx.InsideProtected)
            {
                // Protected lines skip comment scanning, so comment openers inside protected
                // content never affect insideBlockComment. The closing line is blanked and counted
                // as the region's last line.
                if (IsProtectPragma(line, "end_protected") ||
                    line.TrimStart().StartsWith("`endprotected", StringComparison.Ordinal))
                {
                    // The start may lie in another file, because a region can open in an includer
                    // and close in an include, or the reverse. The end line is always in the
                    // current file.
                    ctx.ProtectedRegions.Add(new HdlProtectedRegion(
                        ctx.ProtectedStartFile, ctx.ProtectedStartLine, lineNumber));
                    ctx.InsideProtected = false;
                }
                EmitLine(ctx, "", filePath, lineNumber, isFromInclude: includeDepth > 0);
                i++;
                continue;
            }

            // Captured before ScanLine updates the flag, so this line's own starting state decides
            // how it is treated.
            var wasInsideBlockComment = insideBlockComment;
            var tokenStarts = ScanLine(line, ref insideBlockComment);

            // Lines that start inside a block comment pass through unchanged
            // when the branch is active, and are blanked otherwise.
            if (wasInsideBlockComment)
            {
                var condActive = ctx.ConditionalStack.Count == 0 || ctx.ConditionalStack[^1].CurrentBranchActive;
                EmitLine(ctx, condActive && !ctx.InsideTranslateOff ? line : "", filePath, lineNumber, isFromInclude: includeDepth > 0);
                i++;
                continue;
            }

            // Start of the line's first comment, if any. Translate and case
            // pragmas are only recognized inside comments.
            int? lineCommentStart = tokenStarts.LineCommentStart;

            // Pragmas inside translate regions are still recognized so a
            // region can be closed from within it.
            if (lineCommentStart.HasValue)
            {
                // Both markers are searched from the first comment to the end of the line. Inside
                // a region translate_on is tested first, outside it translate_off.
                bool hasTranslateOff = LineContainsTranslatePragma(line, lineCommentStart.Value, "translate_off");
                bool hasTranslateOn = LineContainsTranslatePragma(line, lineCommentStart.Value, "translate_on");

                if (ctx.InsideTranslateOff)
                {
                    if (hasTranslateOn)
                    {
                        ctx.TranslateOffRegions.Add(new HdlTranslateOffRegion(
                            ctx.TranslateOffStartFile,
                            ctx.TranslateOffStartLine,
                            lineNumber));
                        ctx.InsideTranslateOff = false;
                    }
                    else if (hasTranslateOff)
                        AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.NestedTranslateOff,
                            PreprocessorSeverity.Error,
                            "Nested 'translate_off' is not supported; the existing ignored region " +
                            "continues unchanged (only the next 'translate_on' closes it).",
                            lineNumber, filePath);
                    EmitLine(ctx, "", filePath, lineNumber, isFromInclude: includeDepth > 0);
                    i++;
                    continue;
                }

                // The opening line is blanked whole, including any code before its comment.
                if (hasTranslateOff)
                {
                    ctx.InsideTranslateOff = true;
                    ctx.TranslateOffStartLine = lineNumber;
                    ctx.TranslateOffStartFile = filePath;
                    EmitLine(ctx, "", filePath, lineNumber, isFromInclude: includeDepth > 0);
                    i++;
                    continue;
                }
                // The stray marker line is blanked like a region boundary.
                if (hasTranslateOn)
                {
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.TranslateOnWithoutTranslateOff,
                        PreprocessorSeverity.Error,
                        "'translate_on' has no matching 'translate_off'.", lineNumber, filePath);
                    EmitLine(ctx, "", filePath, lineNumber, isFromInclude: includeDepth > 0);
                    i++;
                    continue;
                }
                // Case directives: not translate markers (and deliberately not
                // recognized inside regions).
                if (TryParseCasePragma(line, lineCommentStart.Value) is var cp && cp is not null)
                    ctx.CasePragmas.Add(new HdlCasePragmaRecord(filePath, lineNumber,
                        cp.Value.FullCase, cp.Value.ParallelCase));
            }

            // Inside a translate region, never run directive or macro handling.
            if (ctx.InsideTranslateOff)
            {
                EmitLine(ctx, "", filePath, lineNumber, isFromInclude: includeDepth > 0);
                i++;
                continue;
            }

            // Backtick directive handling. Directives inside a trailing
            // line comment are not scanned as tokens, so they never execute.
            if (tokenStarts.Tokens.Count > 0 &&
                IsDirectiveWord(tokenStarts.Tokens[0].Name))
            {
                // A directive line that opens a block comment keeps the
                // opener in its single output line so the following comment
                // lines stay inside a comment.
                int outputCountBefore = ctx.Output.Count;
                HandleDirective(tokenStarts.Tokens[0].Name, tokenStarts.Tokens[0].Start,
                    lineCommentStart, rawLines, ref i, filePath, currentDir, ctx, includeDepth);
                bool condActive = ctx.ConditionalStack.Count == 0 || ctx.ConditionalStack[^1].CurrentBranchActive;
                if (insideBlockComment && condActive &&
                    !ctx.InsideTranslateOff && ctx.Output.Count == outputCountBefore + 1)
                    ctx.Output[^1] = "/*";
                continue;
            }

            if (!(ctx.ConditionalStack.Count == 0 || ctx.ConditionalStack[^1].CurrentBranchActive))
            {
                // Inactive branch: the line still maps, but its text does not
                // enter the semantic pass.
                EmitLine(ctx, "", filePath, lineNumber, isFromInclude: includeDepth > 0);
                i++;
                continue;
            }

            // Function-macro invocations may span several lines. Connect the
            // pieces into one logical line for expansion and mapping.
            var gathered = TryGatherMultiLineInvocation(rawLines, i, ctx);
            if (gathered is not null)
            {
                if (gathered.Malformed)
                {
                    // Gathering only starts for a function-like macro that is defined, so a
                    // definition is normally found here. The message still copes with none.
                    ctx.Macros.TryGet(gathered.MacroName!, out var definition);
                    var definedAt = definition is not null ? $" (macro `{gathered.MacroName} defined at {DisplayPath(definition.OriginalFilePath)}:{definition.OriginalLine})" : "";
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.MalformedMacroInvocation, PreprocessorSeverity.Error,
                        $"Macro `{gathered.MacroName}(...) invocation never finds a matching ')' before " +
                        $"end of file or the next compiler directive.{definedAt}",
                        lineNumber,
                        filePath,
                        column: gathered.InvocationColumn,
                        macroDefFilePath: definition?.OriginalFilePath,
                        macroDefLine: definition?.OriginalLine);
                    // Consumed lines stop before a directive that ended the search, so that
                    // directive is handled on the next pass of the loop.
                    for (int extra = 0; extra < gathered.LinesConsumed; extra++)
                        EmitLine(ctx, "", filePath, lineNumber + extra, isFromInclude: includeDepth > 0);
                    i += gathered.LinesConsumed;
                    continue;
                }

                // Usages recorded during this expansion get unreliable columns, because their
                // offsets refer to the assembled line, not to any single source line.
                ctx.LineUndefinedMacroColumn = 0;
                ctx.LineColumnsReliable = false;
                var expanded = ExpandMacros(gathered.AssembledText!, ctx, filePath, lineNumber,
                    out bool gRewritten, out var gTopMacro, out var gTopDef, out var gTopDefLine);
                // Arguments are located in the expanded text, so each can point back to its own
                // source line.
                var segments = BuildArgumentSegments(expanded, gathered, lineNumber);
                EmitLine(ctx, expanded, filePath, lineNumber, isFromInclude: includeDepth > 0, columnsReliable: false,
                    argumentSegments: segments,
                    expandedMacroName: gTopMacro,
                    macroDefFilePath: gTopDef,
                    macroDefLine: gTopDefLine,
                    undefinedMacroColumn: ctx.LineUndefinedMacroColumn);
                for (int extra = 1; extra < gathered.LinesConsumed; extra++)
                    EmitLine(ctx, "", filePath, lineNumber + extra, isFromInclude: includeDepth > 0);
                i += gathered.LinesConsumed;
                continue;
            }

            // Reset per line so the source map gets the leftmost undefined reference of this line
            // only (0 means none).
            ctx.LineUndefinedMacroColumn = 0;
            ctx.LineColumnsReliable = true;
            string expandedNow = ExpandMacros(line, ctx, filePath, lineNumber,
                out bool nowRewritten, out var nowTopMacro, out var nowTopDef, out var nowTopDefLine);
            // Any substitution shifts columns, so columns are reliable only when the line came
            // through unchanged.
            EmitLine(ctx, expandedNow, filePath, lineNumber, isFromInclude: includeDepth > 0,
                columnsReliable: !nowRewritten,
                expandedMacroName: nowTopMacro,
                macroDefFilePath: nowTopDef,
                macroDefLine: nowTopDefLine,
                undefinedMacroColumn: ctx.LineUndefinedMacroColumn);
            i++;
        }

        // Unmatched if stack: emit diagnostic per unterminated frame.
        while (ctx.ConditionalStack.Count > initialDepth)
        {
            var unterminated = ctx.ConditionalStack[^1];
            ctx.ConditionalStack.RemoveAt(ctx.ConditionalStack.Count - 1);
            ctx.UnterminatedIfDirectiveLines.Add(unterminated.DirectiveLine);
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.UnbalancedConditional,
                PreprocessorSeverity.Error,
                "`ifdef/`ifndef is missing a matching `endif.",
                unterminated.DirectiveLine,
                file: unterminated.OriginalFilePath);
        }
    }

    // ------------------------------------------------------------------
    // Line scanning (block/line comments, strings, backtick identifiers)
    // ------------------------------------------------------------------

    /// <summary>
    /// Scans one line for comments, string literals and backtick tokens
    /// (backtick offset and the identifier that follows it). Tokens after a
    /// line comment are excluded. LineCommentStart is the start of the first
    /// comment on the line (0 when the whole line is still inside a block
    /// comment).
    /// </summary>
    /// <param name="insideBlockComment">Updated on return; true if the line ends inside a block comment.</param>
    internal static (List<(int Start, string Name)> Tokens, int? LineCommentStart) ScanLine(string line, ref bool insideBlockComment)
    {
        var tokens = new List<(int Start, string Name)>();
        int? lineCommentStart = null;
        var len = line.Length;
        var i = 0;

        if (insideBlockComment)
        {
            var closeIdx = line.IndexOf("*/", StringComparison.Ordinal);
            if (closeIdx < 0)
                return (tokens, 0); // still inside comment; no tokens or directives
            insideBlockComment = false;
            i = closeIdx + 2;
        }

        while (i < len)
        {
            char ch = line[i];

            // Line comment - scan nothing further on this line.
            if (ch == '/' && i + 1 < len && line[i + 1] == '/')
            {
                lineCommentStart ??= i;
                break;
            }

            // Block comment opening
            if (ch == '/' && i + 1 < len && line[i + 1] == '*')
            {
                lineCommentStart ??= i;
                // A block comment that closes on this line is skipped and scanning goes on. An
                // unclosed one ends the scan and carries over to the next line.
                var closeIdx = line.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (closeIdx < 0)
                {
                    insideBlockComment = true;
                    break;
                }
                i = closeIdx + 2;
                continue;
            }

            // String literal - skip contents
            if (ch == '"')
            {
                // Backticks inside string literals are never tokens. An unterminated string runs
                // to the end of the line.
                i++;
                while (i < len)
                {
                    if (line[i] == '\\' && i + 1 < len) { i += 2; continue; }
                    if (line[i] == '"') { i++; break; }
                    i++;
                }
                continue;
            }

            // Backtick: either a directive or a macro reference
            if (ch == '`')
            {
                int backtickStart = i;
                i++;
                // A backtick with no identifier after it gives no token. In "`A``B" the tokens are
                // "A" at 0 and "B" at 3.
                int identStart = i;
                while (i < len && (char.IsLetterOrDigit(line[i]) || line[i] == '_')) i++;
                var name = line[identStart..i];
                // Names here may start with a digit. Only HandleDefine insists on a leading letter
                // or underscore.
                if (name.Length > 0)
                    tokens.Add((backtickStart, name));
                continue;
            }

            i++;
        }

        return (tokens, lineCommentStart);
    }

    /// <summary>
    /// True when <paramref name="pragmaWord"/> (<c>translate_off</c> /
    /// <c>translate_on</c>) appears at or after the comment
    /// starting at <paramref name="commentStart"/>. Word-boundary-insensitive:
    /// only used after [ScanLine] has located the comment, so substring
    /// search is sufficient.
    /// </summary>
    private static bool LineContainsTranslatePragma(string line, int commentStart, string pragmaWord) =>
        commentStart >= 0 && commentStart < line.Length
        && line.IndexOf(pragmaWord, commentStart, StringComparison.Ordinal) >= 0;

    /// <summary>
    /// Reports whether the comment starting at <paramref name="commentStart"/>
    /// mentions <c>full_case</c> and/or <c>parallel_case</c>. Returns null when
    /// it mentions neither - ordinary comments are not pragma records.
    /// </summary>
    private static (bool FullCase, bool ParallelCase)? TryParseCasePragma(string line, int commentStart)
    {
        // Plain substring search from the comment start. "// synopsys full_case parallel_case"
        // gives (true, true), and both words may sit in one comment.
        if (commentStart < 0 || commentStart >= line.Length) return null;
        var comment = line[commentStart..];
        bool full = comment.Contains("full_case", StringComparison.Ordinal);
        bool parallel = comment.Contains("parallel_case", StringComparison.Ordinal);
        return (full || parallel) ? (full, parallel) : null;
    }

    // ------------------------------------------------------------------
    // Directive handlers
    // ------------------------------------------------------------------

    private static void HandleDirective(string directiveName, int directiveStart,
        int? commentStart,
        string[] rawLines, ref int i,
        string filePath, string currentDir,
        PreprocessContext ctx, int includeDepth)
    {
        // Taken first because the ref i is reassigned at the end.
        int idx = i;
        // 1-based line of the directive, as used in every record and diagnostic below.
        int lineNumber = idx + 1;
        var line = rawLines[idx];

        // Args position: everything after the directive's own word
        int argStart = directiveStart + 1 + directiveName.Length;

        // Taken before the handler runs, so a conditional directive is judged by the state in
        // force above it.
        bool condActive = ctx.ConditionalStack.Count == 0
            || ctx.ConditionalStack[^1].CurrentBranchActive;

        // Conditional directives are processed even in an inactive branch;
        // all other directives are ignored there.
        if (!condActive && !(directiveName is "ifdef" or "ifndef" or "elsif" or "else" or "endif"))
        {
            EmitLine(ctx, "", filePath, lineNumber, isFromInclude: includeDepth > 0);
            i = idx + 1;
            return;
        }

        // Effective comment boundary: a trailing comment ends the arguments.
        int argEnd = commentStart is int c && c >= argStart
            ? c
            : line.Length;

        // argStart never passes the line's end, because the directive word was scanned from this
        // line. The guard also covers an empty slice.
        var argsRaw = argStart <= argEnd ? line[argStart..argEnd] : "";

        // For `define, absorb backslash continuations from following lines.
        // Each absorbed line is emitted as an empty output so total output line
        // count remains equal to the input line count.
        string args;
        int linesConsumed;
        if (directiveName == "define")
        {
            (args, linesConsumed) = GatherContinuation(argsRaw, rawLines, idx);
        }
        else
        {
            args = argsRaw;
            linesConsumed = 1;
        }

        // Emit one empty output line per consumed input line so the
        // per-input-line invariant holds.
        for (int extra = 0; extra < linesConsumed; extra++)
        {
            EmitLine(ctx, "", filePath, idx + 1 + extra, isFromInclude: includeDepth > 0);
        }

        switch (directiveName)
        {
            case "define":
                HandleDefine(args, filePath, lineNumber, ctx, argStart);
                break;
            case "undef":
                HandleUndef(args, filePath, lineNumber, ctx, argStart);
                break;
            case "include":
                HandleInclude(args, filePath, currentDir, lineNumber, ctx, includeDepth);
                break;
            case "ifdef":
                HandleIfdef(args, negate: false, filePath, lineNumber, ctx, argStart);
                break;
            case "ifndef":
                HandleIfdef(args, negate: true, filePath, lineNumber, ctx, argStart);
                break;
            case "elsif":
                HandleElsif(args, filePath, lineNumber, ctx, argStart);
                break;
            case "else":
                HandleElse(filePath, lineNumber, ctx);
                break;
            case "endif":
                HandleEndif(filePath, lineNumber, ctx);
                break;
            case "timescale":
                HandleTimescale(args, filePath, lineNumber, ctx);
                break;
            case "default_nettype":
                HandleDefaultNettype(args, filePath, lineNumber, ctx);
                break;
            default:
                // The column passed is the 1-based column of the backtick.
                HandleReservedDirective(directiveName, args, filePath, lineNumber,
                    directiveStart + 1, ctx);
                break;
        }

        // Skips the directive line plus any continuation lines the `define absorbed.
        i = idx + linesConsumed;
    }

    /// <summary>
    /// Record-only handling for the reserved directive names. These are
    /// syntactically recognized but not otherwise interpreted; each occurrence
    /// is recorded with its disposition, and benign state directives still
    /// update local state (<c>`resetall</c> restores defaults,
    /// <c>`undefineall</c> wipes macros).
    /// </summary>
    private static void HandleReservedDirective(string name, string args,
        string filePath, int line, int column, PreprocessContext ctx)
    {
        // Argument text of reserved directives is recorded trimmed and, apart from the cases
        // below, never checked.
        var value = args.Trim();
        switch (name)
        {
            case "undefineall":
                // The event index is the next output line, so anyone replaying events drops every
                // macro from that line on.
                ctx.Macros.Clear();
                ctx.MacroEvents.Add(new HdlMacroEvent(ctx.Output.Count, HdlMacroEventKind.UndefineAll, "", null));
                Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Implemented);
                return;
            case "resetall":
                // `resetall restores only these settings. Macros and the conditional stack are
                // untouched.
                ctx.ActiveDefaultNettype = null;
                ctx.ActiveTimescale = null;
                ctx.ActiveCelldefine = false;
                ctx.ActiveUnconnectedDrive = null;
                Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Implemented);
                return;
            case "celldefine":
                ctx.ActiveCelldefine = true;
                Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Implemented);
                return;
            case "endcelldefine":
                if (!ctx.ActiveCelldefine)
                {
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.InvalidCompilerDirective,
                        PreprocessorSeverity.Warning, "`endcelldefine has no matching `celldefine.", line,
                        filePath, column);
                    Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Malformed);
                }
                else
                {
                    ctx.ActiveCelldefine = false;
                    Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Implemented);
                }
                return;
            case "unconnected_drive":
                // Exact, case-sensitive values. Anything else leaves the previous drive setting in
                // force.
                if (value is "pull0" or "pull1")
                {
                    ctx.ActiveUnconnectedDrive = value;
                    Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Implemented);
                }
                else
                {
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.InvalidCompilerDirective,
                        PreprocessorSeverity.Warning,
                        "`unconnected_drive requires 'pull0' or 'pull1', found '" + value + "'.",
                        line, filePath, column);
                    Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Malformed);
                }
                return;
            case "nounconnected_drive":
                if (ctx.ActiveUnconnectedDrive == null)
                {
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.InvalidCompilerDirective,
                        PreprocessorSeverity.Warning,
                        "`nounconnected_drive has no matching `unconnected_drive.",
                        line, filePath, column);
                    Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Malformed);
                }
                else
                {
                    ctx.ActiveUnconnectedDrive = null;
                    Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Implemented);
                }
                return;
            case "begin_keywords":
            case "end_keywords":
                // Recognized but not honoured: the file is analyzed under a
                // single keyword set, so the user is told instead of the
                // directive being silently ignored.
                AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.UnsupportedCompilerDirective,
                    PreprocessorSeverity.Warning,
                    $"`{name} is recognized but keyword-version switching is not " +
                    "applied by this analyzer; the file is analyzed under its " +
                    "single selected keyword set.",
                    line, filePath, column);
                Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Unsupported);
                return;
            case "protected":
                // The directive line was already emitted blank. Lines from here on are blanked in
                // ProcessFile until an end marker.
                ctx.InsideProtected = true;
                ctx.ProtectedStartLine = line;
                ctx.ProtectedStartFile = filePath;
                Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Preserved);
                return;
            case "endprotected":
                // An `endprotected inside a region is consumed in ProcessFile before directives
                // run. So one that reaches this handler never has an open `protected.
                AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.InvalidCompilerDirective,
                    PreprocessorSeverity.Warning, "`endprotected has no matching `protected.", line,
                    filePath, column);
                Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Malformed);
                return;
            case "pragma":
                // Source-protection envelope: open-ended (may span `include
                // boundaries), so detected here against the full pragma words
                // rather than the backtick tokens.
                if (IsProtectPragma("`pragma " + value, "begin_protected"))
                {
                    ctx.InsideProtected = true;
                    ctx.ProtectedStartLine = line;
                    ctx.ProtectedStartFile = filePath;
                }
                Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Preserved);
                return;
            default:
                Record(ctx, name, value, line, column, filePath, HdlDirectiveDisposition.Preserved);
                return;
        }
    }

    /// <summary>
    /// True when a <c>`pragma protect</c> line names the given keyword among
    /// its attributes (begin_protected / end_protected / encoding / ...).
    /// </summary>
    internal static bool IsProtectPragma(string line, string keyword)
    {
        // A null separator splits on any whitespace, and empty entries are dropped. So leading
        // indentation and runs of spaces do not matter.
        var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 3 || words[0] != "`pragma" || words[1] != "protect")
            return false;
        for (int w = 2; w < words.Length; w++)
            if (words[w] == keyword || words[w].StartsWith(keyword + ",", StringComparison.Ordinal))
                return true;
        return false;
    }

    private static void Record(PreprocessContext ctx, string name, string args, int line, int column,
        string filePath, HdlDirectiveDisposition disposition)
    {
        ctx.Directives.Add(new HdlDirectiveRecord(name, args, line, column, filePath, disposition));
    }

    /// <summary>
    /// Absorb backslash-continuation lines starting from the directive's
    /// own line. Returns the assembled body and the number of source lines
    /// consumed (so the outer loop can skip them).
    /// </summary>
    private static (string Assembled, int LinesConsumed) GatherContinuation(string firstArgPart,
        string[] rawLines, int startIndex)
    {
        var sb = new StringBuilder();
        var linesConsumed = 1;
        var currentArgPart = firstArgPart;
        var currentIdx = startIndex;

        while (true)
        {
            // Trailing whitespace after the backslash is allowed.
            var trimmedEnd = currentArgPart.TrimEnd();
            if (!trimmedEnd.EndsWith('\\')) break;

            // Strip the backslash, accumulate, and pull in the next line.
            sb.Append(trimmedEnd[..^1]).Append(' ');
            currentIdx++;
            // A backslash on the file's last line just ends the body. No further line is counted.
            if (currentIdx >= rawLines.Length) return (sb.ToString(), linesConsumed);

            currentArgPart = rawLines[currentIdx];
            bool continuationInComment = false;
            // Only a "//" comment is cut from a continuation line. A block comment stays in the
            // body text, and comment state starts fresh on each continuation line.
            if (ScanLine(currentArgPart, ref continuationInComment).LineCommentStart is int cs &&
                string.CompareOrdinal(currentArgPart, cs, "//", 0, 2) == 0)
                currentArgPart = currentArgPart[..cs];
            linesConsumed++;
        }

        sb.Append(currentArgPart);
        return (sb.ToString(), linesConsumed);
    }

    /// <summary>
    /// Returns the 1-based raw column where the directive's argument text
    /// begins. Leading whitespace inside the arg slice is skipped so the
    /// reported column lands on the macro name / path itself.
    /// </summary>
    private static int ArgumentColumn(string args, int argStart)
    {
        // For args "  FOO" at argStart 7, this gives 7 + 2 + 1 = 10.
        int leadingWs = args.Length - args.TrimStart().Length;
        return argStart + leadingWs + 1; // 1-based
    }

    /// <summary>Records a macro name tested by a conditional directive.</summary>
    private static void RecordConditionTest(string name, string filePath, int line, int column,
        PreprocessContext ctx)
    {
        // A directive with no name records nothing here.
        if (name.Length == 0) return;
        ctx.Macros.TryGet(name, out var def);
        ctx.MacroUsages.Add(new HdlMacroUsage(name, filePath, line, column, true, ctx.InsideInclude,
            HdlMacroUsageKind.ConditionTest, def));
    }

    // Both `ifdef and `ifndef evaluate the same membership test; only the
    // negation differs.
    private static void HandleIfdef(string args, bool negate, string filePath, int line,
        PreprocessContext ctx, int argStart = 0)
    {
        // Everything after the directive, trimmed, is the tested name. Names never contain spaces,
        // so only a single word can be defined.
        var name = args.Trim();
        RecordConditionTest(name, filePath, line, ArgumentColumn(args, argStart), ctx);
        // Under an inactive parent no branch can become active, whatever the test says.
        bool parentActive = ctx.ConditionalStack.Count == 0 || ctx.ConditionalStack[^1].CurrentBranchActive;
        bool isDefined = name.Length > 0 && ctx.Macros.Contains(name);
        bool take = negate ? !isDefined : isDefined;
        var frame = new HdlConditionalFrame
        {
            ParentActive = parentActive,
            CurrentBranchActive = parentActive && take,
            AnyBranchTakenSoFar = take,
            SeenElse = false,
            DirectiveLine = line,
            OriginalFilePath = filePath,
        };
        ctx.ConditionalStack.Add(frame);
        // The stack is shared across included files, so this is the deepest nesting seen anywhere
        // in the run.
        if (ctx.ConditionalStack.Count > ctx.MaxNestingDepth) ctx.MaxNestingDepth = ctx.ConditionalStack.Count;
    }

    private static void HandleElsif(string args, string filePath, int line,
        PreprocessContext ctx, int argStart = 0)
    {
        // An unmatched `elsif or `else changes no state. The line is simply blanked.
        if (ctx.ConditionalStack.Count == 0)
        {
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.UnbalancedConditional,
                PreprocessorSeverity.Error,
                "`elsif has no matching `ifdef/`ifndef.", line, filePath);
            return;
        }
        var frame = ctx.ConditionalStack[^1];
        if (frame.SeenElse)
        {
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.UnbalancedConditional,
                PreprocessorSeverity.Error,
                "`elsif is not valid after `else.", line, filePath);
            return;
        }
        var name = args.Trim();
        RecordConditionTest(name, filePath, line, ArgumentColumn(args, argStart), ctx);
        bool isDefined = name.Length > 0 && ctx.Macros.Contains(name);
        // Once any branch of the frame has been taken, later `elsif and `else branches stay off.
        bool take = !frame.AnyBranchTakenSoFar && isDefined;
        frame.CurrentBranchActive = frame.ParentActive && take;
        if (take) frame.AnyBranchTakenSoFar = true;
    }

    private static void HandleElse(string filePath, int line, PreprocessContext ctx)
    {
        if (ctx.ConditionalStack.Count == 0)
        {
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.UnbalancedConditional,
                PreprocessorSeverity.Error,
                "`else has no matching `ifdef/`ifndef.", line, filePath);
            return;
        }
        var frame = ctx.ConditionalStack[^1];
        if (frame.SeenElse)
        {
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.UnbalancedConditional,
                PreprocessorSeverity.Error,
                "Duplicate `else for the same `ifdef/`ifndef.", line, filePath);
            return;
        }
        bool take = !frame.AnyBranchTakenSoFar;
        frame.CurrentBranchActive = frame.ParentActive && take;
        // Marked so that a later `elsif or second `else in the same frame is diagnosed.
        frame.SeenElse = true;
        if (take) frame.AnyBranchTakenSoFar = true;
    }

    private static void HandleEndif(string filePath, int line, PreprocessContext ctx)
    {
        if (ctx.ConditionalStack.Count == 0)
        {
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.UnbalancedConditional,
                PreprocessorSeverity.Error,
                "Unmatched `endif - no matching `ifdef/`ifndef.", line, filePath);
            return;
        }
        // The top frame is popped whatever branch it is in. The stack is shared, so this may be a
        // frame opened by the including file.
        ctx.ConditionalStack.RemoveAt(ctx.ConditionalStack.Count - 1);
    }

    private static void HandleDefine(string args, string filePath, int line, PreprocessContext ctx, int argStart = 0)
    {
        // Parse macro name (must start with letter/underscore), then optional parameter list, then body.
        var idx = 0;
        while (idx < args.Length && (args[idx] == ' ' || args[idx] == '\t')) idx++;
        var nameStart = idx;
        while (idx < args.Length && (char.IsLetterOrDigit(args[idx]) || args[idx] == '_')) idx++;
        var name = args[nameStart..idx];
        // The name must start with a letter or underscore: "`define 9X" is rejected, and nothing
        // is defined.
        if (name.Length == 0 || (!char.IsLetter(name[0]) && name[0] != '_'))
        {
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.InvalidMacroDefine,
                PreprocessorSeverity.Error,
                "`define is missing a valid macro name.", line, filePath);
            return;
        }

        var isFunctionLike = false;
        List<HdlMacroParameter> parameters = new();
        // The '(' must follow the name directly. "`define M (a)" is object-like, with body "(a)".
        if (idx < args.Length && args[idx] == '(')
        {
            isFunctionLike = true;
            // afterParen is the index of the closing ')' in args, or -1 when the list never
            // closes.
            var (parsedParams, afterParen, malformed) = ParseMacroParameterList(args, idx);
            if (malformed)
            {
                AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.InvalidMacroDefine, PreprocessorSeverity.Error,
                    $"`define {name}(...) is missing a closing ')'.", line, filePath);
                return;
            }

            // Only the last parameter may be variadic (it collects the rest
            // of the argument list, commas included).
            for (int p = 0; p < parsedParams.Count; p++)
            {
                if (parsedParams[p].IsVariadic && p != parsedParams.Count - 1)
                {
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.InvalidMacroDefine, PreprocessorSeverity.Error,
                        $"`define {name}(...): only the last parameter may be " +
                        $"variadic ('{parsedParams[p].Name}...').", line, filePath);
                    return;
                }
            }

            // A default may only appear on a trailing run of parameters, so
            // every omitted argument is well defined at its call site.
            bool sawDefault = false;
            for (int p = 0; p < parsedParams.Count; p++)
            {
                // A variadic parameter neither starts nor breaks the run of defaults.
                if (parsedParams[p].IsVariadic) continue;
                if (parsedParams[p].DefaultValue != null) sawDefault = true;
                else if (sawDefault)
                {
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.InvalidMacroDefine, PreprocessorSeverity.Error,
                        $"`define {name}(...): parameter '{parsedParams[p].Name}' " +
                        $"has no default value, but an earlier parameter does - " +
                        $"default values must be trailing.", line, filePath);
                    return;
                }
            }

            parameters = parsedParams;
            // The body starts just after the ')'.
            idx = afterParen + 1;
        }

        var body = idx < args.Length ? args[idx..].Trim() : "";

        // Any redefinition is warned about, even one with an identical body. The new definition
        // still replaces the old.
        if (ctx.Macros.Contains(name))
        {
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.MacroRedefinition,
                PreprocessorSeverity.Warning,
                $"Macro `{name} redefines a previous definition.", line, filePath);
        }

        var def = new HdlMacroDefinition(
            name, isFunctionLike, parameters, body,
            originalFilePath: filePath,
            originalLine: line,
            originalStartColumn: argStart + nameStart + 1);
        ctx.Macros.Define(def);
        // The directive's blank line is already emitted, so the event index is the first output
        // line the macro applies to.
        ctx.MacroEvents.Add(new HdlMacroEvent(ctx.Output.Count, HdlMacroEventKind.Define, name, def));
    }

    /// <summary>
    /// Parses a parameter list starting at <paramref name="openParenIndex"/>,
    /// handling quoted defaults and nested parentheses. Returns the parameter
    /// definitions, index of the closing paren, and malformed flag.
    /// </summary>
    private static (List<HdlMacroParameter> Params, int AfterParen, bool Malformed) ParseMacroParameterList(string text, int openParenIndex)
    {
        var parameters = new List<HdlMacroParameter>();

        // Empty pieces are skipped, so "M()" has no parameters and "M(a,,b)" has two. The default
        // is everything after the first '=', so "a = x==y" defaults to "x==y".
        void AddParam(string raw)
        {
            var t = raw.Trim();
            if (t.Length == 0) return;
            var eq = t.IndexOf('=');
            string? def = eq >= 0 ? t[(eq + 1)..].Trim() : null;
            var namePart = eq >= 0 ? t[..eq].Trim() : t;

            bool isVariadic = false;
            if (namePart.EndsWith("...", StringComparison.Ordinal))
            {
                isVariadic = true;
                // A bare "..." gives a variadic parameter with an empty name, reachable only as
                // __VA_ARGS__.
                namePart = namePart[..^3].Trim();
            }

            parameters.Add(new HdlMacroParameter(namePart, def, isVariadic));
        }

        var current = new StringBuilder();
        int depth = 0;
        int i = openParenIndex;
        int n = text.Length;
        while (i < n)
        {
            char ch = text[i];
            // Quoted text is copied whole, so a ',' or ')' inside a quoted default does not split
            // or close the list.
            if (ch == '"')
            {
                int start = i; i++;
                while (i < n)
                {
                    if (text[i] == '\\' && i + 1 < n) { i += 2; continue; }
                    if (text[i] == '"') { i++; break; }
                    i++;
                }
                current.Append(text, start, i - start);
                continue;
            }
            if (ch == '(')
            {
                depth++;
                // The outer '(' is not part of any parameter. Nested parentheses are kept in the
                // default text.
                if (depth > 1) current.Append(ch);
                i++;
                continue;
            }
            if (ch == ')')
            {
                depth--;
                if (depth == 0)
                {
                    AddParam(current.ToString());
                    return (parameters, i, false);
                }
                current.Append(ch);
                i++;
                continue;
            }
            if (ch == ',' && depth == 1)
            {
                AddParam(current.ToString());
                current.Clear();
                i++;
                continue;
            }
            current.Append(ch);
            i++;
        }
        // The text ended before the list closed.
        return (parameters, -1, true);
    }

    private static void HandleUndef(string args, string filePath, int line,
        PreprocessContext ctx, int argStart = 0)
    {
        var name = args.Trim();
        // An `undef with no name, or of a name that is not defined, records nothing and reports
        // nothing.
        if (name.Length == 0) return;
        // Capture the original definition BEFORE removing it, so a later
        // expansion of the name can be diagnosed back to this `undef.
        ctx.Macros.TryGet(name, out var def);
        if (ctx.Macros.Undef(name))
        {
            ctx.MacroEvents.Add(new HdlMacroEvent(ctx.Output.Count, HdlMacroEventKind.Undef, name, null));
            ctx.MacroUsages.Add(new HdlMacroUsage(name, filePath, line,
                ArgumentColumn(args, argStart), ColumnReliable: true, ctx.InsideInclude,
                HdlMacroUsageKind.Undef, def));
        }
    }

    private static void HandleTimescale(string args, string filePath, int line, PreprocessContext ctx)
    {
        // An invalid `timescale leaves the previously active one in force.
        if (HdlTimescaleValidator.TryValidate(args, out var normalized))
        {
            ctx.ActiveTimescale = normalized;
            return;
        }
        AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.InvalidTimescale,
            PreprocessorSeverity.Error,
            "Invalid `timescale directive: '" + args.Trim() + "'.", line, filePath);
    }

    private static void HandleDefaultNettype(string args, string filePath, int line, PreprocessContext ctx)
    {
        var value = args.Trim();
        // Exact, case-sensitive match. An invalid value keeps the previous default_nettype.
        if (ValidNetTypes.Contains(value))
        {
            ctx.ActiveDefaultNettype = value;
            return;
        }
        AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.InvalidDefaultNettype,
            PreprocessorSeverity.Error,
            "Invalid `default_nettype value: '" + value + "'.", line, filePath);
    }

    private static void HandleInclude(string args, string filePath, string currentDir, int line,
        PreprocessContext ctx, int includeDepth)
    {
        // Once the output budget is gone, no further includes are resolved.
        if (ctx.RemainingExpansionBudget <= 0) return;

        // Only the "..." form is accepted. Angle-bracket paths and an empty "" are both reported
        // as invalid syntax.
        var raw = ExtractQuotedPath(args, out var malformed);
        if (malformed || raw.Length == 0)
        {
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.InvalidInclude, PreprocessorSeverity.Error,
                "Invalid `include directive syntax: '" + args.Trim() + "'.", line, filePath);
            return;
        }

        // Resolution is cached by the shared include source, keyed by the
        // root file's directory, the including directory and the path as
        // written.
        var key = ctx.IncludeTextSource == null
            ? (string?)null
            : ctx.ResolutionKeyPrefix + currentDir + "\n" + raw;
        IReadOnlyList<HdlIncludeCandidate>? resolvedCandidates = null;
        if (key != null
            && ctx.IncludeTextSource!.TryGetResolution(key) is { } hit)
        {
            resolvedCandidates = hit;
        }

        var resolution = resolvedCandidates != null
            ? new HdlIncludeResolution(raw, filePath, line, resolvedCandidates)
            : ResolveIncludePath(raw, currentDir, ctx.IncludeDirectories, ctx.ProjectRootDirectory,
                allowedRoots: ctx.AllowedIncludeRoots,
                includingFilePath: filePath, directiveLine: line);

        // Store only the candidate list for reuse.
        if (key != null && resolvedCandidates == null)
            ctx.IncludeTextSource!.StoreResolution(key, resolution.Candidates);

        var resolvedFile = resolution.ResolvedFilePath;
        // The directive's own line is already emitted, so this is the 0-based index the first
        // included line would get.
        int expandedLineIndex = ctx.Output.Count; // line count so far equals next emit index

        // Blocked only when no candidate fell inside the allowed roots. If any allowed path was
        // probed and absent, it is a plain not-found.
        if (resolvedFile == null && resolution.BlockedByPolicy && !resolution.AnyAllowedCandidate)
        {
            ctx.UnresolvedIncludes.Add(new HdlUnresolvedIncludeRecord(
                raw, line, "Outside the allowed include locations",
                filePath, resolution, expandedLineIndex));
            // Every occurrence is recorded, but the diagnostic appears once per written path per
            // run, ignoring case.
            if (ctx.BlockedIncludesReported.Add(raw))
            {
                var checkedDirs = resolution.ConsideredDirectories;
                var where = checkedDirs.Count > 0
                    ? string.Join(", ", checkedDirs.Select(d =>
                        "'" + RelativeToCurrentDir(d, currentDir) + "'"))
                    : "(no search directories available)";
                var scope = ctx.IncludeDirectories.Count switch
                {
                    1 => "1 configured include directory was checked",
                    0 => "no include directories are configured",
                    _ => ctx.IncludeDirectories.Count + " configured include directories were checked",
                };
                AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.IncludeOutsideAllowedRoots, PreprocessorSeverity.Error,
                    $"`include \"{raw}\" was not read: it resolves outside the folders " +
                    $"this analysis may read (the project folder, the folders of the " +
                    $"project's HDL files, the configured include directories, and this " +
                    $"file's own folder). Searched from this file: {where}; {scope}. " +
                    $"To allow it, add the file to the project, or add its folder to " +
                    $"the project's include directories.",
                    line, filePath);
            }
            return;
        }

        if (resolvedFile == null)
        {
            ctx.UnresolvedIncludes.Add(new HdlUnresolvedIncludeRecord(
                raw, line, Reason: "File not found",
                filePath, resolution, expandedLineIndex));
            // Added directly rather than through AddDiagnostic so the resolution travels with the
            // diagnostic. Column is always 1.
            ctx.Diagnostics.Add(new HdlPreprocessorDiagnostic(
                HdlPreprocessorDiagnosticId.IncludeFileNotFound, PreprocessorSeverity.Error,
                BuildIncludeNotFoundMessage(resolution, currentDir), line, 1, filePath,
                IncludeResolution: resolution));
            return;
        }

        var normalized = NormalizePath(resolvedFile);
        // OpenFiles holds only files on the current include stack. The same header included twice
        // in sequence is allowed; only a file that includes itself, directly or indirectly, is
        // refused.
        if (ctx.OpenFiles.Contains(normalized))
        {
            ctx.UnresolvedIncludes.Add(new HdlUnresolvedIncludeRecord(
                raw, line, Reason: "Recursive include cycle",
                filePath, resolution, expandedLineIndex));
            // Chain entries are file names only, for example "top.v -> a.vh -> b.vh -> a.vh".
            var chain = new List<string>(ctx.IncludeChain) { Path.GetFileName(raw) };
            var chainStr = string.Join(" -> ", chain);
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.IncludeCycle,
                PreprocessorSeverity.Error,
                $"Recursive `include cycle detected for '{raw}': {chainStr}.", line, filePath);
            return;
        }
        // Reported under the cycle id, because runaway depth usually comes from the same kind of
        // loop.
        if (includeDepth >= MaxIncludeDepth)
        {
            ctx.UnresolvedIncludes.Add(new HdlUnresolvedIncludeRecord(
                raw, line, Reason: "Maximum include depth exceeded",
                filePath, resolution, expandedLineIndex));
            AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.IncludeCycle,
                PreprocessorSeverity.Error,
                "`include depth limit exceeded resolving '" + raw + "'.", line, filePath);
            return;
        }

        // Unsaved-editor overrides win over disk: the live include replaces
        // whatever is saved at the same path, and nested includes inside it
        // resolve from disk as usual.
        bool fromMemory = false;
        string fileContent;
        // An override only applies to a path that resolution found on disk, because candidates are
        // probed with File.Exists. A file that exists only in an editor is not reached.
        if (TryGetIncludeOverride(ctx, resolvedFile, out var overridden))
        {
            fileContent = overridden;
            fromMemory = true;
        }
        else
        {
            try
            {
                // Without a shared source, the file is read directly under the same byte limit the
                // shared source is expected to apply.
                var outcome = ctx.IncludeTextSource != null
                    ? ctx.IncludeTextSource.Load(resolvedFile, ctx.CancellationToken)
                    : HdlSourceTextLoader.TryLoad(resolvedFile, HdlSourceSizeLimit.MaxSourceBytes,
                        ctx.CancellationToken);
                if (outcome.Status == HdlSourceLoadStatus.TooLarge)
                {
                    ctx.UnresolvedIncludes.Add(new HdlUnresolvedIncludeRecord(
                        raw, line, Reason: "File exceeds the safe size limit",
                        filePath, resolution, expandedLineIndex));
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.SourceFileTooLarge, PreprocessorSeverity.Error,
                        BuildTooLargeMessage(resolvedFile, outcome.ObservedBytes),
                        line, filePath);
                    return;
                }
                if (outcome.Status == HdlSourceLoadStatus.Unavailable)
                {
                    ctx.UnresolvedIncludes.Add(new HdlUnresolvedIncludeRecord(
                        raw, line, Reason: "File could not be read",
                        filePath, resolution, expandedLineIndex));
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.IncludeFileNotFound, PreprocessorSeverity.Error,
                        "Could not read include file '" + resolvedFile + "'.", line, filePath);
                    return;
                }
                var textResult = outcome.Result!;
                fileContent = textResult.Text;
                if (textResult.HadDecodingErrors)
                {
                    // The content is accepted, but positions in it are not
                    // presented as trustworthy.
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.SourceEncodingError, PreprocessorSeverity.Error,
                        $"Include file '{resolvedFile}' {textResult.ProblemDescription}. " +
                        $"Reported positions and names from this file may be wrong. " +
                        $"Re-save the file as UTF-8.", line, filePath);
                }
            }
            catch (Exception)
            {
                ctx.UnresolvedIncludes.Add(new HdlUnresolvedIncludeRecord(
                    raw, line, Reason: "File could not be read",
                    filePath, resolution, expandedLineIndex));
                AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.IncludeFileNotFound, PreprocessorSeverity.Error,
                    "Could not read include file '" + resolvedFile + "'.", line, filePath);
                return;
            }
        }

        // Checked once more before recursing, because loading may have taken a while.
        ctx.CancellationToken.ThrowIfCancellationRequested();

        // Content key: disk content loaded through the shared source is
        // fingerprinted by that source; in-memory text is fingerprinted here.
        string fp = fromMemory || ctx.IncludeTextSource == null
            ? RtlSourceFingerprint.Compute(fileContent)
            : ctx.IncludeTextSource.FingerprintOf(resolvedFile, fileContent);
        ctx.Includes.Add(new HdlIncludeRecord(raw, resolvedFile, line, fp, resolution, filePath));
        // Pushed before recursion and popped right after. So OpenFiles and IncludeChain always
        // mirror the current include stack.
        ctx.OpenFiles.Add(normalized);
        ctx.IncludeChain.Add(Path.GetFileName(raw));

        // Nested includes resolve first from the included file's own folder.
        var nestedCurrentDir = Path.GetDirectoryName(resolvedFile) ?? currentDir;
        int contentStartLine = ctx.Output.Count + 1; // 1-based label for the first emitted line
        ProcessFile(fileContent, resolvedFile, nestedCurrentDir, ctx, includeDepth + 1);
        // No instance is recorded when the header emitted nothing, for example when the output
        // budget ran out before its first line.
        if (ctx.Output.Count >= contentStartLine)
        {
            ctx.IncludeInstances.Add(new HdlIncludeInstance(
                resolvedFile, filePath, line, contentStartLine, ctx.Output.Count, fileContent.Length));
        }

        // Popped in the reverse order of the pushes above.
        ctx.IncludeChain.RemoveAt(ctx.IncludeChain.Count - 1);
        ctx.OpenFiles.Remove(normalized);
    }

    /// <summary>
    /// The include-file-not-found diagnostic text, naming what the analysis
    /// actually checked. Internal for direct testing.
    /// </summary>
    internal static string BuildIncludeNotFoundMessage(
        HdlIncludeResolution resolution, string currentDir)
    {
        // Searched = probed and absent; Skipped = outside the allowed roots,
        // so not probed at all.
        var dirs = resolution.SearchedDirectories;
        var where = dirs.Count > 0
            ? string.Join(", ", dirs.Select(d => "'" + RelativeToCurrentDir(d, currentDir) + "'"))
            : "(no search directories available)";
        // Say whether the path as written was tried.
        if (resolution.Candidates.Any(c => c.Source == HdlIncludeCandidateSource.WorkingDirectory && c.WasProbed))
            where += ", and the path as written";

        // A skipped candidate may have been the right answer - the user must be
        // able to see that without opening a log.
        string blocked = "";
        var skipped = resolution.SkippedDirectories;
        switch (skipped.Count)
        {
            case 0: break;
            case 1:
                blocked = " A candidate location outside the folders this analysis may read was not checked: '"
                    + RelativeToCurrentDir(skipped[0], currentDir) + "'.";
                break;
            default:
                blocked = $" {skipped.Count} candidate locations outside the folders this analysis may read "
                    + "were not checked: "
                    + string.Join(", ", skipped.Select(d => "'" + RelativeToCurrentDir(d, currentDir) + "'")) + ".";
                break;
        }

        return $"Cannot find include file '{resolution.RequestedPath}'. Searched: {where}. " +
               $"Add the containing directory to the project's include directories, or fix the path." + blocked;
    }

    /// <summary>
    /// Extracts a double-quoted path from the `include argument text.
    /// Returns empty + malformed=true when no quoted path is found.
    /// </summary>
    private static string ExtractQuotedPath(string args, out bool malformed)
    {
        var t = args.Trim();
        malformed = false;
        // Text after the closing quote is ignored: `include "a.vh" extra reads "a.vh".
        if (t.Length >= 2 && t[0] == '"')
        {
            var closeIdx = t.IndexOf('"', 1);
            if (closeIdx < 0) { malformed = true; return ""; }
            return t[1..closeIdx];
        }
        malformed = true;
        return "";
    }

    /// <summary>
    /// The `include resolution order: the including file's own directory,
    /// then the configured include directories in order, then the project
    /// root, and finally the path as written. Candidates outside
    /// <paramref name="allowedRoots"/> are skipped before any file probe; an
    /// empty root list allows every path.
    /// </summary>
    private static HdlIncludeResolution ResolveIncludePath(
        string rawPath,
        string currentDir,
        IReadOnlyList<string> includeDirectories,
        string? projectRootDirectory,
        IReadOnlyList<string> allowedRoots,
        string includingFilePath = "",
        int directiveLine = 0)
    {
        // Search directories paired with where each came from, so a
        // rejection can be explained to the user.
        var searchDirs = new List<(string Directory, HdlIncludeCandidateSource Source, int Index)>();
        var seenSearchKeys = new HashSet<string>(StringComparer.Ordinal);
        void AddSearchDir(string? d, HdlIncludeCandidateSource source, int index = -1)
        {
            if (string.IsNullOrEmpty(d)) return;
            // A directory that GetFullPath cannot handle is kept as given. Combining it with the
            // path is tried again below.
            string normalized; try { normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(d)); } catch { normalized = d; }

            // Dedup by the project's path comparison key, so spellings that
            // differ only in case do not become separate candidates.
            string key = TalnoLor.Project.ProjectPathPolicy.ComparisonKey(normalized);
            // An empty comparison key falls back to the full path string itself.
            if (seenSearchKeys.Add(key.Length > 0 ? key : normalized))
                searchDirs.Add((normalized, source, index));
        }

        bool Allowed(string? candidate) =>
            allowedRoots.Count == 0 ||
            TalnoLor.Project.ProjectSourceAccess.IsIncludeAllowed(candidate, allowedRoots);

        AddSearchDir(currentDir, HdlIncludeCandidateSource.IncludingFileDirectory);
        for (int incIndex = 0; incIndex < includeDirectories.Count; incIndex++)
        {
            var d = includeDirectories[incIndex];
            // A relative include directory is taken from the project root when there is one.
            // Otherwise it is relative to the process working directory, through GetFullPath.
            AddSearchDir(
                !string.IsNullOrEmpty(projectRootDirectory) && !Path.IsPathRooted(d)
                    ? Path.Combine(projectRootDirectory, d) : d,
                HdlIncludeCandidateSource.IncludeDirectory, incIndex);
        }
        // Deduplication keeps each directory's first position. So a project root equal to the
        // including directory is probed once, first.
        AddSearchDir(projectRootDirectory, HdlIncludeCandidateSource.ProjectRoot);

        var candidates = new List<HdlIncludeCandidate>();
        foreach (var (searchDir, searchSource, searchIndex) in searchDirs)
        {
            string full;
            try
            {
                // Path.Combine returns an absolute rawPath unchanged, so for an absolute include
                // every directory yields the same candidate.
                full = Path.GetFullPath(Path.Combine(searchDir, rawPath));
            }
            catch
            {
                candidates.Add(new HdlIncludeCandidate(
                    searchSource, searchDir, "", HdlIncludeCandidateOutcome.InvalidPath, searchIndex));
                continue; // try next directory
            }

            // A blocked candidate is recorded but never touched on disk.
            if (!Allowed(full))
            {
                candidates.Add(new HdlIncludeCandidate(
                    searchSource, searchDir, full, HdlIncludeCandidateOutcome.OutsideAllowedRoots, searchIndex));
                continue; // try next directory; if all refused, blocked verdict
            }

            bool exists;
            try { exists = File.Exists(full); } catch { exists = false; }
            candidates.Add(new HdlIncludeCandidate(
                searchSource, searchDir, full, exists ? HdlIncludeCandidateOutcome.Found : HdlIncludeCandidateOutcome.NotFound, searchIndex));
            // The first existing candidate wins, and later directories are not probed or listed.
            if (exists) return BuildResolution();
        }

        // Final fallback: path as written, checked against the allowed roots too.
        string bare;
        // The as-written fallback resolves against the process working directory.
        try { bare = Path.GetFullPath(rawPath); }
        catch
        {
            candidates.Add(new HdlIncludeCandidate(HdlIncludeCandidateSource.WorkingDirectory, "", "",
                HdlIncludeCandidateOutcome.InvalidPath));
            return BuildResolution();
        }
        if (!Allowed(bare))
        {
            candidates.Add(new HdlIncludeCandidate(HdlIncludeCandidateSource.WorkingDirectory, "", bare,
                HdlIncludeCandidateOutcome.OutsideAllowedRoots));
            return BuildResolution();
        }
        // One probe, not two: when the as-written path is the same file as a
        // directory candidate above, that candidate already carries the verdict.
        if (candidates.Any(c =>
                c.CandidatePath.Length > 0 &&
                TalnoLor.Project.ProjectPathPolicy.AreSameFile(c.CandidatePath, bare)))
            return BuildResolution();
        bool bareExists;
        try { bareExists = File.Exists(bare); } catch { bareExists = false; }
        candidates.Add(new HdlIncludeCandidate(HdlIncludeCandidateSource.WorkingDirectory, "", bare,
            bareExists ? HdlIncludeCandidateOutcome.Found : HdlIncludeCandidateOutcome.NotFound));
        return BuildResolution();

        HdlIncludeResolution BuildResolution() =>
            new(rawPath, includingFilePath, directiveLine, candidates);
    }

    /// <summary>
    /// Navigation on `include - shares the preprocessor's own precedence.
    /// </summary>
    internal static string? ResolveIncludeForNavigation(string lineText, string includingFilePath,
        string? projectRootDirectory, IReadOnlyList<string>? includeDirectories,
        IReadOnlyList<string>? projectMemberDirectories, out string? requested)
    {
        var resolution = ResolveIncludeDirective(
            lineText, includingFilePath, projectRootDirectory,
            includeDirectories, projectMemberDirectories);
        requested = resolution?.RequestedPath;
        // Navigation never opens a blocked path: the boundary applies to
        // every reader, not just the analysis walk.
        return resolution?.ResolvedFilePath;
    }

    /// <summary>
    /// One `include directive resolved exactly as analysis would resolve it
    /// (same function, same approval set). Null = lineText is not a quoted
    /// `include directive.
    /// </summary>
    internal static HdlIncludeResolution? ResolveIncludeDirective(string lineText, string includingFilePath,
        string? projectRootDirectory, IReadOnlyList<string>? includeDirectories,
        IReadOnlyList<string>? projectMemberDirectories, int lineNumber = 0)
    {
        var lead = (lineText ?? "").TrimStart();
        if (!lead.StartsWith("`include", StringComparison.Ordinal))
            return null;
        var args = lead["`include".Length..];
        // "`include" must be followed by whitespace, a quote or nothing, so "`includes" is not an
        // include.
        if (args.Length > 0 && !char.IsWhiteSpace(args[0]) && args[0] != '"')
            return null;

        string rawPath = ExtractQuotedPath(args, out bool malformed);
        if (malformed || rawPath.Length == 0) return null;

        string currentDir;
        // Unlike Process, the directory comes from the full path, so a relative includingFilePath
        // still yields an absolute search directory.
        try { currentDir = Path.GetDirectoryName(Path.GetFullPath(includingFilePath)) ?? ""; }
        catch (Exception) { return new HdlIncludeResolution(rawPath, includingFilePath, lineNumber, Array.Empty<HdlIncludeCandidate>()); }

        var directories = includeDirectories ?? Array.Empty<string>();
        var allowedRoots = TalnoLor.Project.ProjectSourceAccess
            .BuildAllowedIncludeRoots(projectRootDirectory, directories, currentDir, projectMemberDirectories);
        return ResolveIncludePath(rawPath, currentDir, directories, projectRootDirectory,
            allowedRoots: allowedRoots, includingFilePath: includingFilePath, directiveLine: lineNumber);
    }

    // ------------------------------------------------------------------
    // Path helpers
    // ------------------------------------------------------------------

    private static string NormalizePath(string path)
    {
        try
        {
            // Lower-cased, so the cycle check treats paths that differ only in case as the same
            // file on every platform.
            return Path.GetFullPath(path).ToLowerInvariant();
        }
        catch
        {
            return path.ToLowerInvariant();
        }
    }

    private static string RelativeToCurrentDir(string dir, string currentDir)
    {
        if (currentDir.Length == 0) return Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        try
        {
            // For currentDir "/p/rtl" and dir "/p/inc", this gives "../inc". Backslashes are shown
            // as '/'.
            return Path.GetRelativePath(currentDir, dir).Replace('\\', '/');
        }
        catch
        {
            return Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
    }

    // ------------------------------------------------------------------
    // Multi-line macro invocations
    // ------------------------------------------------------------------

    /// <summary>
    /// Result of <see cref="TryGatherMultiLineInvocation"/>: either one
    /// logical line that replaces N raw lines (the caller emits N-1 padding
    /// lines), or a signal that the invocation never closed.
    /// </summary>
    private sealed class GatheredInvocation
    {
        /// <summary>
        /// Total raw lines consumed for this invocation, including the
        /// invocation-start line.
        /// </summary>
        public int LinesConsumed;

        /// <summary>
        /// When true the invocation could not be closed before end of file or
        /// the next directive.
        /// </summary>
        public bool Malformed;

        /// <summary>
        /// The assembled single-line text: prefix before the invocation, the
        /// invocation with its arguments joined, and the text after the
        /// closing paren.
        /// </summary>
        public string AssembledText = "";

        /// <summary>Name of the invoked macro.</summary>
        public string MacroName = "";

        /// <summary>
        /// 1-based raw column of the backtick that starts the invocation.
        /// </summary>
        public int InvocationColumn;

        /// <summary>
        /// Raw argument texts in source order (trim deferred to
        /// <see cref="BuildArgumentSegments"/>).
        /// </summary>
        public List<string> ArgRawTexts = new();

        /// <summary>Per-argument 1-based origin line, parallel to <see cref="ArgRawTexts"/>.</summary>
        public List<int> ArgOriginLines = new();
    }

    /// <summary>
    /// Finds a function-like macro invocation on the line whose argument
    /// list does not close on that line, and gathers it across the
    /// following lines. Null when there is none.
    /// </summary>
    private static GatheredInvocation? TryGatherMultiLineInvocation(string[] rawLines, int startIdx, PreprocessContext ctx)
    {
        var line = rawLines[startIdx];
        // Fresh comment state is enough here. Lines that start inside a block comment never reach
        // this call.
        bool lineInComment = false;
        foreach (var (start, name) in ScanLine(line, ref lineInComment).Tokens)
        {
            if (DirectiveKeywords.Contains(name) || ReservedDirectives.Contains(name)) continue;
            // Undefined names and object-like macros never start a gather, so an unknown `FOO(
            // spanning lines is left to ExpandText.
            if (!ctx.Macros.TryGet(name, out var def) || !def.IsFunctionLike) continue;

            int openParen = start + 1 + name.Length;
            // The '(' must follow the name directly. Calls that close on this line are skipped,
            // and the first unclosed one is gathered.
            if (openParen < line.Length && line[openParen] == '(' &&
                ParseInvocationArguments(line, openParen).Malformed)
                return GatherAcrossLines(rawLines, startIdx, start, openParen, name);
        }
        return null;
    }

    private static GatheredInvocation GatherAcrossLines(string[] rawLines, int startIdx, int backtickStart,
        int openParenCol, string macroName)
    {
        var argTexts = new List<string>();
        var argLines = new List<int>();
        var current = new StringBuilder();
        int depth = 0;
        int lineIdx = startIdx;
        string text = rawLines[lineIdx];
        int pos = openParenCol;
        int argLine = lineIdx + 1;
        bool argStarted = false;
        bool malformed = false;
        int closeLineIdx = -1;
        int closeCol = -1;

        while (true)
        {
            if (pos >= text.Length)
            {
                lineIdx++;
                if (lineIdx >= rawLines.Length)
                {
                    malformed = true;
                    break;
                }
                var nextLine = rawLines[lineIdx];
                bool nextInComment = false;
                var nextTokens = ScanLine(nextLine, ref nextInComment).Tokens;
                if (nextTokens.Count > 0 && DirectiveKeywords.Contains(nextTokens[0].Name))
                {
                    // A directive ends the search; it is not part of the invocation.
                    malformed = true;
                    // Stepped back so the directive line is not counted as consumed.
                    lineIdx--;
                    break;
                }
                // A single space stands in for each line break inside the argument list.
                current.Append(' ');
                text = nextLine;
                pos = 0;
                continue;
            }

            char ch = text[pos];
            if (ch == '"')
            {
                int start = pos; pos++;
                while (pos < text.Length)
                {
                    if (text[pos] == '\\' && pos + 1 < text.Length) { pos += 2; continue; }
                    if (text[pos] == '"') { pos++; break; }
                    pos++;
                }
                // Each argument's origin line is the line of its first non-blank character, or of
                // a string or bracket that starts it.
                if (!argStarted) { argLine = lineIdx + 1; argStarted = true; }
                current.Append(text, start, pos - start);
                continue;
            }
            if (ch == '(')
            {
                depth++;
                if (depth > 1)
                {
                    if (!argStarted) { argLine = lineIdx + 1; argStarted = true; }
                    current.Append(ch);
                }
                pos++;
                continue;
            }
            if (ch == ')')
            {
                depth--;
                if (depth == 0)
                {
                    argTexts.Add(current.ToString());
                    argLines.Add(argLine);
                    closeLineIdx = lineIdx;
                    closeCol = pos;
                    break;
                }
                if (!argStarted) { argLine = lineIdx + 1; argStarted = true; }
                current.Append(ch);
                pos++;
                continue;
            }
            if (ch == ',' && depth == 1)
            {
                argTexts.Add(current.ToString());
                argLines.Add(argLine);
                current.Clear();
                argStarted = false;
                pos++;
                continue;
            }
            if (!char.IsWhiteSpace(ch) && !argStarted) { argLine = lineIdx + 1; argStarted = true; }
            current.Append(ch);
            pos++;
        }

        if (malformed)
        {
            return new GatheredInvocation
            {
                LinesConsumed = Math.Max(lineIdx - startIdx + 1, 1),
                Malformed = true,
                MacroName = macroName,
                InvocationColumn = backtickStart + 1,
            };
        }

        // The prefix comes from the first line and the suffix from after ')' on the closing line.
        // The text between is rebuilt from the arguments.
        var prefix = rawLines[startIdx][..backtickStart];
        var suffix = rawLines[closeLineIdx][(closeCol + 1)..];
        // Line breaks become single spaces and argument spacing is kept. "`M(a," then "  b)"
        // assembles to "`M(a,   b)".
        var invocation = "`" + macroName + "(" + string.Join(",", argTexts) + ")";
        return new GatheredInvocation
        {
            AssembledText = prefix + invocation + suffix,
            LinesConsumed = closeLineIdx - startIdx + 1,
            Malformed = false,
            MacroName = macroName,
            InvocationColumn = backtickStart + 1,
            ArgRawTexts = argTexts,
            ArgOriginLines = argLines,
        };
    }

    /// <summary>
    /// Builds the column mapping for a macro expansion emitted as one logical
    /// line: each argument is located where its text landed in the expanded
    /// output and mapped to its own origin line; everything else maps to the
    /// invocation line. Argument text is anchored at the first occurrence
    /// scanning forward; an argument that cannot be found keeps the
    /// whole-line attribution.
    /// </summary>
    private static List<(int Column, int OriginLine)> BuildArgumentSegments(
        string expandedText, GatheredInvocation gathered, int invocationLine)
    {
        // Each entry starts a run that lasts until the next entry's column.
        var segments = new List<(int Column, int OriginLine)>
        {
            (0, invocationLine), // prefix through the invocation name
        };
        int searchFrom = 0;
        for (int i = 0; i < gathered.ArgRawTexts.Count; i++)
        {
            // Trimmed so the anchor is the argument's own text. An empty argument has nothing to
            // anchor.
            var anchor = gathered.ArgRawTexts[i].Trim();
            int pos = anchor.Length == 0
                ? -1
                : expandedText.IndexOf(anchor, searchFrom, StringComparison.Ordinal);
            if (pos < 0) continue; // degraded: whole-line attribution stands
            segments.Add((pos, gathered.ArgOriginLines[i]));
            segments.Add((pos + anchor.Length, invocationLine));
            searchFrom = pos + anchor.Length;
        }
        return segments;
    }

    // ------------------------------------------------------------------
    // Macro expansion
    // ------------------------------------------------------------------

    /// <summary>
    /// Expands every object- and function-like macro reference in a
    /// non-directive line. Macro bodies that refer to other macros are
    /// expanded recursively up to <see cref="MaxMacroExpansionDepth"/>.
    /// Respects comments and string literals the way <see cref="ScanLine"/> does.
    /// </summary>
    private static string ExpandMacros(string line, PreprocessContext ctx, string filePath, int originalLine,
        out bool rewritten, out string? topMacroName, out string? topMacroDefFilePath, out int? topMacroDefLine)
    {
        // rewritten tells the mapping layer whether the visible line differs
        // from the source; the top macro identity is the outermost expansion.
        rewritten = false;
        // All outputs start cleared, so a line with no expansion reports no top macro.
        topMacroName = null;
        topMacroDefFilePath = null;
        topMacroDefLine = null;
        return ExpandText(line, ctx, new List<string>(), filePath, originalLine, ref rewritten,
            ref topMacroName, ref topMacroDefFilePath, ref topMacroDefLine);
    }

    private static string ExpandText(string text, PreprocessContext ctx, List<string> visiting,
        string filePath, int originalLine, ref bool rewritten,
        ref string? topMacroName, ref string? topMacroDefFilePath, ref int? topMacroDefLine)
    {
        // Checked on every recursion level, so a deep expansion still responds to cancellation.
        ctx.CancellationToken.ThrowIfCancellationRequested();
        // A blown budget stops every further expansion.
        if (ctx.ExpansionBudgetExceeded) return text;
        bool textInComment = false;
        // Comment state starts fresh for every piece of text. Tokens inside a "//" comment are
        // never expanded.
        var (tokens, _) = ScanLine(text, ref textInComment);
        if (tokens.Count == 0) return text;

        // Process tokens right-to-left so string edits don't invalidate
        // earlier indices.
        var result = text;
        for (int k = tokens.Count - 1; k >= 0; k--)
        {
            var (start, name) = tokens[k];

            // Directives handled before calling us - skip any leaked ones.
            if (DirectiveKeywords.Contains(name) || ReservedDirectives.Contains(name)) continue;
            if (start >= result.Length) continue;

            // Usage provenance for top-level references only, so recursion
            // into macro bodies does not multiply usages.
            if (visiting.Count == 0)
            {
                ctx.Macros.TryGet(name, out var usedDef);
                // Column start + 2 is the 1-based column of the name, one past the backtick:
                // "`FOO" at offset 0 gives 2.
                ctx.MacroUsages.Add(new HdlMacroUsage(
                    name, filePath, originalLine, start + 2, ColumnReliable: ctx.LineColumnsReliable,
                    IsFromInclude: ctx.InsideInclude, HdlMacroUsageKind.Expansion, usedDef));
            }

            // Undefined macro - report and consume the reference so downstream
            // lexing doesn't choke on the raw backtick identifier.
            if (!ctx.Macros.TryGet(name, out var def))
            {
                string hint = "";
                if (ctx.UnresolvedIncludes.Count > 0)
                {
                    var best = ctx.UnresolvedIncludes[0];
                    var incLoc = best.RequestingFilePath is { Length: > 0 } p
                        ? $"{Path.GetFileName(p)}:{best.OriginalLine}"
                        : $"line {best.OriginalLine}";
                    hint = $" `include \"{best.RawPath}\" ({incLoc}) was not read earlier in this translation unit; it may define this macro.";
                }
                // Name the most recent `undef of this macro, if any.
                string undefHint = "";
                // Searches back from the newest usage, so the most recent `undef of this name is
                // cited.
                for (int m = ctx.MacroUsages.Count - 1; m >= 0; m--)
                {
                    var prior = ctx.MacroUsages[m];
                    if (prior.Kind != HdlMacroUsageKind.Undef) continue;
                    if (!string.Equals(prior.Name, name, StringComparison.Ordinal)) continue;
                    undefHint = $" It was undefined by `undef at {Path.GetFileName(prior.OriginalFilePath)}:{prior.OriginalLine}.";
                    break;
                }
                AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.UndefinedMacroUsage, PreprocessorSeverity.Error,
                    $"Macro `{name} is used but not defined.{hint}{undefHint}",
                    originalLine,
                    filePath,
                    column: start + 1);
                // Tokens go right to left, so a smaller start replaces the stored one and the
                // leftmost undefined column survives.
                if (ctx.LineUndefinedMacroColumn == 0 || start + 1 < ctx.LineUndefinedMacroColumn)
                    ctx.LineUndefinedMacroColumn = start + 1;
                // The reference is consumed so the downstream parser cannot
                // interpret a leaked backtick identifier as code.
                int removeCount = Math.Min(1 + name.Length, result.Length - start);
                result = result.Remove(start, removeCount);
                rewritten = true;
                continue;
            }

            // Determine where the macro invocation's argument list starts (if any).
            int afterName = start + 1 + name.Length;
            // Whitespace between the name and '(' means this is not a call site.
            bool isCallSite = def.IsFunctionLike
                && afterName < result.Length && result[afterName] == '(';

            if (def.IsFunctionLike && !isCallSite) continue; // not an actual invocation - leave text alone

            // Parse args at the call-site and substitute parameters.
            List<string>? args = null;
            int argsEnd = afterName;
            if (isCallSite)
            {
                var (parsed, end, malformed) = ParseInvocationArguments(result, afterName);
                if (malformed)
                {
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.MalformedMacroInvocation,
                        PreprocessorSeverity.Error,
                        $"Macro `{name}(...) invocation is missing a closing ')' " +
                        $"(macro `{name} defined at {DisplayPath(def.OriginalFilePath)}:{def.OriginalLine}).",
                        originalLine, filePath, start + 1,
                        macroDefFilePath: def.OriginalFilePath, macroDefLine: def.OriginalLine);
                    // Consume to end-of-line so the rest doesn't leak.
                    int remove = result.Length - start;
                    result = result.Remove(start, remove);
                    rewritten = true;
                    continue;
                }
                args = parsed;
                // argsEnd is just past ')'. Removing from start to argsEnd takes out the whole
                // invocation.
                argsEnd = end + 1; // past the ')'
            }

            // Validate argument count: too few or too many is diagnosed, not
            // silently accepted or dropped.
            List<string>? argValues = null;
            if (def.IsFunctionLike)
            {
                var validationError = ValidateAndBuildArgumentValues(def, args!, out argValues);
                if (validationError != null)
                {
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.MacroArgumentCountMismatch,
                        PreprocessorSeverity.Error, validationError, originalLine,
                        filePath, start + 1);
                    // The whole invocation is removed. "`M(1,2,3)" for a two-parameter M leaves
                    // nothing behind.
                    int remove = Math.Min(argsEnd - start, result.Length - start);
                    result = result.Remove(start, remove);
                    rewritten = true;
                    continue;
                }
            }

            // Detect recursion: if this macro is already in the visiting chain, emit
            // a diagnostic and drop the invocation.
            if (visiting.Contains(name))
            {
                ReportRecursion(ctx, name, visiting, filePath, originalLine, start);
                int remove = Math.Min(argsEnd - start, result.Length - start);
                result = result.Remove(start, remove);
                rewritten = true;
                continue;
            }

            // Expansion budget gate. If the estimated substitution would tip
            // the file over the remaining budget, stop with ONE diagnostic and
            // return the text expanded so far.
            if (def.IsFunctionLike && def.Parameters.Count > 0 && argValues is not null)
            {
                long estimated = EstimateSubstitutionCost(def.Body, def.Parameters, argValues);
                if (estimated > ctx.RemainingExpansionBudget)
                {
                    ReportExpansionBudgetExceeded(ctx, name, def, filePath, originalLine, start + 1);
                    // Tokens to the left stay unexpanded. The exceeded flag stops every further
                    // expansion in the run.
                    return result;
                }
            }

            // Build the expanded body.
            var expandedBody = def.IsFunctionLike && def.Parameters.Count > 0
                ? SubstituteParameters(def.Body, def.Parameters, argValues!)
                : def.Body;

            // Perform token-paste (`` ) within the expanded body.
            expandedBody = ApplyTokenPasting(expandedBody, ctx, filePath, originalLine, start + 1);

            // Capture the first (outermost) expanded macro for diagnostic
            // provenance. Inner recursion leaves this unchanged.
            if (visiting.Count == 0)
            {
                topMacroName = name;
                topMacroDefFilePath = def.OriginalFilePath;
                topMacroDefLine = def.OriginalLine;
            }

            // Recursively expand macros inside the expansion (unless too deep).
            visiting.Add(name);
            // The chain may hold 64 macros. Adding a 65th drops that expansion to empty text.
            string recursivelyExpanded = visiting.Count > MaxMacroExpansionDepth
                ? "" // depth cap hit - the expansion is dropped
                : ExpandText(expandedBody, ctx, visiting, filePath, originalLine, ref rewritten,
                    ref topMacroName, ref topMacroDefFilePath, ref topMacroDefLine);
            visiting.RemoveAt(visiting.Count - 1);
            // If an inner level blew the budget, this call site is left as written.
            if (ctx.ExpansionBudgetExceeded)
                return result;

            // Splice into the line and keep scanning: references to the left
            // in the original text must still expand.
            int removed = Math.Min(argsEnd - start, result.Length - start);
            // Growth is the new text length minus the call text it replaces. Shrinking never
            // refunds budget. "`W" (2 chars) becoming "32'hFFFF_FFFF" (13) costs 11.
            long returnedGrowth = recursivelyExpanded.Length - removed;
            if (returnedGrowth > 0)
            {
                // Recursive text has already consumed its budget, but the
                // slice replacing the call site must still be accounted for.
                if (returnedGrowth > ctx.RemainingExpansionBudget)
                {
                    ReportExpansionBudgetExceeded(ctx, name, def, filePath, originalLine, start + 1);
                    return result;
                }
                ctx.RemainingExpansionBudget -= returnedGrowth;
            }
            // Edits at or after start leave the offsets of tokens further left unchanged.
            result = result.Remove(start, removed).Insert(start, recursivelyExpanded);
            rewritten = true;
        }

        return result;
    }

    private static void ReportExpansionBudgetExceeded(PreprocessContext ctx, string macroName,
        HdlMacroDefinition def, string filePath, int line, int column)
    {
        // Reports only once per run. Later hits return quietly.
        if (ctx.ExpansionBudgetExceeded) return;
        ctx.ExpansionBudgetExceeded = true;
        ctx.RemainingExpansionBudget = 0;
        AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.MacroExpansionBudgetExceeded,
            PreprocessorSeverity.Error,
            $"Macro expansion exceeded the safe output budget of " +
            $"{MaxMacroExpansionOutputChars.ToString("N0", CultureInfo.InvariantCulture)} characters while " +
            $"expanding `{macroName} (defined at {DisplayPath(def.OriginalFilePath)}:{def.OriginalLine}). " +
            $"Expansion stopped and this file was not fully preprocessed. Reduce recursive or " +
            $"repeatedly-nested macro definitions.",
            line, filePath, column, def.OriginalFilePath, def.OriginalLine);
    }

    /// <summary>
    /// Returns null when the argument count is compatible with the definition;
    /// otherwise returns a diagnostic message describing the mismatch.
    /// </summary>
    private static string? ValidateAndBuildArgumentValues(
        HdlMacroDefinition def, List<string> args, out List<string>? argValues)
    {
        argValues = null;
        // Only the last parameter can be variadic. HandleDefine rejects any other position.
        bool isVariadic = def.Parameters.Count > 0 && def.Parameters[^1].IsVariadic;

        // A macro declared with an empty parameter list accepts a call with
        // a single empty argument.
        if (def.Parameters.Count == 0 && args.Count == 1 && args[0].Trim().Length == 0)
        {
            argValues = new List<string>();
            return null;
        }

        int requiredCount = isVariadic ? def.Parameters.Count - 1 : def.Parameters.Count;
        int minimumRequired = 0;
        // Counts the leading parameters without defaults. For (a, b=1, c=2) this is 1, so calls
        // with one to three arguments are valid.
        for (int p = 0; p < requiredCount; p++)
        {
            if (def.Parameters[p].DefaultValue != null) break;
            minimumRequired = p + 1;
        }

        string location = $"(macro `{def.Name} defined at {DisplayPath(def.OriginalFilePath)}:{def.OriginalLine})";

        // The minimum applies to the number of positions given. An empty argument in a given
        // position is kept as empty text, and defaults fill only positions past args.Count.
        if (args.Count < minimumRequired)
            return $"Macro `{def.Name} expects at least {minimumRequired} argument(s) but was called " +
                   $"with {args.Count} (too few) {location}.";
        if (!isVariadic && args.Count > requiredCount)
            return $"Macro `{def.Name} expects {requiredCount} argument(s) but was called " +
                   $"with {args.Count} (too many) {location}.";

        // Build argValues aligned to Parameters: trailing parameters the call
        // did not supply take their declared defaults, and the variadic
        // parameter collects every surplus argument.
        var values = new List<string>(def.Parameters.Count);
        for (int p = 0; p < requiredCount; p++)
            values.Add(p < args.Count ? args[p] : (def.Parameters[p].DefaultValue ?? ""));
        if (isVariadic)
            values.Add(args.Count > requiredCount
                ? string.Join(",", args.Skip(requiredCount))
                : "");
        argValues = values;
        return null;
    }

    /// <summary>
    /// Applies token-paste: "``" between two tokens joins them into one.
    /// Removes whitespace on either side of the paste operator.
    /// Runs BEFORE recursive macro expansion so pasted identifiers get a
    /// second macro-lookup pass once concatenated.
    /// </summary>
    private static string ApplyTokenPasting(string text, PreprocessContext ctx, string filePath, int line, int column)
    {
        // Text without "``" is returned as is, and no builder is allocated.
        if (!text.Contains("``", StringComparison.Ordinal)) return text;

        var sb = new StringBuilder(text.Length);
        int n = text.Length;
        int i = 0;

        while (i < n)
        {
            char ch = text[i];

            // Preserve string literal contents.
            if (ch == '"')
            {
                int start = i; i++;
                while (i < n)
                {
                    if (text[i] == '\\' && i + 1 < n) { i += 2; continue; }
                    if (text[i] == '"') { i++; break; }
                    i++;
                }
                sb.Append(text, start, i - start);
                continue;
            }

            if (ch == '`' && i + 1 < n && text[i + 1] == '`')
            {
                // Paste operator. Drop preceding whitespace; skip the two backticks.
                char? prev = null;
                // Only trailing spaces and tabs already in the output are dropped. Earlier text is
                // not rescanned.
                int trim = sb.Length;
                while (trim > 0 && (sb[trim - 1] == ' ' || sb[trim - 1] == '\t')) trim--;
                if (trim > 0) prev = sb[trim - 1];
                sb.Length = trim;

                i += 2;
                while (i < n && (text[i] == ' ' || text[i] == '\t')) i++;
                // next is only looked at here. The next pass of the loop appends it.
                char? next = i < n ? text[i] : null;

                // The characters joined on either side must be identifier
                // characters; otherwise the paste is reported (the join
                // still happens).
                bool prevOk = prev is null || char.IsLetterOrDigit(prev.Value) || prev.Value == '_';
                bool nextOk = next is null || char.IsLetterOrDigit(next.Value) || next.Value == '_';
                // Reported at the invocation's column, not at the paste's place in the body.
                if (!prevOk || !nextOk)
                {
                    AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.InvalidTokenPaste,
                        PreprocessorSeverity.Error,
                        $"Token paste ('``') would join '{prev}' and '{next}' into something that " +
                        $"cannot be a single valid token.",
                        line, filePath, column);
                }
                continue;
            }

            sb.Append(ch);
            i++;
        }

        return sb.ToString();
    }

    private static void ReportRecursion(PreprocessContext ctx, string name, List<string> visiting,
        string filePath, int originalLine, int column)
    {
        // For example, "A -> B -> A". The column passed is a 0-based offset, so +1 makes it
        // 1-based.
        var chain = string.Join(" -> ", visiting) + " -> " + name;
        AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.RecursiveMacroExpansion,
            PreprocessorSeverity.Error,
            $"Recursive macro expansion detected for `{name} (chain: {chain}).",
            originalLine, filePath, column + 1);
    }

    /// <summary>
    /// Parses comma-separated arguments of a macro call: <c>`NAME(arg1, arg2)</c>.
    /// Arguments are returned untrimmed. Respects string literals, nested
    /// parens, and commas inside brackets or braces.
    /// </summary>
    private static (List<string> Args, int EndIndex, bool Malformed) ParseInvocationArguments(string text, int openParenIndex)
    {
        var parsed = new List<string>();
        var current = new StringBuilder();
        // Brackets and braces guard commas but not ')'. "`M({a,b}, c)" has two arguments, and a
        // ')' inside braces still ends the call.
        int depth = 0, bracketDepth = 0;
        int i = openParenIndex;
        int n = text.Length;

        while (i < n)
        {
            char ch = text[i];

            if (ch == '"')
            {
                int start = i;
                i++;
                while (i < n)
                {
                    if (text[i] == '\\' && i + 1 < n) { i += 2; continue; }
                    if (text[i] == '"') { i++; break; }
                    i++;
                }
                current.Append(text, start, i - start);
                continue;
            }

            if (ch == '(')
            {
                depth++;
                if (depth > 1) current.Append(ch);
                i++;
                continue;
            }
            if (ch == ')')
            {
                depth--;
                if (depth == 0)
                {
                    parsed.Add(current.ToString());
                    // Returns the index of the closing ')'. "`M()" gives one empty argument.
                    return (parsed, i, false);
                }
                current.Append(ch);
                i++;
                continue;
            }
            if (ch is '[' or '{')
            {
                bracketDepth++;
            }
            else if (ch is ']' or '}' && bracketDepth > 0)
            {
                // An unmatched ']' or '}' is ignored rather than driving the depth negative.
                bracketDepth--;
            }
            if (ch == ',' && depth == 1 && bracketDepth == 0)
            {
                parsed.Add(current.ToString());
                current.Clear();
                i++;
                continue;
            }

            current.Append(ch);
            i++;
        }

        // The text ended before the call closed.
        return (parsed, -1, true);
    }

    /// <summary>
    /// Returns a conservative estimate of the maximum character count the
    /// expanded body could reach, used to gate the per-file expansion budget
    /// before any substitution actually happens.
    ///
    /// The estimate: the body length plus, for every occurrence of a
    /// parameter name in the body, the full length of its argument value,
    /// saturating at <see cref="long.MaxValue"/>.
    /// </summary>
    private static long EstimateSubstitutionCost(string body,
        IReadOnlyList<HdlMacroParameter> parameters,
        IReadOnlyList<string> argValues)
    {
        long total = body.Length;
        for (int p = 0; p < parameters.Count && p < argValues.Count; p++)
        {
            string name = parameters[p].Name;
            if (name.Length == 0) continue;
            // Count non-overlapping occurrences of the name in the body via
            // IndexOf stride.
            int hits = 0;
            // Counts raw substring hits, not whole words, so the estimate may exceed the real
            // size. Body "a+aa" with a five-character argument for a: 4 + 3 × 5 = 19.
            int searchFrom = body.IndexOf(name, StringComparison.Ordinal);
            while (searchFrom >= 0)
            {
                hits++;
                // Coarse cap so adversarial bodies cannot loop forever.
                if (hits > 100_000) break;
                searchFrom = body.IndexOf(name, searchFrom + name.Length, StringComparison.Ordinal);
            }
            long contribution = (long)hits * argValues[p].Length;
            // Saturating addition: a huge product pins the total at long.MaxValue instead of
            // wrapping negative.
            total = total > long.MaxValue - contribution ? long.MaxValue : total + contribution;
        }
        return total;
    }

    /// <summary>
    /// Substitutes parameter names in body with the call-site argument values
    /// (case-sensitive word matching). Identifiers preceded by a single
    /// backtick are left alone (they are directives or macro references).
    /// </summary>
    internal static string SubstituteParameters(string body, IReadOnlyList<HdlMacroParameter> parameters,
        IReadOnlyList<string> argValues)
    {
        if (parameters.Count == 0) return body;

        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int p = 0; p < parameters.Count && p < argValues.Count; p++)
        {
            // A repeated parameter name takes the value of its last position.
            map[parameters[p].Name] = argValues[p];
            if (parameters[p].IsVariadic)
            {
                // __VA_ARGS__ always stands for the same value as the variadic parameter's own
                // name.
                map["__VA_ARGS__"] = argValues[p];
            }
        }
        if (map.Count == 0) return body;

        var sb = new StringBuilder(body.Length);
        int n = body.Length;
        int i = 0;
        while (i < n)
        {
            char ch = CharAt(i);
            // Parameter names inside string literals are never substituted.
            if (ch == '"')
            {
                int start = i; i++;
                while (i < n)
                {
                    if (body[i] == '\\' && i + 1 < n) { i += 2; continue; }
                    if (body[i] == '"') { i++; break; }
                    i++;
                }
                sb.Append(body, start, i - start);
                continue;
            }

            // A backtick before __VA_ARGS__ is dropped so the variadic
            // name is substituted like a plain parameter.
            if (ch == '`' && map.ContainsKey("__VA_ARGS__") && i + 1 + "__VA_ARGS__".Length <= n
                && string.CompareOrdinal(body, i + 1, "__VA_ARGS__", 0, "__VA_ARGS__".Length) == 0)
            {
                i++;
                continue;
            }

            if (char.IsLetter(ch) || ch == '_')
            {
                int start = i;
                // A protected backtick-macro reference (`NAME) - the preceding
                // char being a SINGLE backtick (not double).
                bool protected_ = start > 0 && body[start - 1] == '`' && (start < 2 || body[start - 2] != '`');

                i++;
                while (i < n && (char.IsLetterOrDigit(body[i]) || body[i] == '_')) i++;
                var name = body[start..i];
                if (name == "__VA_ARGS__") protected_ = false;

                if (!protected_ && map.TryGetValue(name, out var val))
                    sb.Append(val);
                else
                    sb.Append(name);
                continue;
            }

            sb.Append(ch);
            i++;
        }

        return sb.ToString();

        // Local helper kept tiny to avoid hiding the index arithmetic above.
        char CharAt(int idx) => body[idx];
    }

    // ------------------------------------------------------------------
    // Output helpers
    // ------------------------------------------------------------------

    private static void EmitLine(PreprocessContext ctx, string text, string filePath, int originalLine, bool isFromInclude,
        bool columnsReliable = true,
        IReadOnlyList<(int Column, int OriginLine)>? argumentSegments = null,
        string? expandedMacroName = null,
        string? macroDefFilePath = null,
        int? macroDefLine = null,
        int undefinedMacroColumn = 0)
    {
        if (isFromInclude)
        {
            // Included text is metered against the same budget as macro
            // expansion, so a header included many times cannot grow the
            // output without bound.
            if (ctx.ExpansionBudgetExceeded) return;
            // One extra character for the "\n" that joins this line to the next.
            long cost = (long)text.Length + 1; // one joined line
            if (cost > ctx.RemainingExpansionBudget)
            {
                ctx.ExpansionBudgetExceeded = true;
                ctx.RemainingExpansionBudget = 0;
                AddDiagnostic(ctx, HdlPreprocessorDiagnosticId.IncludeOutputBudgetExceeded, PreprocessorSeverity.Error,
                    $"Included files produced more text than the safe budget of " +
                    $"{MaxMacroExpansionOutputChars.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} " +
                    $"characters. Preprocessing stopped and this file was not fully processed. " +
                    $"Check for a header included from many nesting levels, or one that " +
                    $"includes itself indirectly.",
                    originalLine, filePath);
                return;
            }
            ctx.RemainingExpansionBudget -= cost;
        }

        // Output and SourceMap always grow together, so index k in each describes the same line.
        ctx.Output.Add(text);
        ctx.SourceMap.Append(new HdlPreprocessedLineMapping(
            filePath, originalLine, isFromInclude,
            ColumnsReliable: columnsReliable,
            ArgumentSegments: argumentSegments,
            ExpandedMacroName: expandedMacroName,
            MacroDefFilePath: macroDefFilePath,
            MacroDefLine: macroDefLine,
            UndefinedMacroColumn: undefinedMacroColumn));
    }

    private static void AddDiagnostic(PreprocessContext ctx, string id, PreprocessorSeverity severity,
        string message, int line, string? file, int column = 1,
        string? macroDefFilePath = null, int? macroDefLine = null)
    {
        ctx.Diagnostics.Add(new HdlPreprocessorDiagnostic(
            id, severity, message, line, column, file,
            macroDefFilePath, macroDefLine));
    }

    /// <summary>
    /// Include-size diagnostic: names the file and the observed size against
    /// the safe analysis limit.
    /// </summary>
    internal static string BuildTooLargeMessage(string path, long observedBytes)
    {
        return $"'{DisplayPath(path)}' is {HdlSourceSizeLimit.DescribeSize(observedBytes)}, " +
               $"which exceeds the safe analysis limit of {HdlSourceSizeLimit.DescribeSize(HdlSourceSizeLimit.MaxSourceBytes)}. " +
               $"Analysis of this file was skipped. Split generated source, or exclude " +
               $"it from the project if it was added unintentionally.";
    }

    private static string DisplayPath(string filePath)
    {
        // Only the file name is shown. Empty paths show as "<source>".
        return filePath.Length > 0 ? Path.GetFileName(filePath) : "<source>";
    }

    // ------------------------------------------------------------------
    // Run state
    // ------------------------------------------------------------------

    private sealed class PreprocessContext
    {
        /// <summary>
        /// Deepest conditional nesting reached anywhere in the run, included files counted.
        /// </summary>
        public int MaxNestingDepth { get; set; }
        public IReadOnlyDictionary<string, string>? IncludeTextOverrides { get; init; }
        public IHdlIncludeTextSource? IncludeTextSource { get; init; }
        public bool InsideProtected { get; set; }
        public int ProtectedStartLine { get; set; }
        public string? ActiveTimescale { get; set; }
        public string? ActiveDefaultNettype { get; set; }
        public bool ActiveCelldefine { get; set; }
        public string? ActiveUnconnectedDrive { get; set; }
        public string? ProjectRootDirectory { get; set; }
        public bool InsideTranslateOff { get; set; }
        public int TranslateOffStartLine { get; set; }
        public CancellationToken CancellationToken { get; init; }
        public bool ExpansionBudgetExceeded { get; set; }
        /// <summary>
        /// 0 when the current line has no undefined macro reference, otherwise the 1-based column
        /// of the leftmost one.
        /// </summary>
        public int LineUndefinedMacroColumn { get; set; }

        /// <summary>True while processing text from an included file.</summary>
        public bool InsideInclude => IncludeChain.Count > 1;

        public List<string> Output { get; } = new();
        public HdlSourceMap SourceMap { get; } = new();
        public List<HdlPreprocessorDiagnostic> Diagnostics { get; } = new();
        public HdlMacroTable Macros { get; } = new();
        public List<HdlConditionalFrame> ConditionalStack { get; } = new();
        public List<int> UnterminatedIfDirectiveLines { get; } = new();
        /// <summary>
        /// Files on the current include stack, as lower-cased full paths, used for cycle detection.
        /// </summary>
        public HashSet<string> OpenFiles { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> IncludeChain { get; } = new();
        public List<HdlIncludeRecord> Includes { get; } = new();
        public List<HdlUnresolvedIncludeRecord> UnresolvedIncludes { get; } = new();
        public List<HdlIncludeInstance> IncludeInstances { get; } = new();
        public List<HdlMacroEvent> MacroEvents { get; } = new();
        /// <summary>
        /// The root file's directory plus "\n", the first part of every resolution cache key.
        /// </summary>
        public string ResolutionKeyPrefix { get; init; } = "";
        public string ProtectedStartFile { get; set; } = "";
        public List<HdlProtectedRegion> ProtectedRegions { get; } = new();
        public List<HdlDirectiveRecord> Directives { get; } = new();
        public IReadOnlyList<string> IncludeDirectories { get; set; } = Array.Empty<string>();
        public string TranslateOffStartFile { get; set; } = "";
        public List<HdlTranslateOffRegion> TranslateOffRegions { get; } = new();
        public List<HdlCasePragmaRecord> CasePragmas { get; } = new();
        /// <summary>
        /// One budget for the whole run, shared by macro expansion growth and included-file lines.
        /// </summary>
        public long RemainingExpansionBudget { get; set; } = MaxMacroExpansionOutputChars;
        public IReadOnlyList<string> AllowedIncludeRoots { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Written paths whose blocked-include diagnostic has already been given, compared ignoring
        /// case.
        /// </summary>
        public HashSet<string> BlockedIncludesReported { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<HdlMacroUsage> MacroUsages { get; } = new();
        /// <summary>
        /// False only while a gathered multi-line invocation is being expanded.
        /// </summary>
        public bool LineColumnsReliable { get; set; } = true;
    }
}
