namespace TalnoLor;

/// <summary>A module the top-module picker offers: its name and the file that declares it.</summary>
internal sealed record TopModuleCandidate(string ModuleName, string DeclaringFilePath);
