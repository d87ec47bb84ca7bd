using System.IO;

namespace TalnoLor;

/// <summary>
/// The folder-wide file name search: filters a list of file paths by name and orders
/// the matches for display.
/// </summary>
internal static class FolderFileSearch
{
  /// <summary>
  /// Whether a file name (not its path) contains <paramref name="query"/>,
  /// ordinal-insensitive. An empty or whitespace query matches nothing.
  /// </summary>
  public static bool Matches(string fullPath, string query)
  {
    if (string.IsNullOrEmpty(fullPath) || string.IsNullOrWhiteSpace(query))
    {
      return false;
    }

    string name = Path.GetFileName(fullPath);

    // A path ending in a separator has an empty file name, so it never matches.
    return !string.IsNullOrEmpty(name) && name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
  }

  /// <summary>
  /// Every path in <paramref name="paths"/> whose file name contains
  /// <paramref name="query"/>, sorted by name, directory as the tiebreak. Empty
  /// result when <paramref name="paths"/> is null or the query is blank.
  /// </summary>
  public static IReadOnlyList<FolderFileSearchResult> BuildResults(
    IEnumerable<string>? paths,
    string rootPath,
    string query)
  {
    if (paths == null || string.IsNullOrWhiteSpace(query))
    {
      return Array.Empty<FolderFileSearchResult>();
    }

    return paths
      .Where(p => Matches(p, query))
      .Select(p => new FolderFileSearchResult(
        p,
        Path.GetFileName(p),
        RelativeDirectory(p, rootPath)))
      .OrderBy(r => r.FileName, StringComparer.OrdinalIgnoreCase)
      .ThenBy(r => r.RelativeDirectory, StringComparer.OrdinalIgnoreCase)
      .ToList();
  }

  /// <summary>
  /// The file's directory relative to the folder root, or the empty string for one
  /// directly in the root - which is then displayed as "(root)". A directory outside
  /// the root, or any directory when no root is given, is returned in full.
  /// </summary>
  public static string RelativeDirectory(string fullPath, string rootPath)
  {
    string? parent = Path.GetDirectoryName(fullPath);
    // A bare file name has an empty parent and counts as sitting in the root.
    if (string.IsNullOrEmpty(parent))
    {
      return "";
    }

    if (string.IsNullOrEmpty(rootPath))
    {
      return parent;
    }

    // Lets a root given as "/srv/proj/" equal the parent "/srv/proj". A file-system or drive root
    // keeps its separator here.
    string root = Path.TrimEndingDirectorySeparator(rootPath);
    if (string.Equals(parent, root, StringComparison.OrdinalIgnoreCase))
    {
      return "";
    }

    // The separator in the prefix stops root "/srv/proj" from matching "/srv/project". Parent
    // "/srv/proj/src/a" yields "src/a". A root that still ends in a separator is used as it is.
    string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
    return parent.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
      ? parent[prefix.Length..]
      : parent;
  }

  /// <summary>The directory text shown in the match list; "(root)" for a file sitting directly in the folder root.</summary>
  public static string DisplayLocation(FolderFileSearchResult result)
    => string.IsNullOrEmpty(result.RelativeDirectory) ? "(root)" : result.RelativeDirectory;
}
