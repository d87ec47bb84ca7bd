/*
 * Under a Windows high-contrast theme, overwrites every theme resource key with a system colour
 * brush, and re-themes when that setting changes. Selection, search and badge backgrounds take the
 * highlight colour and their text the highlight text colour. Muted text takes gray text, plain
 * text and symbol brushes the window text, remaining backgrounds and tracks the window colour, and
 * all other keys the highlight colour. A flag keeps the SystemParameters hook from being added or
 * removed twice.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace TalnoLor;

public partial class MainWindow
{
    // ── High contrast: when Windows runs a high-contrast theme, the window's theme resources take the system colours ──

    private static bool IsHighContrastActive => SystemParameters.HighContrast;

    /// <summary>The editor's background and text colours under a high-contrast theme.</summary>
    private static (Color, Color) HighContrastEditorColors() => (SystemColors.WindowColor, SystemColors.WindowTextColor);

    /// <summary>Sets every theme resource that <see cref="SetThemeResources"/> sets, from the system's high-contrast colours.</summary>
    private static void ApplyHighContrastPalette(ResourceDictionary res)
    {
        // Switch arms are tried in order: explicit lists, then prefixes, then the Bg/Track suffix,
        // then the fallback. ThemeSearchMatchBg matches its list and becomes HighlightBrush before
        // the Bg rule can catch it. ThemeStatusBarBg reaches the suffix rule and becomes
        // WindowBrush, while ThemeBorderBrush and ThemeAccentBrush fall through to HighlightBrush.
        foreach (string key in ThemeResourceKeys)
        {
            res[key] = key switch
            {
                "ThemeTextSelectionBg" or "ThemeTreeItemSelectedBg" or "ThemeSurfaceSelectedBg" or "ThemeToggleCheckedBg"
                    or "ThemeSearchMatchBg" or "ThemeBadgeErrorBg" or "ThemeBadgeWarningBg" => SystemColors.HighlightBrush,
                "ThemeTextSelectionFg" or "ThemeTreeItemSelectedFg" or "ThemeSearchMatchFg"
                    or "ThemeBadgeErrorFg" or "ThemeBadgeWarningFg" => SystemColors.HighlightTextBrush,
                "ThemeMutedTextBrush" or "ThemeSecondaryTextBrush" or "ThemeDisabledTextBrush" => SystemColors.GrayTextBrush,
                "ThemeStatusBarFg" or "ThemeWarningBarFg" or "ThemeErrorTextBrush" or "ThemeWarningStrongBrush" or "ThemeSuccessBrush"
                    or "ThemeHoverLinkBrush" or "ThemeHoverUnknownBrush" or "HdlStructureCardForeground" => SystemColors.WindowTextBrush,
                _ when key.StartsWith("HdlStructure", StringComparison.Ordinal) || key.StartsWith("ThemeRef", StringComparison.Ordinal)
                    || key == "ThemeTextBrush" => SystemColors.WindowTextBrush,
                _ when key.EndsWith("Bg", StringComparison.Ordinal) || key.EndsWith("Track", StringComparison.Ordinal) => SystemColors.WindowBrush,
                _ => SystemColors.HighlightBrush,
            };
        }
    }

    /// <summary>
    /// The palette writes only the keys named here. A key not listed keeps whatever value it
    /// already had.
    /// </summary>
    private static readonly string[] ThemeResourceKeys =
    {
        "ThemeWindowBg", "ThemePanelBg", "ThemePanelAltBg", "ThemeBorderBrush", "ThemeSplitterBg", "ThemeActiveTabBg",
        "ThemeInactiveTabBg", "ThemeTabBorder", "ThemeTextBrush", "ThemeMutedTextBrush", "ThemeStatusBarBg", "ThemeStatusBarFg",
        "ThemeScrollBarTrack", "ThemeScrollBarThumb", "ThemeScrollBarThumbHover", "ThemeScrollBarThumbPressed",
        "ThemeButtonHoverBg", "ThemeButtonPressedBg", "ThemeButtonHoverBorder", "ThemeToggleCheckedBg", "ThemeToggleCheckedBorder",
        "ThemeTextSelectionBg", "ThemeTextSelectionFg", "ThemeAccentBrush", "ThemeAccentHoverBrush", "ThemeAccentPressedBrush",
        "ThemeSecondaryAccentBrush", "ThemeWindowActiveBorderBrush", "ThemeFocusBorderBrush", "SplitterBrush",
        "ThemeTreeItemSelectedBg", "ThemeTreeItemSelectedFg", "ThemeTreeItemHoverBg", "ThemeTreeFocusBorder",
        "ThemeSearchMatchBg", "ThemeSearchMatchFg", "ThemeTreeActiveMarker", "ThemeTreeDirtyMarker", "ThemeTreeMissingMarker",
        "ThemeTreeConflictMarker", "ThemeWarningBarBg", "ThemeWarningBarFg", "ThemeWarningBarBorder", "ThemeErrorTextBrush",
        "ThemeWarningStrongBrush", "ThemeSuccessBrush", "ThemeErrorSurfaceBg", "ThemeErrorSurfaceBorder", "ThemeSurfaceElevatedBg",
        "ThemeSurfaceHoverBg", "ThemeSurfaceSelectedBg", "ThemeBorderSubtleBrush", "ThemeSecondaryTextBrush", "ThemeDisabledTextBrush",
        "ThemeBadgeErrorBg", "ThemeBadgeErrorFg", "ThemeBadgeWarningBg", "ThemeBadgeWarningFg",
        "HdlStructureModuleBrush", "HdlStructureInterfaceBrush", "HdlStructurePackageBrush", "HdlStructureProceduralBrush",
        "HdlStructureRoutineBrush", "HdlStructureInstanceBrush", "HdlStructureParameterBrush", "HdlStructurePortBrush",
        "HdlStructureSignalBrush", "HdlStructureTypeBrush", "HdlStructureGenerateBrush", "HdlStructureModportBrush",
        "HdlStructureImportBrush", "HdlStructureAssignBrush", "HdlStructureOtherBrush", "HdlStructureCardForeground",
        "ThemeRefDeclarationBrush", "ThemeRefWriteBrush", "ThemeRefReadBrush", "ThemeRefConnectionBrush", "ThemeRefOtherBrush",
        "ThemeHoverCardBg", "ThemeHoverCardBorder", "ThemeHoverLinkBrush", "ThemeHoverUnknownBrush",
    };

    /// <summary>Re-applies the theme when the user turns a high-contrast theme on or off.</summary>
    private void InstallHighContrastHook()
    {
        // The flag makes installing a no-op the second time, so the static event never holds the
        // handler twice. A static event keeps the window referenced until the handler is removed.
        if (_highContrastHookInstalled) return;
        _highContrastHookInstalled = true;
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
    }

    private void RemoveHighContrastHook()
    {
        if (!_highContrastHookInstalled) return;
        _highContrastHookInstalled = false;
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
    }

    private void OnSystemParametersChanged(object? sender, PropertyChangedEventArgs e)
    {
        // StaticPropertyChanged fires for other system parameters too, and only HighContrast
        // triggers a re-theme, posted to the window's dispatcher.
        if (e.PropertyName == nameof(SystemParameters.HighContrast))
            Dispatcher.BeginInvoke(new Action(ApplyThemeFromSettings));
    }
}
