namespace TalnoLor.SettingsModel;

/// <summary>
/// The application defaults, built from the property initialisers on <see cref="AppSettings"/>
/// and every section class.
/// </summary>
internal static class SettingsDefaults
{
    /// <summary>The application's default settings.</summary>
    public static AppSettings CreateApplicationDefaults() => new();
}
