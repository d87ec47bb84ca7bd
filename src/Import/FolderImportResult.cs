namespace TalnoLor.Import
{
    /// <summary>One file a folder scan found that may be added: its full path, its path under the scanned folder, and whether the project already has it.</summary>
    internal sealed record FolderImportCandidate(string FullPath, string RelativePath, RtlProjectFileRole Role, bool AlreadyInProject);

    /// <summary>What a folder scan found, or why it could not run.</summary>
    internal sealed record FolderImportResult(
        string RootDirectory,
        IReadOnlyList<FolderImportCandidate> Candidates,
        int DirectoriesScanned,
        int FilesExamined,
        IReadOnlyList<string> InaccessibleDirectories,
        bool WasCanceled = false,
        bool RootFailed = false,
        string? FailureMessage = null);
}
