namespace TalnoLor;

/// <summary>Language implied by a file's extension, or null for a null path.</summary>
internal static class RtlLanguageDetector
{
    public static RtlLanguage? DetectFromExtension(string filePath)
    {
        // A null path yields null; otherwise the language follows the role classified from the
        // path.
        if (filePath == null)
        {
            return null;
        }
        var role = RtlProjectFilePolicy.ClassifyFile(filePath);
        return RtlProjectFilePolicy.GetLanguage(role);
    }
}
