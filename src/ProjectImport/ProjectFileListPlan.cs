namespace TalnoLor.ProjectImport
{
    /// <summary>One source line of a file list: its line number, the text, the full path it names and what it is.</summary>
    internal sealed record ProjectFileListEntry(int Line, string Text, string? FullPath, ProjectFileListStatus Status);

    /// <summary>What a file list holds, line by line, before any file is added.</summary>
    internal sealed record ProjectFileListPlan(string ListPath, IReadOnlyList<ProjectFileListEntry> Entries)
    {
        /// <summary>The full paths of the lines that name new, existing, supported files, in list order.</summary>
        public IReadOnlyList<string> NewPaths => Entries.Where(e => e.Status == ProjectFileListStatus.New).Select(e => e.FullPath!).ToList();
    }
}
