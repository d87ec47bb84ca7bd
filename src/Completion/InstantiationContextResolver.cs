using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.Completion;

/// <summary>
/// Reads, from the tokens before the caret, whether the caret sits in a module instantiation's parameter override
/// list or port connection list, and if so at a member name or inside a <c>.name(...)</c> value.
/// </summary>
internal static class InstantiationContextResolver
{
    /// <summary>The instantiation context at <paramref name="caretOffset"/>, or null outside an instantiation.</summary>
    public static InstantiationCaretContext? Resolve(IReadOnlyList<Token>? tokens, int caretOffset)
    {
        if (tokens is null) return null;
        var code = new List<Token>();
        foreach (Token token in tokens)
        {
            if (token.StartOffset >= caretOffset) break;
            if (!IsTrivia(token.Kind)) code.Add(token);
        }
        // The name being typed is the prefix, not part of the context.
        if (code.Count > 0 && code[^1].Kind is TokenKind.Identifier or TokenKind.Keyword && code[^1].EndOffset >= caretOffset)
        {
            code.RemoveAt(code.Count - 1);
        }
        bool dotTyped = code.Count > 0 && code[^1].Kind == TokenKind.Dot;

        int open = FindUnclosedParen(code, code.Count - 1);
        if (open < 0) return null;

        // Inside the parentheses of .name(...): the caret is at a value.
        if (open >= 2 && code[open - 1].Kind == TokenKind.Identifier && code[open - 2].Kind == TokenKind.Dot)
        {
            int listOpen = FindUnclosedParen(code, open - 3);
            if (listOpen < 0 || DescribeList(code, listOpen) is not { } valueList) return null;
            return new InstantiationCaretContext(
                valueList.IsParameterList ? InstantiationCaretKind.ParameterValue : InstantiationCaretKind.ConnectionValue,
                valueList.ModuleType, valueList.InstanceName, UsedNames(code, listOpen), code[open - 1].Text, false);
        }

        if (DescribeList(code, open) is not { } list) return null;
        return new InstantiationCaretContext(
            list.IsParameterList ? InstantiationCaretKind.ParameterName : InstantiationCaretKind.NamedPortOrPositionalValue,
            list.ModuleType, list.InstanceName, UsedNames(code, open), "", dotTyped);
    }

    private readonly record struct ListShape(bool IsParameterList, string ModuleType, string InstanceName);

    /// <summary>What opens at <paramref name="open"/>: <c>type #(</c>, <c>type inst (</c> or <c>type #(...) inst (</c>.</summary>
    private static ListShape? DescribeList(List<Token> code, int open)
    {
        if (open >= 2 && code[open - 1].Kind == TokenKind.Hash && code[open - 2].Kind == TokenKind.Identifier)
        {
            return new ListShape(true, code[open - 2].Text, "");
        }
        if (open < 2 || code[open - 1].Kind != TokenKind.Identifier) return null;

        string instance = code[open - 1].Text;
        if (code[open - 2].Kind == TokenKind.Identifier)
        {
            return open >= 3 && code[open - 3].Kind is TokenKind.Dot or TokenKind.Hash
                ? null
                : new ListShape(false, code[open - 2].Text, instance);
        }
        if (code[open - 2].Kind == TokenKind.RParen)
        {
            int parameterOpen = MatchingOpen(code, open - 2);
            if (parameterOpen >= 2 && code[parameterOpen - 1].Kind == TokenKind.Hash
                && code[parameterOpen - 2].Kind == TokenKind.Identifier)
            {
                return new ListShape(false, code[parameterOpen - 2].Text, instance);
            }
        }
        return null;
    }

    /// <summary>The names already written as <c>.name</c> directly in the list opened at <paramref name="open"/>.</summary>
    private static IReadOnlyCollection<string> UsedNames(List<Token> code, int open)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        int depth = 0;
        for (int i = open + 1; i < code.Count; i++)
        {
            if (code[i].Kind == TokenKind.LParen) depth++;
            else if (code[i].Kind == TokenKind.RParen) depth--;
            else if (depth == 0 && code[i].Kind == TokenKind.Dot && i + 1 < code.Count
                     && code[i + 1].Kind == TokenKind.Identifier)
            {
                used.Add(code[i + 1].Text);
            }
        }
        return used;
    }

    /// <summary>The nearest '(' at or before <paramref name="from"/> still open there; -1 past a statement end.</summary>
    private static int FindUnclosedParen(List<Token> code, int from)
    {
        int depth = 0;
        for (int i = from; i >= 0; i--)
        {
            switch (code[i].Kind)
            {
                case TokenKind.RParen:
                    depth++;
                    break;
                case TokenKind.LParen when depth == 0:
                    return i;
                case TokenKind.LParen:
                    depth--;
                    break;
                case TokenKind.Semicolon:
                    return -1;
            }
        }
        return -1;
    }

    private static int MatchingOpen(List<Token> code, int close)
    {
        int depth = 0;
        for (int i = close; i >= 0; i--)
        {
            if (code[i].Kind == TokenKind.RParen) depth++;
            else if (code[i].Kind == TokenKind.LParen && --depth == 0) return i;
        }
        return -1;
    }

    private static bool IsTrivia(TokenKind kind) =>
        kind is TokenKind.Whitespace or TokenKind.Newline or TokenKind.LineComment or TokenKind.BlockComment
            or TokenKind.UnterminatedBlockComment;
}
