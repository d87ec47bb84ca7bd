namespace TalnoLor.HdlEngine.Analysis
{
    /// <summary>One state of an FSM: where its case item (or else its declaration) stands, and its value text.</summary>
    internal sealed record HdlFsmState(
        string Name,
        int Line,
        int Column,
        int DeclarationLine,
        int DeclarationColumn,
        bool IsConstantLiteral,
        string? ValueText)
    {
        /// <summary>
        /// Navigation always uses Line and Column, never the declaration position.
        /// </summary>
        public int NavLine => Line;
        public int NavColumn => Column;
    }
}
