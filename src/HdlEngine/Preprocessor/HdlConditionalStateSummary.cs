/*
 * Immutable record pairing a maximum nesting depth with a read-only list of line numbers.
 */
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Preprocessor
{
    internal sealed record HdlConditionalStateSummary(
        int MaxNestingDepth,
        IReadOnlyList<int> UnterminatedIfDirectiveLines);
}
