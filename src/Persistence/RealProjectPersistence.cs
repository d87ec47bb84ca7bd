using TalnoLor.Project;

namespace TalnoLor.Persistence;

/// <summary>
/// The single production implementation of <see cref="IProjectPersistence"/>.
/// A stateless value whose three methods delegate to the already-tested static
/// classes, so the apply services gain their triad in one step and every
/// existing caller of those static classes is untouched.
/// </summary>
internal sealed class RealProjectPersistence : IProjectPersistence
{
    /// <summary>The one instance the triad resolves to.</summary>
    internal static readonly RealProjectPersistence Instance = new();

    public void Save(RtlProject project, string projectFilePath)
    {
        // Each method only forwards to the static classes, so code using this interface and their
        // direct callers get the same results.
        RtlProjectFileStore.Save(project, projectFilePath);
    }

    public RtlProject Load(string projectFilePath)
    {
        return RtlProjectFileStore.Load(projectFilePath);
    }

    /// <summary>
    /// The fingerprint comes from ProjectFingerprintService.Capture, not from the file store.
    /// </summary>
    public ProjectFileFingerprint Fingerprint(string projectFilePath)
    {
        return ProjectFingerprintService.Capture(projectFilePath);
    }
}
