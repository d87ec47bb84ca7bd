using TalnoLor.Project;

namespace TalnoLor.Files;

/// <summary>Which open documents a delete reaches: the file itself, or everything under a deleted folder.</summary>
internal static class FileDeleteScope
{
    public static bool IsAffected(string? documentPath, string deletedPath, bool isFile)
    {
        if (string.IsNullOrEmpty(documentPath) || string.IsNullOrEmpty(deletedPath))
            return false;
        return isFile
            ? ProjectPathPolicy.AreSameFile(documentPath, deletedPath)
            : ProjectPathPolicy.IsContainedIn(documentPath, deletedPath);
    }
}
