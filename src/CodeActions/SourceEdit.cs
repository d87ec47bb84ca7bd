namespace TalnoLor.CodeActions
{
    /// <summary>
    /// The closed, deliberately small set of ways an edit operation can fail. A failure is never
    /// surfaced as a thrown exception: the caller must always get a structured outcome it can show
    /// the user and refuse the edit, without having written anything.
    /// </summary>
    internal enum SourceEditFailure
    {
        /// <summary>
        /// Zero, so a default SourceEditOutcome reads as success. Any new failure needs a nonzero
        /// value.
        /// </summary>
        None = 0,

        /// <summary>No edits at all were supplied.</summary>
        NoEdits = 1,

        /// <summary>An edit refers to a position outside the document, or has a negative length.</summary>
        OutOfRange = 2,

        /// <summary>
        /// The text at an edit's position is not the text it expected to replace, so the document
        /// changed between resolving the edit and applying it. Refusing here stops a stale position
        /// from silently overwriting unrelated code.
        /// </summary>
        ExpectedTextMismatch = 3,

        /// <summary>
        /// Two edits of the same document overlap. A multi-edit operation must describe one
        /// self-consistent change; overlapping edits have no single correct result.
        /// </summary>
        OverlappingEdits = 4
    }

    /// <summary>
    /// One atomic change to a single document: replace <see cref="Length"/> characters starting at
    /// <see cref="Offset"/> with <see cref="ReplacementText"/>. An insertion has a zero length; a
    /// deletion has an empty replacement. Expressed in absolute characters, so an edit plan is
    /// independent of how the source was indented or which newline it uses.
    /// </summary>
    internal sealed record SourceEdit(string FilePath, int Offset, int Length, string ExpectedOriginalText, string ReplacementText)
    {
        /// <summary>
        /// The absolute, exclusive end offset — one past the last character touched. Named rather
        /// than computed inline so every overlap and range check uses the identical convention.
        /// </summary>
        public int EndOffset => Offset + Length;

        /// <summary>True when this edit deletes text rather than replacing it.</summary>
        public bool IsDeletion => ReplacementText.Length == 0;
    }

    /// <summary>The outcome of validating or applying a set of edits.</summary>
    internal readonly record struct SourceEditOutcome(SourceEditFailure Failure)
    {
        /// <summary>
        /// Every other value, including one not declared in SourceEditFailure, counts as failure.
        /// </summary>
        public bool Succeeded => Failure == SourceEditFailure.None;

        /// <summary>
        /// Equal to default(SourceEditOutcome), since None is 0.
        /// </summary>
        public static readonly SourceEditOutcome Ok = new(SourceEditFailure.None);
    }
}
