/*
 * Shows a themed modal message box and returns the button the user chose. Every overload passes
 * its arguments on to the owner-taking overload, so building the window, choosing an owner and
 * playing the sound happen in one place.
 */
using System.Windows;

namespace TalnoLor;

/// <summary>MessageBox-style entry to <see cref="RtlMessageBoxWindow"/>: owned, themed, with the severity derived from the icon.</summary>
internal static class RtlMessageBox
{
    internal static MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage icon,
        MessageBoxResult defaultResult = MessageBoxResult.None, RtlDialogKind? kind = null) =>
        Show(null, message, caption, button, icon, defaultResult, kind);

    internal static MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage icon,
        RtlDialogKind kind) =>
        Show(null, message, caption, button, icon, MessageBoxResult.None, kind);

    internal static MessageBoxResult Show(Window? owner, string message, string caption, MessageBoxButton button,
        MessageBoxImage icon, RtlDialogKind kind) =>
        Show(owner, message, caption, button, icon, MessageBoxResult.None, kind);

    /// <summary>Shows the dialog modally over <paramref name="owner"/> (else the main window) and returns the answer.</summary>
    internal static MessageBoxResult Show(Window? owner, string message, string caption, MessageBoxButton button,
        MessageBoxImage icon, MessageBoxResult defaultResult = MessageBoxResult.None, RtlDialogKind? kind = null)
    {
        // When no kind is passed, the presentation kind is worked out from the icon and button
        // pair.
        var window = new RtlMessageBoxWindow(message, caption, icon, button, defaultResult,
            kind ?? RtlDialogPresentation.Derive(icon, button));
        owner ??= Application.Current?.MainWindow;
        // WPF rejects an owner that has not been shown yet, and it rejects the dialog itself as
        // owner. In either case, or with no window at all, the box is centred on the screen
        // instead.
        if (owner != null && !ReferenceEquals(owner, window) && owner.IsLoaded)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // The sound plays before ShowDialog because ShowDialog blocks until the dialog closes.
        RtlMessageBoxWindow.PlaySeveritySound(icon);
        window.ShowDialog();
        return window.Result;
    }
}
