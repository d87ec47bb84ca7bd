using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.Editor;

/// <summary>Finds the identifier token at an editor offset in a document's cached lexer tokens.</summary>
internal static class SymbolTokenResolver
{
    /// <summary>The identifier that covers <paramref name="offset"/> or ends right at it; null over anything else.</summary>
    public static SymbolToken? Resolve(IReadOnlyList<Token>? tokens, int offset)
    {
        // Null or empty token lists resolve to no token.
        if (tokens is null || tokens.Count == 0)
            return null;
        // The binary search assumes tokens are sorted by offset and do not overlap.
        int lo = 0, hi = tokens.Count - 1, found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            // A token ending at the offset lies to the left, so the search finds the first token
            // ending after it.
            if (tokens[mid].EndOffset <= offset)
                lo = mid + 1;
            else
            {
                found = mid;
                hi = mid - 1;
            }
        }
        // `found` is the first token ending after the offset; the one before may end exactly at it.
        foreach (int i in new[] { found, found - 1, tokens.Count - 1 })
        {
            // When no token ends after the offset, found is -1. Then only the last token is tried,
            // which covers a caret at the end of the text.
            if (i < 0 || i >= tokens.Count)
                continue;
            var t = tokens[i];
            // Both ends are inclusive, so a caret just after an identifier still resolves it.
            // Found is tried first, so a token starting at the offset wins over one ending there.
            if (t.Kind is TokenKind.Identifier or TokenKind.EscapedIdentifier && t.StartOffset <= offset && offset <= t.EndOffset)
                return new SymbolToken(t.Text, t.StartOffset, t.Length, t.Line, t.Column);
        }
        return null;
    }

    /// <summary>True when both are the same token of the same text.</summary>
    public static bool SameToken(SymbolToken? a, SymbolToken? b) =>
        a is not null && b is not null && a.StartOffset == b.StartOffset && a.Length == b.Length
        && string.Equals(a.Text, b.Text, StringComparison.Ordinal);
}
