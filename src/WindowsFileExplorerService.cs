using System;
using System.Diagnostics;
using System.IO;
using TalnoLor.Logging;

namespace TalnoLor;

/// <summary>
/// Reveals a file or folder inside the operating system file explorer (Windows Explorer
/// on Windows). <see cref="RevealInExplorer"/> is a pure, self-contained action: it never
/// touches WPF and never reads project data - handing it an already-resolved, non-blank
/// path is the caller's whole job. Every failure mode returns a
/// <see cref="FileExplorerResult"/> value the caller reports itself; it never throws or
/// pops any UI on its own.
/// </summary>
internal static class WindowsFileExplorerService
{
    /// <summary>Launch indirected solely so tests run (and assert the exact arguments
    /// that would be handed to Explorer) without ever spawning a real process.</summary>
    public static FileExplorerResult RevealInExplorer(
        string path,
        Action<ProcessStartInfo>? launch = null,
        IAppLogger? logger = null)
    {
        // The default launcher really starts Explorer; tests pass their own delegate.
        launch ??= info => Process.Start(info);
        var log = logger ?? AppLog.Logger;

        if (string.IsNullOrWhiteSpace(path)) return FileExplorerResult.InvalidPath;

        string fullPath;
        // GetFullPath resolves a relative path against the current directory and throws on
        // malformed input. Both failures map to InvalidPath.
        try { fullPath = Path.GetFullPath(path); }
        catch (Exception ex)
        {
            log.Error(AppLogCategory.Process, $"Could not resolve Explorer path '{path}'.", ex);
            return FileExplorerResult.InvalidPath;
        }

        var psi = new ProcessStartInfo
        {
            FileName = "explorer.exe",
            UseShellExecute = true
        };

        // A file is passed with /select so Explorer opens its folder with the file selected. A
        // folder is simply opened. Quotes keep paths with spaces as one argument.
        if (File.Exists(fullPath))
            psi.Arguments = $"/select,\"{fullPath}\"";
        else if (Directory.Exists(fullPath))
            psi.Arguments = $"\"{fullPath}\"";
        else
            return FileExplorerResult.FileNotFound;

        try
        {
            launch(psi);
            return FileExplorerResult.Success;
        }
        catch (Exception ex)
        {
            log.Error(AppLogCategory.Process, $"Could not reveal '{fullPath}' in Explorer.", ex);
            return FileExplorerResult.LaunchFailed;
        }
    }
}
