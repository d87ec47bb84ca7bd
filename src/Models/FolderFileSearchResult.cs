namespace TalnoLor;

/// <summary>One file whose name matched a folder search: its full path, name and directory relative to the folder root.</summary>
internal sealed record FolderFileSearchResult(string FullPath, string FileName, string RelativeDirectory);
