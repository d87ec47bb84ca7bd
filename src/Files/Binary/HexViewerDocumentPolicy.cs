using TalnoLor.Files;

namespace TalnoLor.Files.Binary;

/// <summary>
/// Decides when a document may be shown in the hex viewer, so every caller applies one consistent policy.
/// </summary>
internal static class HexViewerDocumentPolicy
{
    /// <summary>
    /// True when a file may be shown in the hex viewer. A file already opened in the Binary tab is always
    /// allowed; otherwise only a file whose catalogued type is hex-viewable is. A missing path is never allowed.
    /// </summary>
    public static bool CanView(bool isBinaryTab, string? path)
    {
        // This is checked before the tab flag, so even a Binary tab with no path is refused.
        if (string.IsNullOrEmpty(path)) return false;
        if (isBinaryTab) return true;

        var definition = FileTypeCatalog.Find(path);
        // A type absent from the catalogue is refused.
        return definition is not null && definition.IsHexViewable;
    }
}
