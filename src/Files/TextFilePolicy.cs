namespace TalnoLor.Files;

/// <summary>Which files the text editor and the content search treat as text, and why a file is not opened.</summary>
internal static class TextFilePolicy
{
    /// <summary>Whether content search reads the file: a catalogued type whose content is text.</summary>
    public static bool IsSearchableText(string? path) =>
        FileTypeCatalog.Find(path) is { ContentKind: FileContentKind.Text };

    /// <summary>The openable extensions as one comma-separated list.</summary>
    public static string DescribeOpenableExtensions() =>
        string.Join(", ", FileTypeCatalog.All.Select(d => d.Extension));

    /// <summary>Why the editor does not open the path as text, or null when it does.</summary>
    public static string? DescribeWhyNotOpenable(string? path)
    {
        var definition = FileTypeCatalog.Find(path);
        if (definition is null)
        {
            string extension = string.IsNullOrEmpty(path) ? "" : Path.GetExtension(path);
            return extension.Length == 0
                ? "The file has no extension, so RTLStation cannot tell its type."
                : $"RTLStation does not open '{extension}' files.";
        }
        return definition.ContentKind == FileContentKind.Binary
            ? $"{definition.Description} files hold binary data and open in the hex viewer, not as text."
            : null;
    }
}
