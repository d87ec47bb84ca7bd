/*
 * Pairs a header string with a read-only list of syntax errors; both are set once in the
 * constructor and exposed unchanged.
 */
using System.Collections.Generic;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor
{
    internal sealed class ProblemsPanelGroup
    {
        public string Header { get; }
        public IReadOnlyList<HdlSyntaxError> Diagnostics { get; }

        public ProblemsPanelGroup(string header, IReadOnlyList<HdlSyntaxError> diagnostics)
        {
            Header = header;
            Diagnostics = diagnostics;
        }
    }
}
