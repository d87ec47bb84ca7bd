using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// The known-clean corpus error budget: zero error-severity findings except the individually
/// approved entries listed here. The first commit carries none, so none is approved.
/// </summary>
internal static class HdlCorpusErrorBudget
{
    /// <summary>
    /// Empty, so every error-severity corpus finding currently falls outside the budget.
    /// </summary>
    public static readonly IReadOnlyList<HdlCorpusErrorApproval> Approvals = new List<HdlCorpusErrorApproval>();
}
