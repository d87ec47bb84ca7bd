namespace TalnoLor.Files;

/// <summary>How far a running content search has got.</summary>
internal readonly record struct ContentSearchProgress(int FilesScanned, int MatchesFound);
