namespace TalnoLor;

/// <summary>One recent project as the Welcome page lists it: its name, folder and full path.</summary>
internal readonly record struct RecentProjectEntry(string ProjectName, string Directory, string FullPath);
