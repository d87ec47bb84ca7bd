namespace TalnoLor;

/// <summary>The active design of a project: its effective top, each file's designation and the files outside the hierarchy.</summary>
internal sealed class RtlActiveDesignResult
{
    private readonly Dictionary<string, RtlActiveDesignFileStatus> _statusByFile;

    public RtlActiveDesignResult(
        string? effectiveTopModuleName,
        Dictionary<string, RtlActiveDesignFileStatus> statusByFile,
        IReadOnlyList<RtlInactiveDesignFile> inactiveFiles,
        IReadOnlyList<RtlInactiveDesignFile> testFiles,
        IReadOnlyList<RtlInactiveDesignFile> supportedFiles,
        IReadOnlyDictionary<string, IReadOnlyList<string>> inactiveModulesByFile)
    {
        EffectiveTopModuleName = effectiveTopModuleName ?? "";
        _statusByFile = statusByFile;
        InactiveFiles = inactiveFiles;
        TestFiles = testFiles;
        SupportedFiles = supportedFiles;
        InactiveModulesByFile = inactiveModulesByFile;
    }

    /// <summary>The top module the hierarchy is rooted at; empty when none resolves.</summary>
    public string EffectiveTopModuleName { get; }

    /// <summary>Whether the top module resolves to a definition in the project.</summary>
    public bool HasActiveRoot => EffectiveTopModuleName.Length > 0;

    /// <summary>Design files that no instance path from the top reaches.</summary>
    public IReadOnlyList<RtlInactiveDesignFile> InactiveFiles { get; }

    /// <summary>Test files outside the active hierarchy.</summary>
    public IReadOnlyList<RtlInactiveDesignFile> TestFiles { get; }

    /// <summary>Supported files: marked so, or support files by their type.</summary>
    public IReadOnlyList<RtlInactiveDesignFile> SupportedFiles { get; }

    /// <summary>Per active file (normalized path), the modules it declares that the hierarchy does not reach.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> InactiveModulesByFile { get; }

    /// <summary>The designation of a file by its path.</summary>
    public RtlActiveDesignFileStatus StatusOf(string path) =>
        _statusByFile.TryGetValue(RtlProjectModuleIndexBuilder.NormalizePath(path), out var status)
            ? status
            : RtlActiveDesignFileStatus.Neutral;
}
