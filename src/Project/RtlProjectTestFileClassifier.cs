namespace TalnoLor;

/// <summary>Decides whether a project file is a test file or a supported (non-design) file.</summary>
internal static class RtlProjectTestFileClassifier
{
    /// <summary>The user's marking when the entry has one; otherwise a testbench name on the file or on a module it declares.</summary>
    public static bool IsTestFile(RtlProjectFile? entry, string path, IEnumerable<string>? moduleNames)
    {
        // An explicit false wins over a testbench-like name. Only an unmarked entry falls through
        // to the name checks.
        if (entry?.IsTestFile is bool marked)
            return marked;
        // A null path gives an empty name, which then rests on the module names alone.
        string fileName = Path.GetFileNameWithoutExtension(path ?? "");
        return RtlProjectModuleIndexBuilder.IsTestbenchName(fileName)
            || (moduleNames?.Any(RtlProjectModuleIndexBuilder.IsTestbenchName) ?? false);
    }

    /// <summary>Whether the entry is marked supported or is a project support file by its type.</summary>
    public static bool IsSupportedFile(RtlProjectFile entry) =>
        entry.IsSupportedFile || RtlProjectFilePolicy.IsProjectSupportFile(entry.FilePath);
}
