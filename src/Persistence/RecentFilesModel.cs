namespace TalnoLor;

/// <summary>The Recent Files list's size rule.</summary>
internal static class RecentFilesModel
{
    public const int MinEntries = 5;
    public const int MaxEntries = 50;

    /// <summary>The number of entries kept for a configured count.</summary>
    public static int ClampMaxEntries(int configured) => Math.Clamp(configured, MinEntries, MaxEntries);
}
