using System.Security;

namespace TalnoLor.Project;

/// <summary>
/// One include-directory entry, described for display.
/// </summary>
internal readonly record struct ProjectIncludeDirectory(
    string StoredPath,
    string? AbsolutePath,
    ProjectPathKind Kind,
    bool Exists,
    string? Problem)
{
    /// <summary>The text shown in the directory list — always the stored entry as typed.</summary>
    public string DisplayLabel => StoredPath;

    /// <summary>What to say about the entry: why it cannot be used, whether it is missing, or nothing.</summary>
    public string StatusSuffix
    {
        get
        {
            // Problem is checked first. Unusable entries are built with Exists false, and would
            // otherwise read as merely "folder missing".
            if (Problem is not null)
            {
                return "  - " + Problem;
            }

            if (!Exists)
            {
                return "  - folder missing";
            }

            // Only usable, existing entries reach this point. Only external ones get a suffix.
            return IsExternal ? "  - external" : "";
        }
    }

    /// <summary>Accessible name: the path plus its status, so the dialog's meaning survives without color.</summary>
    public string AccessibleDescription
    {
        get
        {
            // Same precedence as StatusSuffix: an invalid entry is not described as
            // project-relative or external.
            if (Problem is not null)
            {
                return $"{StoredPath}, invalid: {Problem}";
            }

            var location = IsExternal ? "external directory" : "project-relative directory";
            return Exists ? $"{StoredPath}, {location}" : $"{StoredPath}, {location}, folder missing";
        }
    }

    /// <summary>Whether the entry can be stored. Invalid entries are kept but flagged rather than hidden.</summary>
    public bool IsUsable => Problem is null;

    /// <summary>True when the directory is outside this project's root.</summary>
    public bool IsExternal => Kind is ProjectPathKind.ExternalAbsolute or ProjectPathKind.ExternalRelative;
}
