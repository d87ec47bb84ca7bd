using TalnoLor.ConstraintEngine;
using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.Constraints;

/// <summary>Reads a project's constraint files for a check: editor text where a buffer is open, else the file on disk.</summary>
internal static class ConstraintFileLoader
{
    /// <summary>Every project file with a constraint dialect, once each, in project order; files that cannot be read are left out.</summary>
    public static List<LoadedConstraintFile> Load(
        RtlProject project,
        string projectDir,
        IReadOnlyDictionary<string, string>? sourceOverrides,
        CancellationToken cancellationToken = default)
    {
        var files = new List<LoadedConstraintFile>();
        // Case-insensitive, so two project entries that normalize to the same path but differ in
        // letter case load once, and the first entry's dialect is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (RtlProjectFile file in project.RtlFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (ConstraintDialects.FromPath(file.FilePath) is not { } dialect)
                continue;

            string normalized;
            try
            {
                normalized = RtlProjectModuleIndexBuilder.NormalizePath(RtlProjectFileStore.ResolvePath(projectDir, file.FilePath));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A path that cannot be resolved drops only this file, not the whole check.
                continue;
            }
            if (!seen.Add(normalized))
                continue;

            string text;
            // Override keys must use this same normalized form. An open buffer's text is used even
            // when the file on disk cannot be read.
            if (sourceOverrides is not null && sourceOverrides.TryGetValue(normalized, out string? overrideText))
            {
                text = overrideText;
            }
            else
            {
                HdlSourceLoadOutcome loaded = HdlSourceTextLoader.TryLoad(normalized, cancellationToken: cancellationToken);
                // An unreadable file is left out without a diagnostic.
                if (!loaded.IsLoaded)
                    continue;
                text = loaded.Result!.Text;
            }
            files.Add(new LoadedConstraintFile(normalized, text, dialect, RtlSourceFingerprint.Compute(text)));
        }
        return files;
    }
}
