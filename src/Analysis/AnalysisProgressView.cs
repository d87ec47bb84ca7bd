namespace TalnoLor.Analysis;

/// <summary>What one rail progress bar shows: whether it is up, how full, and whether its session has finished.</summary>
internal sealed record AnalysisProgressView(bool Visible, double Fraction, bool AtRest)
{
    /// <summary>
    /// The view when there is no session: not shown, empty and not at rest.
    /// </summary>
    internal static readonly AnalysisProgressView Hidden = new(false, 0, false);
}
