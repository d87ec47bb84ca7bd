using System.Windows;

namespace TalnoLor
{
    // The classification tables behind every dialog icon, kept apart from the window so
    // they can be tested without one. Derive maps the MessageBoxImage/button pair a caller
    // passes to a semantic RtlDialogKind; IconGeometryKey and IconBrushKey name the theme
    // resources for a kind.
    internal static class RtlDialogPresentation
    {
        // Error, Information and Question follow the icon. A Warning icon with a lone OK
        // button is a plain warning; with any other buttons it asks for a confirmation.
        internal static RtlDialogKind? Derive(MessageBoxImage icon, MessageBoxButton button) => icon switch
        {
            MessageBoxImage.Error => RtlDialogKind.Error,
            MessageBoxImage.Warning => button == MessageBoxButton.OK
                ? RtlDialogKind.Warning : RtlDialogKind.Confirmation,
            MessageBoxImage.Information => RtlDialogKind.Information,
            MessageBoxImage.Question => RtlDialogKind.Question,
            _ => null,
        };

        // Which stock icon geometry a kind uses.
        internal static string IconGeometryKey(RtlDialogKind kind) => kind switch
        {
            RtlDialogKind.Information => "IconInformation",
            RtlDialogKind.Success => "IconSuccess",
            RtlDialogKind.Question => "IconQuestion",
            RtlDialogKind.Confirmation => "IconQuestion",
            RtlDialogKind.Warning => "IconWarning",
            RtlDialogKind.Error => "IconError",
            RtlDialogKind.DestructiveConfirmation => "IconWarning",
            _ => "IconInformation",
        };

        /// <summary>
        /// Kinds that ask for a confirmation share a brush with their severity: Confirmation with
        /// Warning, DestructiveConfirmation with Error. An unknown kind falls back to the accent
        /// brush, the same as Information, which matches the Information geometry fallback above.
        /// </summary>
        internal static string IconBrushKey(RtlDialogKind kind) => kind switch
        {
            RtlDialogKind.Information => "ThemeAccentBrush",
            RtlDialogKind.Success => "ThemeSuccessBrush",
            RtlDialogKind.Question => "ThemeAccentBrush",
            RtlDialogKind.Confirmation => "ThemeWarningStrongBrush",
            RtlDialogKind.Warning => "ThemeWarningStrongBrush",
            RtlDialogKind.Error => "ThemeErrorTextBrush",
            RtlDialogKind.DestructiveConfirmation => "ThemeErrorTextBrush",
            _ => "ThemeAccentBrush",
        };

        // The severity word for a kind; empty for an unknown kind.
        internal static string SeverityWord(RtlDialogKind kind) => kind switch
        {
            RtlDialogKind.Information => "Information",
            RtlDialogKind.Success => "Success",
            RtlDialogKind.Question => "Question",
            RtlDialogKind.Confirmation => "Confirm",
            RtlDialogKind.Warning => "Warning",
            RtlDialogKind.Error => "Error",
            RtlDialogKind.DestructiveConfirmation => "Warning",
            _ => "",
        };

        /// <summary>
        /// Takes a nullable kind so the result of Derive can be passed straight in; null gives
        /// false. Derive never yields DestructiveConfirmation, so a kind derived from a
        /// MessageBoxImage is never destructive.
        /// </summary>
        internal static bool IsDestructive(RtlDialogKind? kind) =>
            kind == RtlDialogKind.DestructiveConfirmation;
    }
}
