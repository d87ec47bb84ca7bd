using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.Editor;

/// <summary>
/// Finds the partner of the delimiter at the caret over a token stream: <c>( ) [ ] { }</c> and the
/// keyword pairs (<c>begin</c>/<c>end</c>, <c>case</c>/<c>endcase</c>, <c>module</c>/<c>endmodule</c>,
/// <c>fork</c>/<c>join</c>, ...). Pairs are matched with one stack per family, like the folding
/// scanner: a closer with no opener of its kind is unmatched, and openers left open above a
/// matching one are unmatched too. Comments and strings never count, since they are single tokens.
/// </summary>
internal static class HdlDelimiterMatcher
{
    /// <summary>
    /// Maps each opener keyword to its family. Several keywords share one family, such as casez and
    /// casex with case.
    /// </summary>
    private static readonly Dictionary<string, string> KeywordOpeners = new(StringComparer.Ordinal)
    {
        ["module"] = "module", ["macromodule"] = "module", ["interface"] = "interface", ["package"] = "package",
        ["class"] = "class", ["function"] = "function", ["task"] = "task", ["generate"] = "generate",
        ["begin"] = "begin", ["case"] = "case", ["casez"] = "case", ["casex"] = "case", ["randcase"] = "case",
        ["fork"] = "fork", ["covergroup"] = "covergroup", ["clocking"] = "clocking", ["property"] = "property",
        ["sequence"] = "sequence", ["program"] = "program", ["checker"] = "checker", ["primitive"] = "primitive",
        ["specify"] = "specify", ["table"] = "table", ["config"] = "config",
    };

    /// <summary>
    /// The values must equal the family names in KeywordOpeners, or a closer never finds its
    /// opener.
    /// </summary>
    private static readonly Dictionary<string, string> KeywordClosers = new(StringComparer.Ordinal)
    {
        ["endmodule"] = "module", ["endinterface"] = "interface", ["endpackage"] = "package", ["endclass"] = "class",
        ["endfunction"] = "function", ["endtask"] = "task", ["endgenerate"] = "generate", ["end"] = "begin",
        ["endcase"] = "case", ["join"] = "fork", ["join_any"] = "fork", ["join_none"] = "fork",
        ["endgroup"] = "covergroup", ["endclocking"] = "clocking", ["endproperty"] = "property",
        ["endsequence"] = "sequence", ["endprogram"] = "program", ["endchecker"] = "checker",
        ["endprimitive"] = "primitive", ["endspecify"] = "specify", ["endtable"] = "table", ["endconfig"] = "config",
    };

    /// <summary>
    /// The match for the delimiter that starts at the caret or, failing that, ends at it; null when
    /// the caret touches no delimiter.
    /// </summary>
    public static DelimiterMatch? FindAt(IReadOnlyList<Token>? tokens, int caretOffset)
    {
        if (tokens is null || tokens.Count == 0)
            return null;

        int at = -1;
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            // Skips non-delimiters, including opener keywords in a bodyless form such as "typedef
            // class".
            if (FamilyOf(tokens, i) is null)
                continue;
            // A delimiter that covers or starts at the caret wins at once.
            if (t.StartOffset <= caretOffset && caretOffset < t.EndOffset)
            {
                at = i;
                break;
            }
            // A delimiter that ends at the caret is remembered, but a later one that starts at the
            // caret replaces it.
            if (t.EndOffset == caretOffset)
                at = i; // keep looking for a delimiter starting here, which wins
        }
        if (at < 0)
            return null;

        // Pairing runs over the whole stream on every call, so each lookup costs time linear in
        // the token count.
        var partners = Pair(tokens);
        var token = tokens[at];
        if (partners.TryGetValue(at, out int partner))
        {
            var other = tokens[partner];
            // Orders the two segments so that First is always the earlier one in the text.
            return partner > at
                ? new DelimiterMatch(token.StartOffset, token.Length, other.StartOffset, other.Length)
                : new DelimiterMatch(other.StartOffset, other.Length, token.StartOffset, token.Length);
        }
        return new DelimiterMatch(token.StartOffset, token.Length, token.StartOffset, 0);
    }

    /// <summary>Every matched opener and closer index, mapped to its partner's index.</summary>
    private static Dictionary<int, int> Pair(IReadOnlyList<Token> tokens)
    {
        var partners = new Dictionary<int, int>();
        // All bracket kinds share one stack. A closer pops through to the nearest opener of its
        // kind, so "( [ )" pairs the parentheses and leaves "[" unmatched.
        var brackets = new Stack<int>();
        // Keywords use their own stack, so a stray bracket never breaks begin/end matching.
        var keywords = new Stack<(int Index, string Family)>();
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            switch (t.Kind)
            {
                case TokenKind.LParen or TokenKind.LBracket or TokenKind.LBrace:
                    brackets.Push(i);
                    continue;
                case TokenKind.RParen or TokenKind.RBracket or TokenKind.RBrace:
                    var open = OpenerOf(t.Kind);
                    // A closer with no opener of its kind leaves the stack untouched.
                    if (!brackets.Any(b => tokens[b].Kind == open))
                        continue;
                    while (brackets.Count > 0)
                    {
                        int b = brackets.Pop();
                        if (tokens[b].Kind == open)
                        {
                            partners[b] = i;
                            partners[i] = b;
                            break;
                        }
                    }
                    continue;
            }
            if (t.Kind != TokenKind.Keyword)
                continue;
            if (IsKeywordOpener(tokens, i, out string? family))
            {
                keywords.Push((i, family!));
            }
            else if (KeywordClosers.TryGetValue(t.Text, out string? closes))
            {
                if (!keywords.Any(k => k.Family == closes))
                    continue;
                while (keywords.Count > 0)
                {
                    var (index, f) = keywords.Pop();
                    if (f == closes)
                    {
                        partners[index] = i;
                        partners[i] = index;
                        break;
                    }
                }
            }
        }
        return partners;
    }

    private static string? FamilyOf(IReadOnlyList<Token> tokens, int i)
    {
        var t = tokens[i];
        if (t.Kind is TokenKind.LParen or TokenKind.RParen)
            return "()";
        if (t.Kind is TokenKind.LBracket or TokenKind.RBracket)
            return "[]";
        if (t.Kind is TokenKind.LBrace or TokenKind.RBrace)
            return "{}";
        if (t.Kind != TokenKind.Keyword)
            return null;
        if (IsKeywordOpener(tokens, i, out string? family))
            return family;
        return KeywordClosers.TryGetValue(t.Text, out string? closes) ? closes : null;
    }

    /// <summary>
    /// Whether a keyword opens a block that has a closer. Forms without one are not openers:
    /// <c>extern</c>/<c>pure virtual</c>/DPI <c>import</c> and <c>export</c> prototypes, <c>typedef class</c>,
    /// <c>wait fork</c>/<c>disable fork</c>, <c>virtual interface</c>, <c>interface class</c> (its <c>class</c> opens),
    /// and assertion uses of <c>property</c>/<c>sequence</c>.
    /// </summary>
    private static bool IsKeywordOpener(IReadOnlyList<Token> tokens, int i, out string? family)
    {
        if (!KeywordOpeners.TryGetValue(tokens[i].Text, out family))
            return false;
        string previous = PreviousSignificant(tokens, i, 1);
        switch (family)
        {
            case "function" or "task":
                // Looks up to three significant tokens back, which covers forms like import
                // "DPI-C" function.
                for (int back = 1; back <= 3; back++)
                {
                    if (PreviousSignificant(tokens, i, back) is "extern" or "pure" or "import" or "export")
                        return false;
                }
                return true;
            case "class":
                return previous != "typedef";
            case "fork":
                return previous is not ("wait" or "disable");
            case "interface":
                // In "interface class" the class keyword opens the block, not interface.
                return previous != "virtual" && NextSignificant(tokens, i) != "class";
            case "property" or "sequence":
                return previous is not ("assert" or "assume" or "cover" or "expect" or "restrict");
            default:
                return true;
        }
    }

    private static string PreviousSignificant(IReadOnlyList<Token> tokens, int i, int count)
    {
        for (int j = i - 1; j >= 0; j--)
        {
            if (tokens[j].IsTrivia)
                continue;
            if (--count == 0)
                return tokens[j].Kind == TokenKind.StringLiteral ? "\"" : tokens[j].Text;
        }
        // When the count runs past the start of the stream, the result is an empty string.
        return "";
    }

    private static string NextSignificant(IReadOnlyList<Token> tokens, int i)
    {
        for (int j = i + 1; j < tokens.Count; j++)
        {
            if (!tokens[j].IsTrivia)
                return tokens[j].Text;
        }
        return "";
    }

    /// <summary>
    /// Callers pass only right brackets, so the default arm stands for RBrace.
    /// </summary>
    private static TokenKind OpenerOf(TokenKind closer) => closer switch
    {
        TokenKind.RParen => TokenKind.LParen,
        TokenKind.RBracket => TokenKind.LBracket,
        _ => TokenKind.LBrace,
    };
}
