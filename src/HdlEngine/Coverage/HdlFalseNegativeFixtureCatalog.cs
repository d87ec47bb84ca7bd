using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Coverage
{
    /// <summary>
    /// Fixture pairs proving a retained conservative skip correct: the rule stays silent on the source
    /// the skip protects and still fires nearby. The first commit carries none of the pairs.
    /// </summary>
    internal static class HdlFalseNegativeFixtureCatalog
    {
        /// <summary>
        /// Empty, so anything iterating this list checks no pairs. A pair is added here as its
        /// SkipId with one source that must stay silent and one that must still fire.
        /// </summary>
        public static readonly IReadOnlyList<HdlFalseNegativeFixture> Entries = new List<HdlFalseNegativeFixture>();
    }
}
