using System.IO;
using TalnoLor.WorkspaceCache;

namespace TalnoLor.Snapshots;

/// <summary>
/// Where snapshots live: one shared per-user directory, never inside the project itself.
/// </summary>
internal static class SnapshotLocation
{
    public const string RepositoryFileName = "analysis.sqlite";
    public const string QuarantinedSuffix = ".bad";

    private static string? _sessionRoot;

    /// <summary>The per-user default root under the local application data folder.</summary>
    internal static string DefaultRootDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RTLStation", "Snapshots");

    /// <summary>The active root: one chosen for this session, otherwise the per-user default.</summary>
    internal static string RootDirectory => _sessionRoot ?? DefaultRootDirectory;

    /// <summary>For this process only; never persisted, so the default applies again next time.</summary>
    internal static void OverrideRootForSession(string root)
        => _sessionRoot = root;

    /// <summary>
    /// One sub-directory per project identity. The path is recomputed on each call, so a session
    /// override changes only paths obtained after it.
    /// </summary>
    internal static string ProjectDirectory(string projectFilePath)
        => Path.Combine(RootDirectory, WorkspaceCacheLocation.ProjectIdentity(projectFilePath));

    /// <summary>
    /// The result has the form root/identity/analysis.sqlite.
    /// </summary>
    internal static string RepositoryPath(string projectFilePath)
        => Path.Combine(ProjectDirectory(projectFilePath), RepositoryFileName);
}

/// <summary>
/// One code file as the snapshot pass selected it: its path, its content <see cref="Fingerprint"/> and its <see cref="Language"/>.
/// </summary>
internal sealed record SnapshotFileEntry(string Path, string Fingerprint, RtlLanguage Language);
