using System;
using System.IO;

namespace TalnoLor.Logging;

/// <summary>The application's logger: one <see cref="FileAppLogger"/> per session, under the app data folder's Logs folder.</summary>
internal static class AppLog
{
    private static readonly Lazy<IAppLogger> SessionLogger =
        new(() => new FileAppLogger(DefaultLogDirectory));

    /// <summary>The folder the session log is written to.</summary>
    internal static string DefaultLogDirectory => Path.Combine(AppDataLocation.RootDirectory, "Logs");

    /// <summary>The session's logger, created on first use.</summary>
    internal static IAppLogger Logger => SessionLogger.Value;
}
