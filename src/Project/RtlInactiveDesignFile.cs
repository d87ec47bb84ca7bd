namespace TalnoLor;

/// <summary>A project file outside the active hierarchy, listed in a Project Files section with the modules it declares.</summary>
internal sealed record RtlInactiveDesignFile(
    string FilePath,
    IReadOnlyList<string> ModuleNames,
    bool IsMarkedSupported = false,
    bool CanBecomeTestFile = false);
