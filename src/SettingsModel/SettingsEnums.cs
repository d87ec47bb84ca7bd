namespace TalnoLor.SettingsModel
{
    /// <summary>When a changed setting takes effect.</summary>
    internal enum SettingApplyTiming
    {
        Immediate,
        NextLaunch,
        NextAnalysis,
        NextFile,
    }
}
