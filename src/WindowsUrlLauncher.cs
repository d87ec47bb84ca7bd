using System;
using System.Diagnostics;
using TalnoLor.Logging;

namespace TalnoLor;

/// <summary>
/// The one place the app turns a URL string into an operating-system launch. Owns input
/// sanity (well-formed absolute URI, an allow-listed scheme) and the launch call itself,
/// and reports the outcome so the caller owns its own UI text; it has no side effect
/// beyond launching and never touches WPF. Nothing else calls
/// <see cref="Process.Start(ProcessStartInfo)"/> for a URL.
/// </summary>
internal static class WindowsUrlLauncher
{
    /// <param name="launch">Indirected so tests can assert the resolved URI without ever
    /// spawning a real browser or mail client; production passes the default branch.</param>
    public static UrlLaunchResult Open(string url,
        Action<ProcessStartInfo>? launch = null,
        IAppLogger? logger = null)
    {
        launch ??= info => Process.Start(info);
        var log = logger ?? AppLog.Logger;

        // The URL is trimmed before parsing, but the log message shows the untrimmed input.
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsedUri)
            || !IsOpenableScheme(parsedUri.Scheme))
        {
            log.Warning(AppLogCategory.Process,
                $"Refused to open '{url}': not an absolute https, http or mailto address.");
            return UrlLaunchResult.InvalidUri;
        }

        var psi = new ProcessStartInfo
        {
            FileName = parsedUri.AbsoluteUri,
            UseShellExecute = true
        };

        try
        {
            launch(psi);
            return UrlLaunchResult.Success;
        }
        catch (Exception ex)
        {
            log.Error(AppLogCategory.Process,
                $"Could not open '{parsedUri.AbsoluteUri}' with the default handler.", ex);
            return UrlLaunchResult.LaunchFailed;
        }
    }

    private static bool IsOpenableScheme(string scheme) =>
        string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
        || string.Equals(scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
        || string.Equals(scheme, Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase);
}
