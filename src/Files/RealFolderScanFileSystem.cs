namespace TalnoLor.Files;

/// <summary>The disk behind <see cref="IFolderScanFileSystem"/>.</summary>
internal sealed class RealFolderScanFileSystem : IFolderScanFileSystem
{
    public static RealFolderScanFileSystem Instance { get; } = new();

    public IEnumerable<string> EnumerateFiles(string directory) => Directory.GetFiles(directory);

    public IEnumerable<string> EnumerateDirectories(string directory) => Directory.GetDirectories(directory);

    public FileAttributes GetDirectoryAttributes(string directory) => new DirectoryInfo(directory).Attributes;

    /// <summary>The full path with links resolved, so a folder reached twice is recognised.</summary>
    public string GetCanonicalPath(string path)
    {
        var info = new DirectoryInfo(path);
        return (info.LinkTarget is not null ? info.ResolveLinkTarget(returnFinalTarget: true)?.FullName : null)
               ?? Path.GetFullPath(path);
    }
}
