using ICSharpCode.AvalonEdit.Document;
using TalnoLor.Editor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalnoLor;

public partial class MainWindow
{
    // ── Theme ──────────────────────────────────────────────────────────────────────
    private void SetThemeResources(bool isDark)
    {
        // The dictionary is application-wide, so each assignment below replaces the brush for that
        // key for every window, not only this one.
        var res = Application.Current.Resources;

        // High contrast overrides the isDark argument: its palette is applied instead and neither
        // the dark nor the light set is written.
        if (IsHighContrastActive)
        {
            ApplyHighContrastPalette(res);
            return;
        }

        if (isDark)
        {
            // The light branch assigns the same keys in the same order, so switching between dark
            // and light overwrites every brush and leaves none from the previous theme.
            res["ThemeWindowBg"]            = ThemeBrush(30, 30, 30);
            res["ThemePanelBg"]             = ThemeBrush(37, 37, 38);
            res["ThemePanelAltBg"]          = ThemeBrush(42, 42, 42);
            res["ThemeBorderBrush"]         = ThemeBrush(60, 60, 60);
            res["ThemeSplitterBg"]          = ThemeBrush(60, 60, 60);
            res["ThemeActiveTabBg"]         = ThemeBrush(30, 30, 30);
            res["ThemeInactiveTabBg"]       = ThemeBrush(45, 45, 48);
            res["ThemeTabBorder"]           = ThemeBrush(60, 60, 60);
            res["ThemeTextBrush"]           = ThemeBrush(212, 212, 212);
            res["ThemeMutedTextBrush"]      = ThemeBrush(157, 165, 180);
            res["ThemeStatusBarBg"]         = ThemeBrush(37, 37, 38);
            res["ThemeStatusBarFg"]         = ThemeBrush(212, 212, 212);
            res["ThemeScrollBarTrack"]      = ThemeBrush(30, 30, 30);
            res["ThemeScrollBarThumb"]      = ThemeBrush(96, 96, 96);
            res["ThemeScrollBarThumbHover"] = ThemeBrush(128, 128, 128);
            res["ThemeScrollBarThumbPressed"] = ThemeBrush(160, 160, 160);
            res["ThemeButtonHoverBg"]       = ThemeBrush(64, 64, 64);
            res["ThemeButtonPressedBg"]     = ThemeBrush(80, 80, 80);
            res["ThemeButtonHoverBorder"]   = ThemeBrush(85, 85, 85);
            res["ThemeToggleCheckedBg"]     = ThemeBrush(35, 44, 74);
            res["ThemeToggleCheckedBorder"] = ThemeBrush(106, 135, 242);
            res["ThemeTextSelectionBg"]     = ThemeBrush(76, 140, 245);
            res["ThemeTextSelectionFg"]     = ThemeBrush(255, 255, 255);
            res["ThemeAccentBrush"]         = ThemeBrush(106, 135, 242);
            res["ThemeAccentHoverBrush"]    = ThemeBrush(138, 161, 245);
            res["ThemeAccentPressedBrush"]  = ThemeBrush(67, 97, 238);
            res["ThemeSecondaryAccentBrush"] = ThemeBrush(76, 201, 240);
            // This brush has the same colour in the light set, so the active-window border does
            // not change between dark and light.
            res["ThemeWindowActiveBorderBrush"] = ThemeBrush(76, 201, 240);
            res["ThemeFocusBorderBrush"]    = ThemeBrush(106, 135, 242);
            res["SplitterBrush"]            = ThemeBrush(60, 60, 60);
            res["ThemeTreeItemSelectedBg"]  = ThemeBrush(55, 55, 61);
            res["ThemeTreeItemSelectedFg"]  = ThemeBrush(255, 255, 255);
            res["ThemeTreeItemHoverBg"]     = ThemeBrush(45, 45, 48);
            res["ThemeTreeFocusBorder"]     = ThemeBrush(106, 135, 242);
            res["ThemeSearchMatchBg"]       = ThemeBrush(106, 75, 0);
            res["ThemeSearchMatchFg"]       = ThemeBrush(255, 213, 128);
            res["ThemeTreeActiveMarker"]    = ThemeBrush(106, 135, 242);
            res["ThemeTreeDirtyMarker"]     = ThemeBrush(226, 192, 141);
            res["ThemeTreeMissingMarker"]   = ThemeBrush(245, 87, 87);
            res["ThemeTreeConflictMarker"]  = ThemeBrush(255, 165, 0);
            res["ThemeWarningBarBg"]        = ThemeBrush(92, 58, 0);
            res["ThemeWarningBarFg"]        = ThemeBrush(255, 213, 128);
            res["ThemeWarningBarBorder"]    = ThemeBrush(123, 79, 0);
            res["ThemeErrorTextBrush"]      = ThemeBrush(245, 87, 87);
            res["ThemeWarningStrongBrush"]  = ThemeBrush(255, 165, 0);
            res["ThemeSuccessBrush"]        = ThemeBrush(106, 153, 85);
            res["ThemeErrorSurfaceBg"]      = ThemeBrush(45, 26, 26);
            res["ThemeErrorSurfaceBorder"]  = ThemeBrush(139, 32, 32);
            res["ThemeSurfaceElevatedBg"]   = ThemeBrush(43, 43, 46);
            res["ThemeSurfaceHoverBg"]      = ThemeBrush(45, 45, 48);
            res["ThemeSurfaceSelectedBg"]   = ThemeBrush(55, 55, 61);
            res["ThemeBorderSubtleBrush"]   = ThemeBrush(48, 48, 50);
            res["ThemeSecondaryTextBrush"]  = ThemeBrush(185, 190, 200);
            res["ThemeDisabledTextBrush"]   = ThemeBrush(102, 102, 102);
            res["ThemeBadgeErrorBg"]        = ThemeBrush(244, 71, 71);
            res["ThemeBadgeErrorFg"]        = ThemeBrush(255, 255, 255);
            res["ThemeBadgeWarningBg"]      = ThemeBrush(255, 165, 0);
            res["ThemeBadgeWarningFg"]      = ThemeBrush(30, 30, 30);
            // Structure panel palette (dark)
            res["HdlStructureModuleBrush"]     = ThemeBrush(21, 101, 192);
            res["HdlStructureInterfaceBrush"]  = ThemeBrush(0, 131, 143);
            res["HdlStructurePackageBrush"]    = ThemeBrush(69, 39, 160);
            res["HdlStructureProceduralBrush"] = ThemeBrush(46, 125, 50);
            res["HdlStructureRoutineBrush"]    = ThemeBrush(173, 20, 87);
            res["HdlStructureInstanceBrush"]   = ThemeBrush(106, 27, 154);
            res["HdlStructureParameterBrush"]  = ThemeBrush(178, 106, 0);
            res["HdlStructurePortBrush"]       = ThemeBrush(2, 119, 189);
            res["HdlStructureSignalBrush"]     = ThemeBrush(69, 90, 100);
            res["HdlStructureTypeBrush"]       = ThemeBrush(0, 105, 92);
            res["HdlStructureGenerateBrush"]   = ThemeBrush(93, 64, 55);
            res["HdlStructureModportBrush"]    = ThemeBrush(130, 119, 23);
            res["HdlStructureImportBrush"]     = ThemeBrush(84, 110, 122);
            res["HdlStructureAssignBrush"]     = ThemeBrush(191, 54, 12);
            res["HdlStructureOtherBrush"]      = ThemeBrush(69, 80, 85);
            res["HdlStructureCardForeground"]  = ThemeBrush(245, 245, 245);
            // Design Inspector reference palette
            res["ThemeRefDeclarationBrush"]    = ThemeBrush(78, 201, 176);
            res["ThemeRefWriteBrush"]          = ThemeBrush(232, 161, 92);
            res["ThemeRefReadBrush"]           = ThemeBrush(124, 195, 121);
            res["ThemeRefConnectionBrush"]     = ThemeBrush(197, 134, 192);
            res["ThemeRefOtherBrush"]          = ThemeBrush(160, 160, 160);
            res["ThemeHoverCardBg"]            = ThemeBrush(43, 43, 46);
            res["ThemeHoverCardBorder"]        = ThemeBrush(80, 80, 85);
            res["ThemeHoverLinkBrush"]         = ThemeBrush(76, 201, 240);
            res["ThemeHoverUnknownBrush"]      = ThemeBrush(224, 168, 60);
        }
        else
        {
            // Light counterparts of the dark keys above. Text, accent and status colours are
            // darker here so they contrast with the near-white backgrounds.
            res["ThemeWindowBg"]            = ThemeBrush(255, 255, 255);
            res["ThemePanelBg"]             = ThemeBrush(232, 232, 232);
            res["ThemePanelAltBg"]          = ThemeBrush(240, 240, 240);
            res["ThemeBorderBrush"]         = ThemeBrush(204, 204, 204);
            res["ThemeSplitterBg"]          = ThemeBrush(204, 204, 204);
            res["ThemeActiveTabBg"]         = ThemeBrush(255, 255, 255);
            res["ThemeInactiveTabBg"]       = ThemeBrush(236, 236, 236);
            res["ThemeTabBorder"]           = ThemeBrush(204, 204, 204);
            res["ThemeTextBrush"]           = ThemeBrush(30, 30, 30);
            res["ThemeMutedTextBrush"]      = ThemeBrush(85, 85, 85);
            res["ThemeStatusBarBg"]         = ThemeBrush(232, 232, 232);
            res["ThemeStatusBarFg"]         = ThemeBrush(68, 68, 68);
            res["ThemeScrollBarTrack"]      = ThemeBrush(240, 240, 240);
            res["ThemeScrollBarThumb"]      = ThemeBrush(170, 170, 170);
            res["ThemeScrollBarThumbHover"] = ThemeBrush(136, 136, 136);
            res["ThemeScrollBarThumbPressed"] = ThemeBrush(102, 102, 102);
            res["ThemeButtonHoverBg"]       = ThemeBrush(208, 208, 208);
            res["ThemeButtonPressedBg"]     = ThemeBrush(184, 184, 184);
            res["ThemeButtonHoverBorder"]   = ThemeBrush(170, 170, 170);
            res["ThemeToggleCheckedBg"]     = ThemeBrush(221, 227, 253);
            res["ThemeToggleCheckedBorder"] = ThemeBrush(67, 97, 238);
            res["ThemeTextSelectionBg"]     = ThemeBrush(67, 97, 238);
            res["ThemeTextSelectionFg"]     = ThemeBrush(30, 30, 30);
            res["ThemeAccentBrush"]         = ThemeBrush(67, 97, 238);
            res["ThemeAccentHoverBrush"]    = ThemeBrush(53, 80, 216);
            res["ThemeAccentPressedBrush"]  = ThemeBrush(42, 65, 181);
            res["ThemeSecondaryAccentBrush"] = ThemeBrush(11, 104, 132);
            res["ThemeWindowActiveBorderBrush"] = ThemeBrush(76, 201, 240);
            res["ThemeFocusBorderBrush"]    = ThemeBrush(67, 97, 238);
            res["SplitterBrush"]            = ThemeBrush(204, 204, 204);
            res["ThemeTreeItemSelectedBg"]  = ThemeBrush(220, 235, 255);
            res["ThemeTreeItemSelectedFg"]  = ThemeBrush(30, 30, 30);
            res["ThemeTreeItemHoverBg"]     = ThemeBrush(221, 221, 221);
            res["ThemeTreeFocusBorder"]     = ThemeBrush(67, 97, 238);
            res["ThemeSearchMatchBg"]       = ThemeBrush(255, 233, 168);
            res["ThemeSearchMatchFg"]       = ThemeBrush(74, 50, 0);
            res["ThemeTreeActiveMarker"]    = ThemeBrush(67, 97, 238);
            res["ThemeTreeDirtyMarker"]     = ThemeBrush(161, 102, 28);
            res["ThemeTreeMissingMarker"]   = ThemeBrush(196, 43, 28);
            res["ThemeTreeConflictMarker"]  = ThemeBrush(178, 94, 0);
            res["ThemeWarningBarBg"]        = ThemeBrush(255, 243, 205);
            res["ThemeWarningBarFg"]        = ThemeBrush(102, 77, 3);
            res["ThemeWarningBarBorder"]    = ThemeBrush(255, 218, 106);
            res["ThemeErrorTextBrush"]      = ThemeBrush(196, 43, 28);
            res["ThemeWarningStrongBrush"]  = ThemeBrush(154, 80, 0);
            res["ThemeSuccessBrush"]        = ThemeBrush(44, 110, 49);
            res["ThemeErrorSurfaceBg"]      = ThemeBrush(253, 243, 242);
            res["ThemeErrorSurfaceBorder"]  = ThemeBrush(229, 169, 163);
            res["ThemeSurfaceElevatedBg"]   = ThemeBrush(252, 252, 252);
            res["ThemeSurfaceHoverBg"]      = ThemeBrush(221, 221, 221);
            res["ThemeSurfaceSelectedBg"]   = ThemeBrush(220, 235, 255);
            res["ThemeBorderSubtleBrush"]   = ThemeBrush(222, 222, 222);
            res["ThemeSecondaryTextBrush"]  = ThemeBrush(63, 63, 63);
            res["ThemeDisabledTextBrush"]   = ThemeBrush(154, 154, 154);
            res["ThemeBadgeErrorBg"]        = ThemeBrush(244, 71, 71);
            res["ThemeBadgeErrorFg"]        = ThemeBrush(255, 255, 255);
            // In the light theme the warning badge uses a darker orange with white text, where the
            // dark theme uses bright orange with dark text.
            res["ThemeBadgeWarningBg"]      = ThemeBrush(178, 94, 0);
            res["ThemeBadgeWarningFg"]      = ThemeBrush(255, 255, 255);
            // Structure panel palette (light)
            res["HdlStructureModuleBrush"]     = ThemeBrush(13, 71, 161);
            res["HdlStructureInterfaceBrush"]  = ThemeBrush(0, 96, 100);
            res["HdlStructurePackageBrush"]    = ThemeBrush(49, 27, 146);
            res["HdlStructureProceduralBrush"] = ThemeBrush(27, 94, 32);
            res["HdlStructureRoutineBrush"]    = ThemeBrush(136, 14, 79);
            res["HdlStructureInstanceBrush"]   = ThemeBrush(74, 20, 140);
            res["HdlStructureParameterBrush"]  = ThemeBrush(141, 80, 0);
            res["HdlStructurePortBrush"]       = ThemeBrush(1, 87, 155);
            res["HdlStructureSignalBrush"]     = ThemeBrush(55, 71, 79);
            res["HdlStructureTypeBrush"]       = ThemeBrush(0, 77, 64);
            res["HdlStructureGenerateBrush"]   = ThemeBrush(78, 52, 46);
            res["HdlStructureModportBrush"]    = ThemeBrush(97, 98, 22);
            res["HdlStructureImportBrush"]     = ThemeBrush(69, 90, 100);
            res["HdlStructureAssignBrush"]     = ThemeBrush(143, 42, 8);
            res["HdlStructureOtherBrush"]      = ThemeBrush(55, 66, 74);
            res["HdlStructureCardForeground"]  = ThemeBrush(245, 245, 245);
            // Design Inspector reference palette
            res["ThemeRefDeclarationBrush"]    = ThemeBrush(14, 110, 100);
            res["ThemeRefWriteBrush"]          = ThemeBrush(143, 84, 0);
            res["ThemeRefReadBrush"]           = ThemeBrush(46, 107, 46);
            res["ThemeRefConnectionBrush"]     = ThemeBrush(121, 57, 155);
            res["ThemeRefOtherBrush"]          = ThemeBrush(92, 92, 92);
            res["ThemeHoverCardBg"]            = ThemeBrush(252, 252, 252);
            res["ThemeHoverCardBorder"]        = ThemeBrush(180, 180, 180);
            res["ThemeHoverLinkBrush"]         = ThemeBrush(11, 104, 132);
            res["ThemeHoverUnknownBrush"]      = ThemeBrush(138, 83, 0);
        }
    }

    internal void ApplyFullTheme(bool isDark, System.Windows.Media.Color editorBg, System.Windows.Media.Color editorFg)
    {
        // Resources are written first, so every refresh call that follows runs after the new
        // brushes are in place.
        SetThemeResources(isDark);
        if (IsHighContrastActive)
        {
            // In high contrast the caller's editor colours are ignored and replaced by the pair
            // from HighContrastEditorColors, where Item1 is the background and Item2 the
            // foreground.
            var hcEditor = HighContrastEditorColors();
            editorBg = hcEditor.Item1;
            editorFg = hcEditor.Item2;
        }
        ApplyEditorTheme(editorBg, editorFg);
        RefreshAllTabHeaders();
        UpdateUndoRedoVisual();
        // isDark is passed through unchanged, even when high contrast has replaced the palette.
        DialogChrome.RefreshOpenWindowTitleBars(isDark);
        ApplyActiveWindowBorder();
        // The structure panel is rebuilt only while it is open.
        if (_structurePanelOpen) RefreshStructurePanel();
        ApplyFoldingMarginTheme();
        ApplyDelimiterMatchTheme();
        RenderDesignInspector();
    }

    // ── Editor theme ─────────────────────────────────────────────────────────────────

    private void ApplyEditorTheme(System.Windows.Media.Color bgColor, System.Windows.Media.Color fgColor)
    {
        // Fresh brushes are created on each call, and the selection colours are then chosen from
        // the new background.
        Editor.Background = new SolidColorBrush(bgColor);
        Editor.Foreground = new SolidColorBrush(fgColor);
        ApplySelectionBrush(bgColor);
    }

    internal void ApplySelectionBrush(System.Windows.Media.Color bg)
    {
        // Weighted brightness with weights 0.299, 0.587 and 0.114, which sum to 1, so the result
        // is in the range 0 to 1. Example: background (30,30,30) gives 30/255 ≈ 0.118, which takes
        // the dark branch. (128,128,128) gives about 0.502, which takes the light branch, while
        // (127,127,127) gives about 0.498, which takes the dark branch. A value of exactly 0.5
        // falls to the dark branch.
        double luminance = bg.R / 255.0 * 0.299 + bg.G / 255.0 * 0.587 + bg.B / 255.0 * 0.114;
        if (luminance > 0.5)
        {
            // Light background: a blue selection at alpha 96 of 255 (about 38%) keeps the
            // underlying text visible, and selected text is drawn black.
            Editor.TextArea.SelectionBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(96, 0, 120, 215));
            Editor.TextArea.SelectionForeground = System.Windows.Media.Brushes.Black;
        }
        else
        {
            // Dark background: a deeper blue at alpha 128 (about 50%), with selected text drawn
            // white.
            Editor.TextArea.SelectionBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 38, 79, 120));
            Editor.TextArea.SelectionForeground = System.Windows.Media.Brushes.White;
        }
        // Both branches clear the selection outline, so only the fill marks a selection.
        Editor.TextArea.SelectionBorder = null;
    }

    // ── Todo Panel ───────────────────────────────────────────────────────────────

    internal void InitTodoPanel()
    {
        // Subscribing here rather than in markup means this method must run only once; a second
        // call would attach both handlers again and navigate twice per click.
        TodoListBox.MouseLeftButtonUp += TodoListBox_MouseLeftButtonUp;
        TodoListBox.KeyDown += TodoListBox_KeyDown;
        if (_appSettings.IsTodoPanelOpen && !_appSettings.IsHdlFileStructurePanelOpen)
            OpenTodoPanel();
    }

    private void PanelBtnTodo_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the panel using the tracked flag, not the panel's visibility.
        if (_todoPanelOpen)
            CloseTodoPanel();
        else
            OpenTodoPanel();
    }

    internal void OpenTodoPanel()
    {
        if (_structurePanelOpen)
        {
            _structurePanelOpen = false;
            PanelBtnStructure.Style = (Style)FindResource("SidebarPanelBtn");
        }
        StructureContentArea.Visibility = System.Windows.Visibility.Collapsed;
        OpenRp1Column();
        PanelTodo.Visibility = System.Windows.Visibility.Visible;
        _todoPanelOpen = true;
        PanelBtnTodo.Style = (Style)FindResource("SidebarPanelBtnActive");
        // The refresh comes after the flag is set, because RefreshTodoPanel does nothing while the
        // panel is closed.
        RefreshTodoPanel();
    }

    internal void CloseTodoPanel()
    {
        // Content is hidden first, then the shared column is closed; HideTodoPanelContent on its
        // own leaves the column open.
        HideTodoPanelContent();
        CloseRp1Column();
    }

    internal void HideTodoPanelContent()
    {
        PanelTodo.Visibility = System.Windows.Visibility.Collapsed;
        _todoPanelOpen = false;
        PanelBtnTodo.Style = (Style)FindResource("SidebarPanelBtn");
    }

    internal void OnTodoTabChanged()
    {
        // Clearing the cached items and their document and revision identity forces the next
        // refresh to scan the new tab's tokens.
        _todoItems = null;
        _todoDocumentId = Guid.Empty;
        _todoTokenRevision = -1;
        if (_todoPanelOpen) RefreshTodoPanel();
    }

    internal void RefreshTodoPanel()
    {
        // A closed panel is not updated; OpenTodoPanel refreshes it when it is shown again.
        if (!_todoPanelOpen) return;
        var tab = _activeTab;
        // Non-text tabs such as hex views get the no-file placeholder, with an empty file name.
        if (tab == null || !tab.IsTextDocument)
        {
            _todoItems = null;
            ShowTodoPlaceholder(TodoNoFileText, "");
            return;
        }
        // Tag scanning is offered only for languages for which the resolver reports HDL structure
        // support.
        if (!EditorLanguageResolver.SupportsHdlStructure(ActiveEditorLanguage))
        {
            _todoItems = null;
            ShowTodoPlaceholder(TodoUnsupportedFileText, tab.DisplayName);
            return;
        }

        var tokens = tab.CachedTokens;
        // Tokens are stale when their revision does not match the document's change counter, for
        // example right after a keystroke and before retokenising finishes.
        if (tokens == null || tab.CachedTokensRevision != tab.DocumentChangeCounter)
        {
            // Keep the last scan rather than flashing a placeholder mid-typing.
            if (_todoItems != null && _todoDocumentId == tab.DocumentId)
            {
                // The kept list can hold line numbers and offsets from before the latest edit;
                // NavigateToTodoItem checks them against the current document before jumping.
                RenderTodoPanel(tab);
                return;
            }
            _todoItems = null;
            ShowTodoPlaceholder(TodoScanPendingText, tab.DisplayName);
            return;
        }
        // The cache is keyed on document id plus token revision. Example: while typing, the change
        // counter moves ahead and the old list is shown. Once tokens are cached again, their
        // revision differs from the stored one, so the file is scanned once and the result is
        // reused until the next change.
        if (_todoItems == null || _todoDocumentId != tab.DocumentId || _todoTokenRevision != tab.CachedTokensRevision)
        {
            _todoItems = HdlCommentTagScanner.Scan(tokens);
            _todoDocumentId = tab.DocumentId;
            _todoTokenRevision = tab.CachedTokensRevision;
        }
        RenderTodoPanel(tab);
    }

    /// <summary>Stores the selected filter and re-renders the results.</summary>
    private void TodoFilterBtn_Checked(object sender, RoutedEventArgs e)
    {
        if (TodoListBox == null) return; // fires while the panel is being built
        _todoFilter = sender == TodoFilterTodoBtn ? "TODO"
                    : sender == TodoFilterFixmeBtn ? "FIXME"
                    : "All";
        ApplyTodoFilter();
    }

    /// <summary>
    /// Changing the filter only re-renders the items already scanned; it never triggers a scan.
    /// </summary>
    private void ApplyTodoFilter()
    {
        if (!_todoPanelOpen) return;
        var tab = _activeTab;
        // While a placeholder is shown there are no items, so the new filter is only stored and
        // takes effect at the next render.
        if (tab == null || !tab.IsTextDocument || _todoItems == null) return;
        RenderTodoPanel(tab);
    }

    private void RenderTodoPanel(EditorTab tab)
    {
        // A null cache renders as an empty list, which ends in the none-found placeholder below.
        var items = _todoItems ?? new List<HdlCommentTag>();
        string fileName = tab.DisplayName;
        int todoCount = HdlCommentTagScanner.Filter(items, "TODO").Count;
        int fixmeCount = items.Count - todoCount;

        TodoFilterAllBtn.Content = $"All ({items.Count})";
        TodoFilterTodoBtn.Content = $"TODO ({todoCount})";
        TodoFilterFixmeBtn.Content = $"FIXME ({fixmeCount})";

        TodoFileText.Text = fileName;
        TodoFileText.ToolTip = tab.FilePath ?? fileName;

        var filtered = HdlCommentTagScanner.Filter(items, _todoFilter);
        // The count label reflects only the rows that pass the current filter.
        TodoCountText.Text = HdlCommentTagScanner.CountLabel(filtered.Count);

        // ShowTodoPlaceholder resets the button labels and count text set just above, so an empty
        // file shows plain button labels.
        if (items.Count == 0)
        {
            ShowTodoPlaceholder(TodoNoneFoundText, fileName);
            return;
        }

        var vms = new List<TodoRowModel>(filtered.Count);
        foreach (var item in filtered)
        {
            string comment = item.Text.Length > 0 ? item.Text : "(no description)";
            vms.Add(new TodoRowModel(
                item.Tag,
                item.Text,
                $"{item.Tag}: {comment}",
                $"{fileName} : {item.Line}",
                $"{item.Tag}: {comment}, line {item.Line}",
                item));
        }

        TodoListBox.ItemsSource = vms;
        // When the file has tags but none pass the filter, the list is hidden and the placeholder
        // is shown, while the button counts stay visible.
        TodoListBox.Visibility = vms.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        TodoPlaceholder.Visibility = vms.Count > 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        if (vms.Count == 0)
        {
            SetTodoPlaceholderText("No comments match the selected filter.");
        }
    }

    private void ShowTodoPlaceholder(string message, string fileName)
    {
        TodoFileText.Text = fileName;
        // An empty file name, as in the no-file case, leaves no tooltip rather than an empty one.
        TodoFileText.ToolTip = fileName.Length > 0 ? fileName : null;
        TodoCountText.Text = "";
        TodoFilterAllBtn.Content = "All";
        TodoFilterTodoBtn.Content = "TODO";
        TodoFilterFixmeBtn.Content = "FIXME";
        // Detaching the items source removes the old rows, so they can no longer be clicked or
        // selected while the placeholder is up.
        TodoListBox.ItemsSource = null;
        TodoListBox.Visibility = System.Windows.Visibility.Collapsed;
        TodoPlaceholder.Visibility = System.Windows.Visibility.Visible;
        SetTodoPlaceholderText(message);
    }

    /// <summary>Mirrors the visible placeholder into AutomationPeer.Name via AutomationProperties.</summary>
    private void SetTodoPlaceholderText(string message)
    {
        TodoPlaceholder.Text = message;
        AutomationProperties.SetName(TodoPlaceholder, message);
    }

    private void TodoListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its ListBoxItem; clicks on empty space or on
        // anything not bound to a row are ignored.
        var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (item?.DataContext is not TodoRowModel vm) return;
        // Selecting the row makes a later Enter key act on the same item.
        TodoListBox.SelectedItem = vm;
        NavigateToTodoItem(vm);
    }

    private void TodoListBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter is handled, and it is marked handled only when a row is selected, so other
        // keys keep their normal list behaviour.
        if (e.Key != Key.Enter) return;
        var selected = TodoListBox.SelectedItem as TodoRowModel;
        if (selected == null) return;
        e.Handled = true;
        NavigateToTodoItem(selected);
    }

    internal void NavigateToTodoItem(TodoRowModel row)
    {
        var item = row.Item;
        // Guard against a document that changed between the scan and the click.
        if (item.Line <= 0 || item.Line > Editor.Document.LineCount || item.StartOffset < 0 || item.StartOffset > Editor.Document.TextLength)
        {
            ShowToolbarStatus("The file has changed since this comment was scanned.", null, 3.5);
            return;
        }
        // Folds at the target are expanded before the caret moves there, so the caret is not
        // placed inside collapsed text.
        ExpandFoldsAt(item.StartOffset);
        Editor.CaretOffset = item.StartOffset;
        Editor.ScrollToLine(item.Line);
        // Focus goes to the editor last, so the keyboard lands at the new caret position rather
        // than staying in the list.
        Editor.Focus();
    }

    // ── Editor toolbar command handlers ──────────────────────────────────────────────

    /// <summary>
    /// The toolbar's Undo: hex undo in a hex view, otherwise rename history if it applies,
    /// otherwise the editor's undo stack.
    /// </summary>
    internal void Undo_Toolbar_Click(object sender, RoutedEventArgs e)
    {
        // A hex view uses its own undo history and never touches the text editor's undo stack.
        if (_activeTab is { IsHexView: true })
        {
            HexUndo();
            return;
        }

        // Rename history takes precedence over the text undo stack whenever it reports that it
        // handled the request.
        if (TryRouteRenameHistory(isRedo: false))
            return;

        // Focus returns to the text area before undoing, moving it off the toolbar button that was
        // clicked.
        if (Editor.Document.UndoStack.CanUndo)
        {
            Editor.TextArea.Focus();
            Editor.Document.UndoStack.Undo();
        }
    }

    /// <summary>Mirrors <see cref="Undo_Toolbar_Click"/> for Redo.</summary>
    internal void Redo_Toolbar_Click(object sender, RoutedEventArgs e)
    {
        if (_activeTab is { IsHexView: true })
        {
            HexRedo();
            return;
        }

        if (TryRouteRenameHistory(isRedo: true))
            return;

        // As with undo, redo runs only when the stack has something to redo, with focus moved to
        // the text area first.
        if (Editor.Document.UndoStack.CanRedo)
        {
            Editor.TextArea.Focus();
            Editor.Document.UndoStack.Redo();
        }
    }

    /// <summary>Opens the editor's go-to-line bar.</summary>
    internal void GoToLine_Toolbar_Click(object sender, RoutedEventArgs e)
    {
        ShowGoToLineBar();
    }

    internal void ToggleComment_Toolbar_Click(object sender, RoutedEventArgs e)
    {
        ToggleLineComment();
    }

    internal void ShowCompletions_Toolbar_Click(object sender, RoutedEventArgs e)
    {
        // The text area gets focus first. The returned task is discarded, so the click handler
        // returns without waiting for completions.
        Editor.TextArea.Focus();
        _ = ShowCompletionsAsync(false);
    }

    internal void GoToDeclaration_Toolbar_Click(object sender, RoutedEventArgs e)
    {
        GoToDeclarationCommand();
    }

    internal void ToggleMarker_Toolbar_Click(object sender, RoutedEventArgs e)
    {
        ToggleLineMarker();
    }

    internal void PrevProblem_Toolbar_Click(object sender, RoutedEventArgs e)
    {
        PreviousProblemCommand();
    }

    internal void NextProblem_Toolbar_Click(object sender, RoutedEventArgs e)
    {
        NextProblemCommand();
    }

    internal void Replace_Toolbar_Click(object sender, RoutedEventArgs e)
    {
        ShowReplaceBar();
    }

    /// <summary>
    /// Enables the editor commands for text documents only: comment toggling also needs a
    /// known comment style, and completions need a supported language with the setting on.
    /// </summary>
    private void UpdateEditorCommandButtons()
    {
        bool isText = _activeTab is { IsTextDocument: true };
        GoToLineBtn.IsEnabled = isText;
        // A language with no line-comment prefix returns null, so comment toggling is disabled for
        // it.
        ToggleCommentBtn.IsEnabled = isText && EditorLanguageResolver.LineCommentPrefix(ActiveEditorLanguage) != null;
        // The autocomplete setting is read at call time, so the button reflects it only as of the
        // last call to this method.
        ShowCompletionsBtn.IsEnabled = isText && EditorLanguageResolver.SupportsHdlStructure(ActiveEditorLanguage)
            && _editorSettingsService.Current.EnableAutocomplete;
        GoToDeclarationBtn.IsEnabled = isText;
        ToggleMarkerBtn.IsEnabled = isText;
    }
}
