namespace TalnoLor;

/// <summary>A project file that `includes another: its path, its language and how many times it includes it.</summary>
internal sealed record RtlIncludeHost(string IncluderPath, RtlLanguage Language, int IncludeCount);
