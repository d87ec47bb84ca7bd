namespace TalnoLor.Analysis;

/// <summary>
/// Turns an analysis session into its rail bar: the fraction of the work done, never moving back
/// while the session runs, full when it completes and held where it stopped when it is cancelled or fails.
/// </summary>
internal static class AnalysisProgressModel
{
    // The stages a check runs through before it finishes, in order.
    private const int WorkingStages = (int)AnalysisStage.FinalizingDiagnostics + 1;

    /// <summary>The file rail: the session's stage is its progress.</summary>
    internal static AnalysisProgressView ForFile(AnalysisSession? session, double shownFraction) =>
        For(session, shownFraction, useItems: false);

    /// <summary>The project rail: the files done out of the files to check, or the stage before the count is known.</summary>
    internal static AnalysisProgressView ForProject(AnalysisSession? session, double shownFraction) =>
        For(session, shownFraction, useItems: true);

    /// <summary>
    /// Builds one rail. `shownFraction` is what the bar shows now; the running result never drops
    /// below it, so the bar cannot move back while the session runs.
    /// </summary>
    private static AnalysisProgressView For(AnalysisSession? session, double shownFraction, bool useItems)
    {
        if (session == null)
        {
            return AnalysisProgressView.Hidden;
        }
        // A NaN shown fraction counts as 0, and any other value is held to 0..1.
        double shown = Math.Clamp(double.IsNaN(shownFraction) ? 0 : shownFraction, 0, 1);
        switch (session.Outcome)
        {
            case AnalysisOutcome.Completed:
                // A completed session always fills the bar, whatever it showed before.
                return new AnalysisProgressView(true, 1.0, true);
            case AnalysisOutcome.Cancelled:
            case AnalysisOutcome.Failed:
                // A cancelled or failed session keeps the bar where it stood and marks it at rest.
                return new AnalysisProgressView(true, shown, true);
        }

        // Items are used only on the project rail, and only once a positive total and a current
        // item are known. For example, 3 of 12 files gives 0.25. Otherwise the stage's position
        // over `WorkingStages` is used, so `FinalizingDiagnostics` reaches 1.
        double done = useItems && session.TotalItems is > 0 && session.CurrentItem is { } item
            ? Math.Clamp((double)item / session.TotalItems.Value, 0, 1)
            : Math.Clamp((double)session.Stage / WorkingStages, 0, 1);
        // Taking the larger value keeps the bar from falling back when the measure changes, for
        // example from stages to item counts.
        return new AnalysisProgressView(true, Math.Max(shown, done), false);
    }
}
