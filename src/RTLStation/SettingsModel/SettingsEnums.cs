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

    /// <summary>Where a setting is stored.</summary>
    internal enum SettingsScope
    {
        Application,
        Project,
    }

    /// <summary>Sections of the settings dialog.</summary>
    internal enum SettingsSection
    {
        General,
        Appearance,
        Editor,
        Analysis,
        Problems,
        Panels,
        Console,
        Recovery,
        HdlStructure,
        CodeHeader,
        Documentation,
        Project,
    }

    /// <summary>Why a setting value was rejected.</summary>
    internal enum SettingsValidationKind
    {
        NotANumber,
        NotFinite,
        OutOfRange,
        UnknownValue,
        InvalidCombination,
        InvalidPath,
        TooLong,
    }
}
