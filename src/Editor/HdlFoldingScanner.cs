using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.Editor;

/// <summary>
/// Pure, stateless fold-region detection over a token stream — no WPF dependency.
/// <c>HdlFoldingScanner.Scan(tokens)</c> returns a sorted region list, with no editor or UI in the loop.
///
/// Bracketing pairs are matched over the token stream <b>with a stack</b>. Only keyword tokens
/// open or close a region, so a signal named like a keyword cannot masquerade as an opener.
/// Block comment tokens met along the way fold like any other multi-line region.
/// </summary>
internal static class HdlFoldingScanner
{
    /// <summary>
    /// SystemVerilog reserves these openers; each closes with a specific closer. A closer that
    /// finds nothing of its kind on the stack is dropped rather than raised — a file with a stray
    /// <c>end</c> folds what it can and ignores the rest.
    /// </summary>
    private static readonly Dictionary<string, HdlFoldKind> Openers = new(StringComparer.Ordinal)
    {
        ["module"]       = HdlFoldKind.Module,
        ["macromodule"]  = HdlFoldKind.Module,
        ["interface"]    = HdlFoldKind.Interface,
        ["package"]      = HdlFoldKind.Package,
        ["class"]        = HdlFoldKind.Class,
        ["function"]     = HdlFoldKind.Function,
        ["task"]         = HdlFoldKind.Task,
        ["generate"]     = HdlFoldKind.Generate,
        ["begin"]        = HdlFoldKind.Begin,
        ["case"]         = HdlFoldKind.Case,
        ["casez"]        = HdlFoldKind.Case,
        ["casex"]        = HdlFoldKind.Case,
        ["randcase"]     = HdlFoldKind.Case,
        ["fork"]         = HdlFoldKind.Fork,
        ["covergroup"]   = HdlFoldKind.Covergroup,
        ["clocking"]     = HdlFoldKind.Clocking,
        ["property"]     = HdlFoldKind.Property,
        ["sequence"]     = HdlFoldKind.Sequence,
        ["program"]      = HdlFoldKind.Program,
        ["checker"]      = HdlFoldKind.Checker,
        ["primitive"]    = HdlFoldKind.Primitive,
        ["specify"]      = HdlFoldKind.Specify,
        ["table"]        = HdlFoldKind.Table,
        ["config"]       = HdlFoldKind.Config,
    };

    /// <summary>
    /// Every value must be a kind used in Openers, or that closer can never match.
    /// </summary>
    private static readonly Dictionary<string, HdlFoldKind> Closers = new(StringComparer.Ordinal)
    {
        ["endmodule"]    = HdlFoldKind.Module,
        ["endinterface"] = HdlFoldKind.Interface,
        ["endpackage"]   = HdlFoldKind.Package,
        ["endclass"]     = HdlFoldKind.Class,
        ["endfunction"]  = HdlFoldKind.Function,
        ["endtask"]      = HdlFoldKind.Task,
        ["endgenerate"]  = HdlFoldKind.Generate,
        ["end"]          = HdlFoldKind.Begin,   // `end` closes `begin` only
        ["endcase"]      = HdlFoldKind.Case,
        ["join"]         = HdlFoldKind.Fork,
        ["join_any"]     = HdlFoldKind.Fork,
        ["join_none"]    = HdlFoldKind.Fork,
        ["endgroup"]     = HdlFoldKind.Covergroup,
        ["endclocking"]  = HdlFoldKind.Clocking,
        ["endproperty"]  = HdlFoldKind.Property,
        ["endsequence"]  = HdlFoldKind.Sequence,
        ["endprogram"]   = HdlFoldKind.Program,
        ["endchecker"]   = HdlFoldKind.Checker,
        ["endprimitive"] = HdlFoldKind.Primitive,
        ["endspecify"]   = HdlFoldKind.Specify,
        ["endtable"]     = HdlFoldKind.Table,
        ["endconfig"]    = HdlFoldKind.Config,
    };

    /// <summary>
    /// A real fold is at least two lines tall. A one-line <c>begin ... end</c> gets no region,
    /// since a collapse gutter on a one-line region is noise.
    /// </summary>
    private const int MinimumFoldLines = 2;

    /// <summary>Keywords that, ahead of an opener keyword, make it a declaration or statement with no body.</summary>
    private static readonly HashSet<string> NonOpeningPrefixes = new(StringComparer.Ordinal)
    {
        "typedef", "extern", "pure", "wait", "disable", "import", "export",
        "assert", "assume", "cover", "expect", "restrict",
    };

    /// <summary>Whether <paramref name="kind"/> is a declaration body rather than bracketing syntax.</summary>
    public static bool IsScopeKind(HdlFoldKind kind) => kind is
        HdlFoldKind.Module or HdlFoldKind.Interface or HdlFoldKind.Package or HdlFoldKind.Class
        or HdlFoldKind.Function or HdlFoldKind.Task or HdlFoldKind.Generate or HdlFoldKind.Covergroup
        or HdlFoldKind.Property or HdlFoldKind.Sequence or HdlFoldKind.Program or HdlFoldKind.Checker;

    /// <summary>Whether <paramref name="kind"/> carries a name after its keyword head.</summary>
    private static bool TakesName(HdlFoldKind kind) => kind is
        HdlFoldKind.Module or HdlFoldKind.Interface or HdlFoldKind.Package or HdlFoldKind.Class
        or HdlFoldKind.Function or HdlFoldKind.Task or HdlFoldKind.Covergroup or HdlFoldKind.Property
        or HdlFoldKind.Sequence or HdlFoldKind.Program or HdlFoldKind.Checker or HdlFoldKind.Primitive
        or HdlFoldKind.Config;

    // ------------------------------------------------------------------ Scan

    /// <summary>
    /// Scans <paramref name="tokens"/> once, left to right, returning the file's fold regions
    /// ordered by <see cref="HdlFoldRegion.StartOffset"/>. Block comment tokens become regions of
    /// their own in the same pass.
    /// </summary>
    public static IReadOnlyList<HdlFoldRegion> Scan(
        IReadOnlyList<Token> tokens,
        CancellationToken cancellationToken = default)
    {
        // A null or empty token list gives an empty result.
        var regions = new List<HdlFoldRegion>();
        if (tokens is null || tokens.Count == 0) return regions;

        // Paths are assigned at open time so the opener's path is known when its children are
        // scanned; the counter keys children of the same parent by kind. Keying any later would
        // number siblings by the order they CLOSE (inner blocks always close first), which is not
        // the order the user sees them appear above.
        var stack = new Stack<OpenEntry>();
        var siblingOrdinals = new Dictionary<(string ParentPath, HdlFoldKind Kind), int>();

        for (int index = 0; index < tokens.Count; index++)
        {
            // Cancellation is checked once every 1024 tokens, keeping the check cheap on large
            // files.
            if ((index & 0x3FF) == 0) cancellationToken.ThrowIfCancellationRequested();
            Token token = tokens[index];

            if (token.Kind == TokenKind.BlockComment)
            {
                // A block comment takes a path and depth under the innermost open region. It is
                // never pushed, so it cannot enclose anything.
                string parentPath = stack.Count > 0 ? stack.Peek().Path : "";
                AddIfWorthFolding(regions, new HdlFoldRegion(
                    token.StartOffset, token.EndOffset, token.Line, EndLineOf(token),
                    HdlFoldKind.BlockComment, null, "/* ... */",
                    NextPath(siblingOrdinals, parentPath, HdlFoldKind.BlockComment, null),
                    stack.Count));
                continue;
            }

            if (token.Kind != TokenKind.Keyword) continue;   // identifiers/punct/pragmas open nothing

            if (Openers.TryGetValue(token.Text, out HdlFoldKind openKind))
            {
                // A bodyless form is skipped entirely and never reaches the stack.
                if (OpensNoBlock(tokens, index, openKind)) continue;
                // The name is resolved at open time because it forms part of the region's path.
                string? name = TakesName(openKind) ? NameAfter(tokens, index, openKind) : null;
                string parentPath = stack.Count > 0 ? stack.Peek().Path : "";
                // Depth is the stack count before the push, so top-level regions have depth 0.
                stack.Push(new OpenEntry(openKind, token.StartOffset, token.Line, name,
                    stack.Count, NextPath(siblingOrdinals, parentPath, openKind, name)));
                continue;
            }

            if (Closers.TryGetValue(token.Text, out HdlFoldKind closeKind))
            {
                // A closer with no opener of its kind on the stack is ignored; otherwise every
                // unclosed opener above the matching one is discarded.
                if (!stack.Any(entry => entry.Kind == closeKind)) continue;

                // Openers popped on the way to the match produce no region, however many lines
                // they span.
                while (stack.Count > 0)
                {
                    OpenEntry opener = stack.Pop();
                    if (opener.Kind == closeKind)
                    {
                        AddIfWorthFolding(regions, new HdlFoldRegion(
                            opener.StartOffset, token.EndOffset, opener.StartLine, EndLineOf(token),
                            opener.Kind, opener.Name, BuildLabel(opener.Kind, opener.Name), opener.Path,
                            opener.Depth));
                        break;
                    }
                }
            }
        }

        // Regions are added when they close, which puts inner regions first. This sort restores
        // start order.
        regions.Sort(static (left, right) => left.StartOffset.CompareTo(right.StartOffset));
        return regions;
    }

    /// <summary>
    /// Whether the opener keyword at <paramref name="keywordIndex"/> opens no body: a forward
    /// <c>typedef class</c>, an <c>extern</c>, <c>pure</c> or DPI <c>import</c>/<c>export</c> prototype,
    /// <c>wait fork</c>, <c>disable fork</c>, an assertion's <c>property</c>/<c>sequence</c>,
    /// <c>virtual interface</c>, or the <c>interface</c> of <c>interface class</c>.
    /// </summary>
    private static bool OpensNoBlock(IReadOnlyList<Token> tokens, int keywordIndex, HdlFoldKind kind)
    {
        // Only the first significant token after the keyword is looked at.
        for (int next = keywordIndex + 1; next < tokens.Count; next++)
        {
            Token following = tokens[next];
            if (following.IsTrivia) continue;
            if (kind == HdlFoldKind.Interface && following.Kind == TokenKind.Keyword && following.Text == "class")
                return true;
            break;
        }

        // Walks back over the run of keywords just before this one, skipping strings so that
        // import "DPI-C" function is found. It stops at the first non-keyword.
        for (int prev = keywordIndex - 1; prev >= 0; prev--)
        {
            Token candidate = tokens[prev];
            if (candidate.IsTrivia || candidate.Kind == TokenKind.StringLiteral) continue;
            if (candidate.Kind != TokenKind.Keyword) break;
            if (NonOpeningPrefixes.Contains(candidate.Text)) return true;
            if (kind == HdlFoldKind.Interface && candidate.Text == "virtual") return true;
        }
        return false;
    }

    private static void AddIfWorthFolding(List<HdlFoldRegion> regions, HdlFoldRegion region)
    {
        // Line counts are inclusive. Start 4 and end 5 make 2 lines and fold, while a region on a
        // single line is dropped.
        if (region.EndLine - region.StartLine + 1 < MinimumFoldLines) return;
        // Regions of zero or negative width are dropped.
        if (region.EndOffset <= region.StartOffset) return;
        regions.Add(region);
    }

    /// <summary>
    /// Path identity is the parent's path plus this region's kind plus either its name or its
    /// ordinal among that parent's unnamed children of that kind. Named regions keep their name
    /// so a reorder of siblings does not reset their identity.
    /// </summary>
    private static string NextPath(
        Dictionary<(string ParentPath, HdlFoldKind Kind), int> ordinals,
        string parentPath, HdlFoldKind kind, string? name)
    {
        // Paths look like "/Module:top/Begin:#0". An unnamed second begin under the same parent
        // becomes "/Module:top/Begin:#1".
        string key = $"{kind}";
        return name is { Length: > 0 } ? $"{parentPath}/{key}:{name}"
                                       : $"{parentPath}/{key}:#{NextOrdinal(ordinals, (parentPath, kind))}";
    }

    private static int NextOrdinal(
        Dictionary<(string ParentPath, HdlFoldKind Kind), int> ordinals,
        (string ParentPath, HdlFoldKind Kind) siblingKey)
    {
        // A missing key reads as 0, so the first unnamed sibling of a kind is #0.
        ordinals.TryGetValue(siblingKey, out int next);
        ordinals[siblingKey] = next + 1;
        return next;
    }

    private static string BuildLabel(HdlFoldKind kind, string? name)
    {
        string head = KeywordFor(kind);
        return name is { Length: > 0 } ? $"{head} {name} ..." : $"{head} ...";
    }

    private static string KeywordFor(HdlFoldKind kind) => kind switch
    {
        HdlFoldKind.Module => "module",
        HdlFoldKind.Interface => "interface",
        HdlFoldKind.Package => "package",
        HdlFoldKind.Class => "class",
        HdlFoldKind.Function => "function",
        HdlFoldKind.Task => "task",
        HdlFoldKind.Generate => "generate",
        HdlFoldKind.Begin => "begin",
        HdlFoldKind.Case => "case",
        HdlFoldKind.Fork => "fork",
        HdlFoldKind.Covergroup => "covergroup",
        HdlFoldKind.Clocking => "clocking",
        HdlFoldKind.Property => "property",
        HdlFoldKind.Sequence => "sequence",
        HdlFoldKind.Program => "program",
        HdlFoldKind.Checker => "checker",
        HdlFoldKind.Primitive => "primitive",
        HdlFoldKind.Specify => "specify",
        HdlFoldKind.Table => "table",
        HdlFoldKind.Config => "config",
        _ => "/*",
    };

    /// <summary>
    /// The first <see cref="TokenKind.Identifier"/> or <see cref="TokenKind.EscapedIdentifier"/>
    /// token that follows the keyword head, skipping trivia and further keywords. Returns
    /// <c>null</c> when any other token comes first.
    /// </summary>
    private static string? NameAfter(IReadOnlyList<Token> tokens, int keywordIndex, HdlFoldKind kind)
    {
        // The name sits after return types and qualifiers, so the first identifier would be wrong.
        if (kind is HdlFoldKind.Function or HdlFoldKind.Task)
        {
            // `function automatic logic [3:0] f(...)` — the name is the LAST identifier before `(`
            // or `;` following the head, not the first (that would be a type).
            return LastIdentifierBeforeHeaderEnd(tokens, keywordIndex);
        }

        // Looks at most 8 tokens ahead, skipping keywords such as automatic. Any other token ends
        // the search with no name.
        for (int next = keywordIndex + 1; next < tokens.Count && next <= keywordIndex + 8; next++)
        {
            Token candidate = tokens[next];
            if (candidate.IsTrivia) continue;
            if (candidate.Kind is TokenKind.Identifier or TokenKind.EscapedIdentifier) return candidate.Text;
            if (candidate.Kind is not TokenKind.Keyword) return null;
        }
        return null;
    }

    private static string? LastIdentifierBeforeHeaderEnd(IReadOnlyList<Token> tokens, int keywordIndex)
    {
        string? lastIdentifier = null;
        // Looks within 24 tokens and stops at "(" or ";". For example, in "function automatic
        // logic [3:0] f(" the result is f. With no such end, it keeps the last identifier seen.
        for (int next = keywordIndex + 1; next < tokens.Count && next <= keywordIndex + 24; next++)
        {
            Token candidate = tokens[next];
            if (candidate.IsTrivia) continue;
            if (candidate.Kind is TokenKind.LParen or TokenKind.Semicolon) break;
            if (candidate.Kind is TokenKind.Identifier or TokenKind.EscapedIdentifier)
                lastIdentifier = candidate.Text;
        }
        return lastIdentifier;
    }

    /// <summary>
    /// The line a token <i>ends</i> on. A <see cref="TokenKind.BlockComment"/> spanning several
    /// physical lines is one token, so <c>Token.Line</c> (its <i>start</i>) alone would make a
    /// multi-line region look one line long.
    /// </summary>
    private static int EndLineOf(Token token)
    {
        // Only '\n' is counted, so a CRLF break counts once and a lone CR counts nothing. A
        // keyword closer has no breaks, so its result is its own line.
        int interiorLines = 0;
        string text = token.Text;
        for (int index = 0; index < text.Length; index++)
            if (text[index] == '\n') interiorLines++;
        return token.Line + interiorLines;
    }

    /// <summary>
    /// One open bracketing construct on the scanner's stack. `(Kind, StartOffset, StartLine, Name,
    /// Depth, Path)` — enough to emit the finished <see cref="HdlFoldRegion"/> at the matching
    /// closer without carrying any tree reference.
    /// </summary>
    private readonly record struct OpenEntry(
        HdlFoldKind Kind,
        int StartOffset,
        int StartLine,
        string? Name,
        int Depth,
        string Path);
}
