namespace TalnoLor;

/// <summary>The facts of the open project that decide the hierarchy section's empty state.</summary>
internal sealed record ProjectPanelEmptyContext(bool ProjectHasFiles, bool HasTopModuleName,
    bool TopModuleResolved, bool HasAnalyzableHdlFiles);
