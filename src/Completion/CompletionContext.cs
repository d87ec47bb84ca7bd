/*
 * Works out, from the lexer's token list and the caret offset, what text a completion should
 * replace and whether the caret sits where ordinary completion makes sense.
 * CompletionCaretProbe.Probe binary-searches for the token at the caret and classifies it as a
 * comment, string, numeric literal, compiler directive or word. It returns a CaretProbeResult
 * holding the typed prefix and the replacement span. CompletionContext carries those fields
 * alongside document identity, language, and optional analysis, symbol, project and instantiation
 * data, and gates ordinary completion on them. Tokens are trusted only when their revision equals
 * the document revision.
 */
using TalnoLor.CodeActions;
using TalnoLor.Editor;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.Project;

namespace TalnoLor.Completion;

/// <summary>
/// Prefix is the part of the token already typed before the caret; ReplacementStartOffset and
/// ReplacementLength give the span an accepted item overwrites, which equals the prefix span
/// whenever a prefix exists and is an empty span at the caret otherwise.
/// </summary>
internal readonly record struct CaretProbeResult(
    string Prefix,
    int ReplacementStartOffset,
    int ReplacementLength,
    bool IsInComment,
    bool IsInString,
    bool IsInNumericLiteral,
    bool TokensAreCurrent,
    bool IsMacroPosition = false)
{
    public bool HasPrefix => Prefix.Length > 0;

    /// <summary>
    /// Used when nothing can be said about the caret: every flag, including TokensAreCurrent, is
    /// false and an empty zero-length replacement sits at the given offset.
    /// </summary>
    public static CaretProbeResult Unknown(int caretOffset) =>
        new(string.Empty, caretOffset, 0, false, false, false, false, false);
}

internal static class CompletionCaretProbe
{
    public static CaretProbeResult Probe(
        IReadOnlyList<Token>? tokens, long tokensRevision,
        long documentRevision, int caretOffset)
    {
        // A negative caret is clamped to offset 0 rather than passed on.
        if (caretOffset < 0)
            return CaretProbeResult.Unknown(0);
        // Stale or missing tokens would describe different text, so the result reports
        // TokensAreCurrent false, which in turn blocks ordinary completion in CompletionContext.
        if (tokens is null || tokensRevision != documentRevision)
            return CaretProbeResult.Unknown(caretOffset);

        int index = IndexOfTokenAtCaret(tokens, caretOffset);
        // The caret is neither inside nor at the end of any token, for example in whitespace, so
        // there is nothing to extend, but the tokens are still current.
        if (index < 0)
            return new CaretProbeResult(string.Empty, caretOffset, 0, false, false, false, true);

        Token token = tokens[index];
        int tokenEnd = EndOf(token);

        // The strict greater-than matters: a caret at a comment's, string's or number's first
        // character sits before that token, so these flags are set only when the caret is inside
        // it, and a caret at the start falls through to an empty-prefix result below.
        if (IsCommentKind(token.Kind) && caretOffset > token.StartOffset)
            return new CaretProbeResult(string.Empty, caretOffset, 0, true, false, false, true);
        if (IsStringKind(token.Kind) && caretOffset > token.StartOffset)
            return new CaretProbeResult(string.Empty, caretOffset, 0, false, true, false, true);
        if (IsNumericKind(token.Kind) && caretOffset > token.StartOffset)
            return new CaretProbeResult(string.Empty, caretOffset, 0, false, false, true, true);

        // For a directive the prefix runs from the token start, so with a directive token at
        // offset 20 and the caret at 23, its first three characters become the prefix and offsets
        // 20 to 23 are replaced; IsMacroPosition then turns off ordinary completion.
        if (token.Kind == TokenKind.CompilerDirective
            && caretOffset > token.StartOffset
            && caretOffset <= tokenEnd)
        {
            int prefixDirectiveLength = caretOffset - token.StartOffset;
            // The length check covers an end offset that runs past the token text, in which case
            // the whole text is used as the prefix.
            string prefixDirectiveText =
                token.Text.Length >= prefixDirectiveLength
                    ? token.Text[..prefixDirectiveLength]
                    : token.Text;
            return new CaretProbeResult(prefixDirectiveText, token.StartOffset,
                prefixDirectiveText.Length, false, false, false, true, IsMacroPosition: true);
        }

        bool isIdentifierOrKeyword =
            token.Kind is TokenKind.Identifier or TokenKind.SystemTask
                       or TokenKind.Keyword;
        // Other token kinds such as operators and punctuation, and a caret at a word's very first
        // character, give no prefix.
        if (!isIdentifierOrKeyword || caretOffset <= token.StartOffset || caretOffset > tokenEnd)
            return new CaretProbeResult(string.Empty, caretOffset, 0, false, false, false, true);

        // Example: identifier text "alw" starting at offset 10 with the caret at 12 gives prefix
        // "al", replacement start 10 and length 2, so accepting an item rewrites the two typed
        // characters.
        int prefixLength = caretOffset - token.StartOffset;
        string prefixText =
            token.Text.Length >= prefixLength
                ? token.Text[..prefixLength]
                : token.Text;
        return new CaretProbeResult(prefixText, token.StartOffset, prefixText.Length,
            false, false, false, true);
    }

    private static bool IsCommentKind(TokenKind kind) =>
        kind is TokenKind.LineComment or TokenKind.BlockComment or TokenKind.UnterminatedBlockComment;

    private static bool IsNumericKind(TokenKind kind) =>
        kind is TokenKind.IntegerLiteral or TokenKind.RealLiteral
                or TokenKind.TimeLiteral or TokenKind.BasedIntegerLiteral;

    private static bool IsStringKind(TokenKind kind) =>
        kind is TokenKind.StringLiteral or TokenKind.TripleQuotedString
                or TokenKind.UnterminatedString or TokenKind.UnterminatedTripleQuotedString;

    /// <summary>
    /// Falls back to start plus text length when the token reports no end past its start, so a zero
    /// or unset end offset still covers the token's text.
    /// </summary>
    private static int EndOf(Token token) =>
        token.EndOffset > token.StartOffset ? token.EndOffset : token.StartOffset + token.Text.Length;

    /// <summary>
    /// Finds the token containing the caret, counting a caret right at a token's end as inside it;
    /// -1 means the caret lies between tokens or before the first one.
    /// </summary>
    private static int IndexOfTokenAtCaret(IReadOnlyList<Token> tokens, int offset)
    {
        int candidate = LastTokenStartingAtOrBefore(tokens, offset);
        if (candidate < 0)
            return -1;

        // When two tokens touch, a caret on their boundary prefers the earlier one: with "foo"
        // spanning 0 to 3 and "(" starting at 3, a caret at 3 picks "foo", so the word just typed
        // is completed rather than the parenthesis.
        if (tokens[candidate].StartOffset == offset
            && candidate > 0
            && EndOf(tokens[candidate - 1]) == offset)
        {
            candidate--;
        }

        return offset <= EndOf(tokens[candidate]) ? candidate : -1;
    }

    /// <summary>
    /// Binary search that needs tokens ordered by StartOffset; it keeps the rightmost index whose
    /// start is at or before the offset and returns -1 when the list is empty or every token starts
    /// after the offset.
    /// </summary>
    private static int LastTokenStartingAtOrBefore(IReadOnlyList<Token> tokens, int offset)
    {
        int low = 0, high = tokens.Count - 1, found = -1;
        while (low <= high)
        {
            // Halving the distance instead of adding low and high avoids integer overflow.
            int mid = low + ((high - low) >> 1);
            if (tokens[mid].StartOffset <= offset)
            {
                found = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }
        return found;
    }
}

#region Completion context

/// <summary>
/// Per-request snapshot of the caret and document state; the probe fields mirror CaretProbeResult,
/// while Analysis, Symbols, Project and Instantiation may each be null and must be checked before
/// use.
/// </summary>
internal sealed class CompletionContext
{
    public required Guid DocumentId { get; init; }
    public required string FilePath { get; init; }
    public required long DocumentRevision { get; init; }
    public required EditorLanguage Language { get; init; }
    public required int CaretOffset { get; init; }
    public required int CaretLine { get; init; }
    public required int CaretColumn { get; init; }
    public required string Prefix { get; init; }
    public required int ReplacementStartOffset { get; init; }
    public required int ReplacementLength { get; init; }
    public required bool IsInComment { get; init; }
    public required bool IsInString { get; init; }
    public bool IsInNumericLiteral { get; init; }
    public required bool TokensAreCurrent { get; init; }
    public bool IsMacroPosition { get; init; }
    public required bool AnalysisIsStale { get; init; }

    public CodeActionContext? Analysis { get; init; }
    public HdlSymbolInfoIndex? Symbols { get; init; }
    public ProjectHierarchySnapshot? Project { get; init; }
    public InstantiationCaretContext? Instantiation { get; init; }

    public bool IsHdl =>
        Language is EditorLanguage.Verilog or EditorLanguage.SystemVerilog;
    public bool IsSystemVerilog => Language == EditorLanguage.SystemVerilog;

    public bool IncludeSnippets { get; init; } = true;

    public IReadOnlyList<HdlMacroDefinition> Macros { get; init; } = [];

    /// <summary>
    /// True only when both the document id and the revision match, so an edited or different
    /// document fails the check.
    /// </summary>
    public bool DescribesRevision(Guid documentId, long revision) =>
        DocumentId == documentId && DocumentRevision == revision;

    /// <summary>
    /// Needs HDL text, current tokens and a caret outside comments, strings, numeric literals and
    /// directive positions; any one failing condition turns ordinary completion off.
    /// </summary>
    public bool AllowsOrdinaryCodeCompletion =>
        IsHdl && TokensAreCurrent && !IsInComment && !IsInString
            && !IsInNumericLiteral && !IsMacroPosition;

    /// <summary>
    /// Both instantiation checks are false when Instantiation is null.
    /// </summary>
    public bool IsInstantiationMemberPosition =>
        Instantiation is { IsMemberNamePosition: true };
    public bool IsConnectionValuePosition =>
        Instantiation is { Kind: InstantiationCaretKind.ConnectionValue };
}
#endregion
