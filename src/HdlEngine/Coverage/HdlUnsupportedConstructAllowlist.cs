using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Coverage
{
    /// <summary>
    /// Constructs allowed to draw an unsupported-construct diagnostic on the known-clean corpus.
    /// The first commit carries none of the rows, so none is allowed.
    /// </summary>
    internal static class HdlUnsupportedConstructAllowlist
    {
        /// <summary>
        /// Adding a row lets that construct's diagnostic appear on the known-clean corpus without
        /// failing the run.
        /// </summary>
        public static readonly IReadOnlyList<HdlUnsupportedConstruct> Entries = new List<HdlUnsupportedConstruct>();
    }
}
