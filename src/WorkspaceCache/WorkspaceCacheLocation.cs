using TalnoLor.Project;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalnoLor.WorkspaceCache;

/// <summary>
/// Where the workspace cache for a project lives on this machine, and the keys used to find a
/// file's record inside it.
/// <para>
/// The cache sits under the per user local application data folder, a machine resident,
/// single user location that is neither synchronised across the network nor readable across a
/// shared account boundary, since a project's source may be sensitive. Each project gets one
/// directory, named by a hash of its location, so the projects seen in one session do not share
/// any extraction state and a switch next time round finds the earlier one untouched; a
/// directory's name and the paths inside it are therefore never cleartext of what was
/// analysed. Within a project directory every analysed file has one record file, named by a
/// further hash of its path and stored as one compact document. An arbitrary cap on the number
/// of project directories expires the least recently touched ones, and an interrupted
/// extraction only ever leaves incomplete work behind: the manifest that validates a record is
/// written last, after every record it names.
/// </para>
/// </summary>
internal static class WorkspaceCacheLocation
{
    /// <summary>
    /// Null means the default root; being static, an override applies to every caller in the
    /// process.
    /// </summary>
    private static string? _sessionRoot;

    /// <summary>
    /// Where the cache lives: <c>%LOCALAPPDATA%\RTLStation\Cache</c>.
    /// <para>
    /// This is the one well-known, fixed, per-user directory, settable neither by a command line
    /// argument nor by a configuration file. A debug or test session that must contain its cache
    /// to a temporary location does so through the internal <see cref="OverrideRootForSession"/>
    /// hook below.
    /// </para>
    /// </summary>
    /// <value>An absolute path on the local disk.</value>
    internal static string DefaultRootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RTLStation",
        "Cache");

    /// <summary>
    /// The directory holding the workspace cache for every project seen in this session: one
    /// sub-directory per project, named by a hash of that project. An internal hook redirects
    /// this for the duration of a debug or test session.
    /// </summary>
    /// <value>An absolute directory path.</value>
    internal static string RootDirectory => _sessionRoot ?? DefaultRootDirectory;

    /// <summary>
    /// Points the cache at <paramref name="root"/> until the next call, or redirects it back to
    /// the default with <c>null</c>.
    /// </summary>
    /// <param name="root">An absolute directory path, or <c>null</c> for the default.</param>
    internal static void OverrideRootForSession(string? root)
    {
        // Only paths computed after this call follow the new root; strings already returned keep
        // the old one.
        _sessionRoot = root;
    }

    /// <summary>
    /// A stable, opaque identifier for <paramref name="projectFilePath"/>: the first sixteen
    /// bytes of its SHA-256 digest as 32 lower case hex digits. The path itself is never written
    /// into the directory name, because that name is local metadata outside whatever protection a
    /// project's own parts carry elsewhere on the machine.
    /// </summary>
    /// <param name="projectFilePath">The full path of the project.</param>
    /// <returns>A deterministic identifier unique to that path on this machine.</returns>
    internal static string ProjectIdentity(string projectFilePath)
    {
        // Hashing the comparison key rather than the raw path sends every spelling the policy
        // treats as the same project to one directory.
        return Hash(ProjectPathPolicy.ComparisonKey(projectFilePath));
    }

    /// <summary>The directory holding the workspace cache for one project.</summary>
    /// <param name="projectFilePath">The full path of the project.</param>
    /// <returns>The project's cache directory; it need not exist yet.</returns>
    internal static string ProjectDirectory(string projectFilePath)
    {
        // RootDirectory is read on each call, so this follows any session override.
        return Path.Combine(RootDirectory, ProjectIdentity(projectFilePath));
    }

    /// <summary>
    /// The file name a member file's record is stored under inside <see cref="ProjectDirectory"/>:
    /// a hash of the file's normalised path plus <c>.json</c>, so the path itself never appears
    /// in the name.
    /// </summary>
    /// <param name="normalizedSourcePath">The full normalised path of the file.</param>
    /// <returns>The record's file name, without any directory.</returns>
    internal static string RecordFileName(string normalizedSourcePath)
    {
        // The same comparison key is used here, so two spellings of one file share a single record
        // rather than producing two.
        return Hash(ProjectPathPolicy.ComparisonKey(normalizedSourcePath)) + ".json";
    }

    private static string Hash(string key)
    {
        // A fixed UTF-8 encoding makes the digest depend only on the key's characters, so a name
        // computed in one session matches the next.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // ToHexString yields upper case, so lowering it keeps names identical across calls; the 16
        // of SHA-256's 32 bytes give two hex digits each, 32 characters in all.
        return Convert.ToHexString(digest, 0, 16).ToLowerInvariant();
    }
}
