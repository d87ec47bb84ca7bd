using System.IO;
using System.Security.Cryptography;

namespace TalnoLor.Project
{
    /// <summary>Takes the fingerprint of a project file on disk and compares two of them.</summary>
    internal static class ProjectFingerprintService
    {
        /// <summary>The current fingerprint of the file; its content hash is null when it cannot be read.</summary>
        internal static ProjectFileFingerprint Capture(string projectFilePath)
        {
            // A blank path and an absent file both give Missing without opening anything.
            if (string.IsNullOrWhiteSpace(projectFilePath) || !File.Exists(projectFilePath))
            {
                return ProjectFileFingerprint.Missing;
            }

            var info = new FileInfo(projectFilePath);
            try
            {
                // Sharing read, write and delete lets the hash be taken while another process
                // still has the file open.
                using var stream = new FileStream(projectFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                string hash = Convert.ToHexString(SHA256.HashData(stream));
                return new ProjectFileFingerprint(true, info.Length, info.LastWriteTimeUtc, hash);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The file exists but could not be read, so the null hash marks it IsUnreadable.
                return new ProjectFileFingerprint(true, info.Length, info.LastWriteTimeUtc, null);
            }
        }

        /// <summary>How the file changed between the fingerprint taken at load or save and the current one.</summary>
        internal static ProjectFileChange Compare(ProjectFileFingerprint? known, ProjectFileFingerprint current)
        {
            // A null known fingerprint counts the same as a known missing file.
            bool knewFile = known is { Exists: true };
            if (!current.Exists)
            {
                return knewFile ? ProjectFileChange.Deleted : ProjectFileChange.None;
            }

            if (!knewFile)
            {
                return ProjectFileChange.AppearedExternally;
            }

            // This is checked before the hash comparison, so an unreadable file is never reported
            // as modified.
            if (current.IsUnreadable)
            {
                return ProjectFileChange.Unreadable;
            }

            // Only the content hash decides. A new write time or length with identical content
            // reads as None.
            return string.Equals(known!.ContentHash, current.ContentHash, StringComparison.Ordinal)
                ? ProjectFileChange.None
                : ProjectFileChange.ModifiedExternally;
        }
    }
}
