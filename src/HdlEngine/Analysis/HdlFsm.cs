/*
 * Init-only data for one detected state machine. Strings default to empty and both lists to empty
 * lists, so readers need no null checks. Only the next-state name, width and reset state are
 * nullable.
 */
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Analysis
{
    /// <summary>A finite state machine found in a module: its state variable, states and transitions.</summary>
    internal sealed class HdlFsm
    {
        public string Name { get; init; } = "";
        public string ModuleName { get; init; } = "";
        public string StateVariableName { get; init; } = "";
        public string? NextStateVariableName { get; init; }
        public int? StateWidth { get; init; }
        public IReadOnlyList<HdlFsmState> States { get; init; } = new List<HdlFsmState>();
        public IReadOnlyList<HdlFsmTransition> Transitions { get; init; } = new List<HdlFsmTransition>();
        public string? ResetStateName { get; init; }
        public int CaseLine { get; init; }
        public int CaseColumn { get; init; }
    }
}
