namespace TalnoLor.Project
{
    /// <summary>What the saved project file looked like on disk: whether it exists, its size, time and content hash.</summary>
    internal sealed record ProjectFileFingerprint(bool Exists, long Length, DateTime LastWriteUtc, string? ContentHash)
    {
        /// <summary>The fingerprint of a file that is not there.</summary>
        internal static ProjectFileFingerprint Missing { get; } = new(false, 0, DateTime.MinValue, null);

        /// <summary>True when the file could not be read although it exists.</summary>
        public bool IsUnreadable => Exists && ContentHash is null;
    }
}
