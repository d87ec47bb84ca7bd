namespace TalnoLor.Files;

/// <summary>Decides which view a path opens in: binary types go to the hex viewer, the rest to the text editor.</summary>
internal static class DocumentOpenRouting
{
    /// <summary>The view that opens the path.</summary>
    public static DocumentViewKind Resolve(string? path) =>
        FileTypeCatalog.Find(path)?.ContentKind == FileContentKind.Binary ? DocumentViewKind.Hex : DocumentViewKind.Text;
}
