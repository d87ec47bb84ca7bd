namespace TalnoLor.Import
{
    /// <summary>How far a folder scan has got: the folder being read and the running counts.</summary>
    internal readonly record struct FolderImportProgress(string? CurrentDirectory, int DirectoriesScanned, int FilesExamined, int CandidatesFound);
}
