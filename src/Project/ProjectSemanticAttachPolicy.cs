namespace TalnoLor.Project;

/// <summary>
/// Decides whether a semantic result may be attached to the CURRENT project
/// model. This is the gate that makes PROJ0027 ("stale semantic analysis must
/// not enrich the current project") structural rather than a coincidence of
/// how the callback is written.
///
/// <para>Attachment is version checked in BOTH directions. Forward is the
/// obvious half: a result computed from an earlier model must not be applied
/// to a later one. Backward matters equally and is the easy one to miss — a
/// SLOWER older analysis completing after a NEWER one must not overwrite it,
/// otherwise the displayed state depends on completion order, which is exactly
/// the bug the version exists to prevent.</para>
/// </summary>
internal static class ProjectSemanticAttachPolicy
{
    /// <summary>
    /// True iff the result should be attached.
    /// When nothing is attached yet it always attaches: there is no newer
    /// value to protect.
    /// </summary>
    /// <param name="existingAnalysisVersion">The analysis version already
    /// attached to the project, or <c>null</c> if none.</param>
    /// <param name="offeredAnalysisVersion">The version the offered result was
    /// computed from.</param>
    /// <param name="replaceExisting">True for a deliberate fresh analysis
    /// (Run Analysis), which must win even over an equal version.</param>
    public static bool ShouldAttach(
        long? existingAnalysisVersion,
        long offeredAnalysisVersion,
        bool replaceExisting)
    {
        // Null means nothing is attached, so any offered version passes, whatever its value.
        if (existingAnalysisVersion is not { } existing)
        {
            return true;
        }

        // An equal version attaches only when replaceExisting is set, so a repeat result never
        // displaces an identical one. With existing 5: offered 5 attaches only when replacing,
        // offered 6 always attaches, and offered 4 never does, so an older analysis finishing late
        // is dropped.
        return replaceExisting
            ? offeredAnalysisVersion >= existing
            : offeredAnalysisVersion > existing;
    }
}
