/*
 * Removes the bodies of named modules from a token stream while keeping each module's header, its
 * endmodule and any input, output, inout, parameter, localparam, typedef or import declarations in
 * the body. Apply finds each module or macromodule keyword that names a listed module. TryCut
 * finds where the header ends, walks the body counting nested blocks and brackets until the
 * top-level endmodule, and clears keep flags for body tokens outside kept declarations. Apply then
 * rebuilds the token list and drops lexer diagnostics on fully removed lines. Each cut also
 * records which original file lines were dropped or preserved, resolved through the source map.
 */
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// Discards IP black-box module bodies before shared body analysis, keeping the module
/// declaration header and the body's interface declarations (ports, parameters, typedefs,
/// imports) visible, and records which original source lines were dropped or preserved.
/// </summary>
internal static class HdlIpBlackBoxBoundary
{
    /// <summary>
    /// Lex is either the untouched input or the filtered stream; Regions is empty whenever nothing
    /// was cut.
    /// </summary>
    internal sealed record Result(LexResult Lex, IReadOnlyList<HdlIpBlackBoxRegion> Regions);

    public static Result Apply(LexResult lex, IReadOnlySet<string> moduleNames, HdlSourceMap sourceMap, string filePath)
    {
        IReadOnlyList<Token> tokens = lex.Tokens;
        Result notCut = new(lex, Array.Empty<HdlIpBlackBoxRegion>());
        // Skips the scan when no identifier or escaped identifier anywhere in the stream matches a
        // listed name.
        if (moduleNames.Count == 0 || !tokens.Any(t => t.Kind is TokenKind.Identifier or TokenKind.EscapedIdentifier
            && moduleNames.Contains(t.Text)))
        {
            return notCut;
        }

        // Flags start true, so only TryCut can mark a token for removal, and only tokens inside a
        // successfully cut body.
        bool[] keep = new bool[tokens.Count];
        Array.Fill(keep, true);
        List<HdlIpBlackBoxRegion> regions = [];

        for (int i = 0; i < tokens.Count; i++)
        {
            if (!IsKeyword(tokens[i], "module") && !IsKeyword(tokens[i], "macromodule"))
                continue;

            // extern module declarations are not implementation bodies.
            int? prev = Previous(tokens, i);
            if (prev is int p && IsKeyword(tokens[p], "extern"))
                continue;

            int nameIndex = Next(tokens, i);
            // Skips a lifetime qualifier, as in "module automatic foo", so the name is still
            // found.
            if (nameIndex >= 0 && (IsKeyword(tokens[nameIndex], "automatic") || IsKeyword(tokens[nameIndex], "static")))
                nameIndex = Next(tokens, nameIndex);
            if (nameIndex < 0 || tokens[nameIndex].Kind is not (TokenKind.Identifier or TokenKind.EscapedIdentifier))
                continue;

            if (!moduleNames.Contains(tokens[nameIndex].Text))
                continue;
            // On success the scan resumes after endmodule or its label, so module keywords inside
            // the removed body are not looked at again. On failure nothing is cleared and the scan
            // goes on from the next token.
            if (TryCut(tokens, i, nameIndex, sourceMap, filePath, keep, out int endIndex, out var region))
            {
                regions.Add(region);
                i = endIndex;
            }
        }

        if (regions.Count == 0)
            return notCut;

        // A line holding both kept and dropped tokens lands in both sets.
        HashSet<int> keptLines = [];
        HashSet<int> droppedLines = [];
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].IsTrivia)
                continue;
            (keep[i] ? keptLines : droppedLines).Add(tokens[i].Line);
        }

        List<Token> filtered = new(tokens.Count);
        for (int i = 0; i < tokens.Count; i++)
        {
            if (keep[i])
                filtered.Add(tokens[i]);
        }

        // A diagnostic is dropped only when its line lost tokens and kept none. A line with a kept
        // port and a removed statement keeps its diagnostic.
        List<LexerDiagnostic> diagnostics = lex.Diagnostics
            .Where(d => !droppedLines.Contains(d.Line) || keptLines.Contains(d.Line))
            .ToList();
        return new Result(new LexResult(filtered, diagnostics), regions);
    }

    // ----- cut ------------------------------------------------------------

    private static bool TryCut(IReadOnlyList<Token> tokens, int moduleIndex, int nameIndex, HdlSourceMap sourceMap,
        string filePath, bool[] keep, out int endIndex, out HdlIpBlackBoxRegion region)
    {
        // These defaults are what the caller sees on failure; region is only meaningful when true
        // is returned.
        endIndex = moduleIndex;
        region = null!;
        int depth = 0;
        int after = nameIndex + 1;
        // sawImport marks a package import written before the port list, so that import's
        // semicolon does not end the header. For "module m import p::*; #(...) (...);" the first
        // semicolon clears sawImport, # sets inHeader, and the final semicolon at depth zero ends
        // the header.
        bool inHeader = false, sawImport = false;
        for (; after < tokens.Count; after++)
        {
            Token token = tokens[after];
            if (token.Kind == TokenKind.EndOfFile)
                return false;
            if (token.IsTrivia)
                continue;
            if (depth == 0 && !inHeader && IsKeyword(token, "import"))
                sawImport = true;
            bool foundBodyStart = false;
            switch (token.Kind)
            {
                case TokenKind.LParen:
                case TokenKind.LBracket:
                case TokenKind.LBrace:
                    depth++;
                    // A bracket outside a header import starts the parameter/port header.
                    if (!sawImport)
                        inHeader = true;
                    break;
                case TokenKind.RParen:
                case TokenKind.RBracket:
                case TokenKind.RBrace:
                    // Clamped at zero so a stray closer cannot make later openers look balanced.
                    depth = Math.Max(0, depth - 1);
                    break;
                case TokenKind.Hash when depth == 0 && !sawImport:
                    inHeader = true;
                    break;
                case TokenKind.Semicolon when depth == 0:
                    // A header import ends at its own semicolon; otherwise this ends the header.
                    if (sawImport)
                        sawImport = false;
                    else
                        foundBodyStart = true;
                    break;
            }
            if (foundBodyStart)
                break;
        }

        // Reached only if the list runs out without an EndOfFile token or a header semicolon, so
        // nothing is cut.
        if (after >= tokens.Count)
            return false;

        // Indexed as i - after, where after is the header's closing semicolon, so slot zero is
        // never used.
        bool[] keepBody = new bool[tokens.Count - after];
        int nested = 0;
        int bracketDepth = 0;
        int end = -1;
        // inDeclaration covers a kept declaration up to its top-level semicolon. inDpiImport
        // covers an import followed by a string literal, which is dropped, but its function or
        // task keyword must still not count as a block opener.
        bool inDeclaration = false, inDpiImport = false;
        for (int i = after + 1; i < tokens.Count; i++)
        {
            Token token = tokens[i];
            if (token.Kind == TokenKind.EndOfFile)
                return false;
            if (token.IsTrivia)
            {
                // Whitespace and comments take the state of the declaration they sit in.
                keepBody[i - after] = inDeclaration;
                continue;
            }
            // endmodule and declaration starts are recognised only at the body's top level, so a
            // nested module's endmodule closes the nesting count and does not end the cut.
            if (nested == 0 && bracketDepth == 0 && !inDeclaration && !inDpiImport)
            {
                if (IsKeyword(token, "endmodule"))
                {
                    end = i;
                    break;
                }
                if (token.Kind == TokenKind.Keyword && InterfaceKeywords.Contains(token.Text))
                {
                    // import "DPI..." is a foreign import and is not kept.
                    int next = token.Text == "import" ? Next(tokens, i) : -1;
                    if (next >= 0 && tokens[next].Kind == TokenKind.StringLiteral)
                        inDpiImport = true;
                    else
                        inDeclaration = true;
                }
            }
            // The flag is set after the state update and before the semicolon reset, so both the
            // introducing keyword and the closing semicolon are kept.
            keepBody[i - after] = inDeclaration;
            if (token.Kind is TokenKind.LParen or TokenKind.LBracket or TokenKind.LBrace)
                bracketDepth++;
            else if (token.Kind is TokenKind.RParen or TokenKind.RBracket or TokenKind.RBrace)
                bracketDepth = Math.Max(0, bracketDepth - 1);
            else if (token.Kind == TokenKind.Keyword && !inDeclaration && !inDpiImport)
            {
                // Openers count only when OpensBlock agrees; closers are clamped at zero like
                // brackets.
                if (Openers.Contains(token.Text) && OpensBlock(tokens, i))
                    nested++;
                else if (Closers.Contains(token.Text))
                    nested = Math.Max(0, nested - 1);
            }
            // Semicolons inside parentheses or braces do not end a declaration.
            if (token.Kind == TokenKind.Semicolon && bracketDepth == 0)
            {
                inDeclaration = false;
                inDpiImport = false;
            }
        }

        // Without a top-level endmodule nothing is cut and the caller's keep flags are unchanged.
        if (end < 0)
            return false;

        // Consume `: name` after endmodule; the label stays with the declaration.
        int labelEnd = end;
        // The label is taken only when the colon is followed by an identifier.
        int colon = Next(tokens, end);
        if (colon >= 0 && tokens[colon].Kind == TokenKind.Colon)
        {
            int label = Next(tokens, colon);
            if (label >= 0 && tokens[label].Kind is TokenKind.Identifier or TokenKind.EscapedIdentifier)
                labelEnd = label;
        }

        // Keys come from LineKey on the owner path and original line, and are compared ignoring
        // case.
        HashSet<string> dropped = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> preserved = new(StringComparer.OrdinalIgnoreCase);
        // Copies the body decisions into the shared flags; the header and endmodule keep their
        // default true.
        for (int i = after + 1; i < end; i++)
        {
            keep[i] = keepBody[i - after];
            if (!tokens[i].IsTrivia)
                (keep[i] ? preserved : dropped).Add(OriginalKey(tokens[i], sourceMap, filePath));
        }

        // The header and the endmodule with its optional label share ownership with the declaration.
        for (int i = moduleIndex; i <= after; i++)
        {
            if (!tokens[i].IsTrivia)
                preserved.Add(OriginalKey(tokens[i], sourceMap, filePath));
        }

        for (int i = end; i <= labelEnd; i++)
        {
            if (!tokens[i].IsTrivia)
                preserved.Add(OriginalKey(tokens[i], sourceMap, filePath));
        }

        // A line touched by both kept and dropped tokens is reported only as preserved; "input a;
        // assign x = a;" on one line is preserved.
        dropped.ExceptWith(preserved);

        // Start and end are original lines, and the end is clamped so it is never before the
        // start.
        var moduleMapping = sourceMap.Resolve(tokens[moduleIndex].Line);
        var endMapping = sourceMap.Resolve(tokens[end].Line);
        region = new HdlIpBlackBoxRegion(
            tokens[nameIndex].Text,
            RtlDiagnosticKeyBuilder.NormalizePath(Owner(moduleMapping, filePath)),
            moduleMapping.OriginalLine,
            Math.Max(endMapping.OriginalLine, moduleMapping.OriginalLine),
            dropped,
            preserved);
        // The caller sets its loop index here, then its increment moves past the label or
        // endmodule.
        endIndex = labelEnd;
        return true;
    }

    // Decides whether an opener keyword really starts a nested block inside the body.
    private static bool OpensBlock(IReadOnlyList<Token> tokens, int index)
    {
        string kind = tokens[index].Text;
        int? prev = Previous(tokens, index);
        Token before = prev is int p ? tokens[p] : default;
        switch (kind)
        {
            case "fork":
                // wait fork and disable fork are statements, not blocks.
                return !IsKeyword(before, "wait") && !IsKeyword(before, "disable");
            case "property":
            case "sequence":
                // assert property / cover sequence and the like do not open a declaration.
                return before.Kind != TokenKind.Keyword || !AssertionVerbs.Contains(before.Text);
            case "function":
            case "task":
                // extern / pure virtual prototypes and DPI exports have no closing keyword.
                return !IsPrototype(tokens, index);
            case "class":
                return !IsKeyword(before, "typedef");
            case "interface":
                // virtual interface is a type reference; interface class is counted by its class keyword.
                if (IsKeyword(before, "virtual"))
                    return false;
                {
                    int next = Next(tokens, index);
                    return next < 0 || !IsKeyword(tokens[next], "class");
                }
            // A name directly followed by a semicolon refers to a clocking block and opens no new
            // one.
            case "clocking":
                {
                    int name = Next(tokens, index);
                    if (name >= 0 && tokens[name].Kind is TokenKind.Identifier or TokenKind.EscapedIdentifier)
                    {
                        int afterName = Next(tokens, name);
                        if (afterName >= 0 && tokens[afterName].Kind == TokenKind.Semicolon)
                            return false;
                    }
                    return true;
                }
            default:
                return true;
        }
    }

    // Walks back over method qualifiers to an extern, pure or DPI export introducer.
    private static bool IsPrototype(IReadOnlyList<Token> tokens, int index)
    {
        // Walks back over qualifiers, identifiers and "=" until it reaches an introducer. For
        // "extern virtual function" it finds extern and returns true. For a function after a
        // semicolon it stops at once and returns false.
        int? prev = Previous(tokens, index);
        while (prev is int p)
        {
            Token t = tokens[p];
            if (IsKeyword(t, "extern") || IsKeyword(t, "pure") || IsKeyword(t, "export") || t.Kind == TokenKind.StringLiteral)
                return true;
            // Any other token ends the walk with false, so only a run of qualifiers and names can
            // link the keyword to its introducer.
            if (!(IsKeyword(t, "virtual") || IsKeyword(t, "static") || IsKeyword(t, "protected") || IsKeyword(t, "local")
                || IsKeyword(t, "forkjoin") || t.Text == "=" || t.Kind is TokenKind.Identifier or TokenKind.EscapedIdentifier))
                return false;
            prev = Previous(tokens, p);
        }
        return false;
    }

    /// <summary>
    /// Uses the given file path when the mapping carries no original path.
    /// </summary>
    private static string Owner(HdlPreprocessedLineMapping mapping, string filePath)
    {
        return string.IsNullOrEmpty(mapping.OriginalFilePath) ? filePath : mapping.OriginalFilePath;
    }

    /// <summary>
    /// Builds the per-line key used in the dropped and preserved sets of a region.
    /// </summary>
    private static string OriginalKey(Token token, HdlSourceMap sourceMap, string filePath)
    {
        var mapping = sourceMap.Resolve(token.Line);
        return HdlIpBlackBoxRegion.LineKey(Owner(mapping, filePath), mapping.OriginalLine);
    }

    /// <summary>
    /// Keywords that start a kept declaration when they appear at the body's top level.
    /// </summary>
    private static readonly HashSet<string> InterfaceKeywords = new(StringComparer.Ordinal)
    {
        "input", "output", "inout", "parameter", "localparam", "typedef", "import",
    };

    /// <summary>
    /// Includes module and macromodule, so a nested definition raises the count and its endmodule
    /// is not taken as the end of the cut.
    /// </summary>
    private static readonly HashSet<string> Openers = new(StringComparer.Ordinal)
    {
        "begin", "fork", "case", "casex", "casez", "randcase", "randsequence", "generate",
        "function", "task", "specify", "clocking", "covergroup", "property", "sequence", "class",
        "module", "macromodule", "interface", "program", "checker", "primitive", "table", "config",
    };

    private static readonly HashSet<string> Closers = new(StringComparer.Ordinal)
    {
        "end", "join", "join_any", "join_none",
        "endcase", "endsequence", "endgenerate", "endfunction",
        "endtask", "endspecify", "endclocking", "endgroup", "endproperty", "endclass",
        "endmodule", "endinterface", "endprogram", "endchecker",
        "endprimitive", "endtable", "endconfig",
    };

    /// <summary>
    /// A property or sequence keyword right after one of these is part of an assertion statement
    /// and opens no block.
    /// </summary>
    private static readonly HashSet<string> AssertionVerbs = new(StringComparer.Ordinal)
    {
        "assert", "assume", "cover", "restrict", "expect",
    };

    // ----- token helpers ---------------------------------------------------

    private static bool IsKeyword(Token token, string text)
        => token.Kind == TokenKind.Keyword && string.Equals(token.Text, text, StringComparison.Ordinal);

    /// <summary>
    /// Returns -1 both at the end of the list and on EndOfFile, so callers need only one check.
    /// </summary>
    private static int Next(IReadOnlyList<Token> tokens, int index)
    {
        for (int i = index + 1; i < tokens.Count; i++)
        {
            if (!tokens[i].IsTrivia)
                return tokens[i].Kind == TokenKind.EndOfFile ? -1 : i;
        }
        return -1;
    }

    /// <summary>
    /// Returns null when only trivia, or nothing, comes before the index; unlike Next it does not
    /// treat EndOfFile specially.
    /// </summary>
    private static int? Previous(IReadOnlyList<Token> tokens, int index)
    {
        for (int i = index - 1; i >= 0; i--)
        {
            if (!tokens[i].IsTrivia)
                return i;
        }
        return null;
    }
}
