using ICSharpCode.AvalonEdit.Document;

namespace TalnoLor.Inspector;

/// <summary>Where a reference now stands, after the document may have been edited.</summary>
/// <param name="Outcome">How the reference was handled.</param>
/// <param name="Line">
/// The 1-based line to navigate to; meaningful only when
/// <see cref="ReferenceRelocationOutcome.Relocated"/> or
/// <see cref="ReferenceRelocationOutcome.Unchanged"/>.
/// </param>
/// <param name="Column">The 1-based column paired with <paramref name="Line"/>.</param>
internal readonly record struct ReferenceRelocation(
    ReferenceRelocationOutcome Outcome,
    int Line,
    int Column)
{
    /// <summary>True when <see cref="Line"/> and <see cref="Column"/> are safe to navigate to.</summary>
    public bool CanNavigate => Outcome != ReferenceRelocationOutcome.Refused;
}

/// <summary>
/// Relocates a reference that was recorded against an earlier version of a document, so the list
/// can still navigate after the user has edited since analysis.
/// </summary>
/// <remarks>
/// The captured version is carried forward through a real <see cref="ITextSourceVersion"/>
/// rather than trusting a remembered offset, and the result is confirmed against the
/// reference's name.
/// </remarks>
internal static class ReferenceLocationRelocator
{
    /// <remarks>
    /// The relocated position is confirmed against <paramref name="expectedName"/>, since the
    /// anchor carry can land a character off.
    /// </remarks>
    public static ReferenceRelocation Locate(
        TextDocument document,
        bool documentUnchangedSinceAnalysis,
        IEnumerable<DiagnosticBaseline> baselines,
        int line,
        int column,
        string expectedName)
    {
        if (line <= 0)
        {
            return new ReferenceRelocation(ReferenceRelocationOutcome.Refused, line, column);
        }

        // A document no edit has touched cannot have moved the reference; the recorded position
        // is the truth.
        if (documentUnchangedSinceAnalysis && line <= document.LineCount)
        {
            return new ReferenceRelocation(ReferenceRelocationOutcome.Unchanged, line, column);
        }

        // A null or empty name disables every confirmation, so the first baseline that carries at
        // all wins.
        bool expectedKnown = expectedName is { Length: > 0 };
        // An edited document may still hold the name at its recorded spot when edits fell
        // elsewhere, so the recorded position stands without carrying.
        if (expectedKnown && HoldsName(document, line, column, expectedName!))
        {
            return new ReferenceRelocation(ReferenceRelocationOutcome.Unchanged, line, column);
        }

        foreach (DiagnosticBaseline baseline in baselines)
        {
            // Only a baseline whose version belongs to this same document can carry an offset into
            // it.
            if (baseline is null || baseline.Version is not { } version || !baseline.HasText
                || !version.BelongsToSameDocumentAs(document.Version))
            {
                continue;
            }

            int snapshotOffset = baseline.LineStartOffset(line);
            if (snapshotOffset < 0)
            {
                continue;
            }

            // The reference's own character, not merely its line: carrying the start of the line
            // instead navigates to a correct line and the wrong column within it.
            int column0 = Math.Max(column - 1, 0);
            int current;
            try
            {
                // AfterInsertion keeps the offset on the reference's first character when text is
                // inserted exactly there, rather than leaving it before the new text.
                current = version.MoveOffsetTo(
                    document.Version,
                    snapshotOffset + column0,
                    AnchorMovementType.AfterInsertion);
            }
            catch (ArgumentException)
            {
                // A carry that fails skips this baseline instead of failing the whole lookup.
                continue;
            }

            // TextLength itself is accepted, since it is the valid end-of-document offset.
            if (current < 0 || current > document.TextLength)
            {
                continue;
            }

            TextLocation location = document.GetLocation(current);
            // Column 0 means no column was recorded; keeping it 0 makes the check search the whole
            // line, and the result carries no column.
            int carriedColumn = column > 0 ? location.Column : 0;

            if (expectedKnown && !HoldsName(document, location.Line, carriedColumn, expectedName!))
            {
                // The carry landed the reference off its recorded column; another baseline may
                // still place it.
                continue;
            }

            return new ReferenceRelocation(ReferenceRelocationOutcome.Relocated, location.Line, carriedColumn);
        }

        // No baseline placed the reference, so CanNavigate is false and the caller must not
        // navigate.
        return new ReferenceRelocation(ReferenceRelocationOutcome.Refused, line, column);
    }

    /// <summary>
    /// True when <paramref name="name"/> appears on <paramref name="line"/> — at
    /// <paramref name="column"/> when one is recorded, anywhere on the line otherwise. A partial
    /// match is no match; each candidate must sit on whole-word boundaries.
    /// </summary>
    internal static bool HoldsName(TextDocument document, int line, int column, string name)
    {
        if (line <= 0 || line > document.LineCount || name.Length == 0)
        {
            return false;
        }

        DocumentLine documentLine = document.GetLineByNumber(line);
        string text = document.GetText(documentLine.Offset, documentLine.Length);

        if (column > 0)
        {
            // Column is 1-based; the line text is indexed from 0.
            return IsWholeWordAt(text, column - 1, name);
        }

        int index = text.IndexOf(name, StringComparison.Ordinal);
        while (index >= 0)
        {
            if (IsWholeWordAt(text, index, name))
            {
                return true;
            }

            // Searching again from index + 1 finds later hits. For "ab" in "xab ab", the hit at 1
            // fails because x precedes it, and the hit at 4 succeeds.
            index = text.IndexOf(name, index + 1, StringComparison.Ordinal);
        }

        return false;
    }

    private static bool IsWholeWordAt(string text, int at, string name)
    {
        if (at < 0 || at + name.Length > text.Length)
        {
            return false;
        }

        if (string.CompareOrdinal(text, at, name, 0, name.Length) != 0)
        {
            return false;
        }

        if (at > 0 && IsIdentifierChar(text[at - 1]))
        {
            return false;
        }

        int end = at + name.Length;
        return end >= text.Length || !IsIdentifierChar(text[end]);
    }

    /// <summary>
    /// '$' counts as part of a word, so "$ab" is not a whole-word match for "ab".
    /// </summary>
    private static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$';
}
