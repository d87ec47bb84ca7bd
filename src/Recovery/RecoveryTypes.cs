namespace TalnoLor.Recovery
{
    /// <summary>Protects recovery content before it is stored.</summary>
    internal interface IRecoveryContentProtector
    {
        /// <summary>
        /// Unprotect must reverse Protect; both work on raw bytes, so text encoding happens
        /// outside.
        /// </summary>
        byte[] Protect(byte[] plaintext);
        byte[] Unprotect(byte[] ciphertext);
    }

    /// <summary>State of the original file a recovery entry belongs to.</summary>
    internal enum OriginalFileStatus
    {
        Unchanged,
        Changed,
        Missing,
        /// <summary>
        /// Unknown differs from Missing: the file's state could not be determined.
        /// </summary>
        Unknown,
        /// <summary>
        /// Used for entries that have no original file.
        /// </summary>
        NotApplicable,
    }

    /// <summary>How a recovery session left behind is treated.</summary>
    internal enum RecoveryDisposition
    {
        CrashCandidate,
        CleanSessionLeftover,
        Corrupt,
        Ambiguous,
    }

    /// <summary>Whether a recovery entry could be read.</summary>
    internal enum RecoveryEntryClassification
    {
        Valid,
        Corrupt,
    }

    /// <summary>Lifecycle state of a recovery snapshot.</summary>
    internal enum RecoverySnapshotState
    {
        Active,
        Obsolete,
    }
}
