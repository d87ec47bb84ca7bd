/*
 * Describes a rule checker's metadata: its name, the stage and analysis inputs it needs, which of
 * the two languages it handles, and the rule ids it covers.
 */
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.RuleEngine;

internal interface IHdlRuleChecker
{
    string CheckerName { get; }

    HdlRuleStage RequiredStage { get; }

    bool SupportsVerilog { get; }

    bool SupportsSystemVerilog { get; }

    HdlAnalysisInputs RequiredInputs { get; }

    IReadOnlyCollection<string> SupportedRuleIds { get; }
}
