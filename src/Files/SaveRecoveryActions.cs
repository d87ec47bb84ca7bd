using System;

namespace TalnoLor.Files;

/// <summary>
/// Recovery actions offered after a failed or conflicting save.
/// </summary>
[Flags]
internal enum SaveRecoveryActions
{
    /// <summary>
    /// Flags combine bitwise. For example, Retry | SaveAs | Cancel is 7.
    /// </summary>
    None = 0,
    Retry = 1 << 0,
    SaveAs = 1 << 1,
    Cancel = 1 << 2,
    Review = 1 << 3,
    Reload = 1 << 4,
    Overwrite = 1 << 5
}
