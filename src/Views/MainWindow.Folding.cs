using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Folding;
using TalnoLor.Editor;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.Logging;

namespace TalnoLor
{
    // MainWindow, part for .Folding: the fold regions of the active tab in the editor's margin.
    public partial class MainWindow
    {
        // ---- Folding ----

        private void InstallFoldingManager()
        {
            if (_foldingManager != null) return;
            _foldingManager = FoldingManager.Install(Editor.TextArea);
        }

        private void UninstallFoldingManager()
        {
            if (_foldingManager == null) return;
            FoldingManager.Uninstall(_foldingManager);
            _foldingManager = null;
        }

        /// <summary>
        /// Shows the active tab's regions. A folding manager belongs to one document, so it is
        /// installed afresh when the editor shows another one.
        /// </summary>
        private void SyncFoldingForActiveTab()
        {
            if (_foldingManager != null && !ReferenceEquals(_foldingManager.Document, Editor.Document))
                UninstallFoldingManager();
            EditorTab? tab = _activeTab;
            if (tab is not { IsTextDocument: true } || !EditorLanguageResolver.SupportsHdlStructure(LanguageOf(tab)))
            {
                UninstallFoldingManager();
                return;
            }

            if (_appSettings.EnableCodeFolding) InstallFoldingManager();

            if (tab.FoldRegions != null && tab.CachedTokensRevision == tab.DocumentChangeCounter)
                ApplyFoldRegions(tab, tab.FoldRegions);
            else
                RequestFoldingUpdate();
        }

        /// <summary>
        /// Schedules one scan of the active tab once the pending input is handled; the edits made
        /// before it runs share it.
        /// </summary>
        private void RequestFoldingUpdate()
        {
            if (_foldingUpdatePending) return;
            _foldingUpdatePending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _foldingUpdatePending = false;
                _ = ScanFoldRegionsAsync();
            }));
        }

        /// <summary>
        /// Lexes and scans the active tab off the UI thread, then stores its tokens and regions
        /// if the text is still the one scanned.
        /// </summary>
        private async Task ScanFoldRegionsAsync()
        {
            EditorTab? tab = _activeTab;
            if (tab is not { IsTextDocument: true }) return;
            EditorLanguage language = LanguageOf(tab);
            if (!EditorLanguageResolver.SupportsHdlStructure(language)) return;

            CancelFoldScanWork();
            var cts = new CancellationTokenSource();
            _foldScanCts = cts;
            CancellationToken cancellationToken = cts.Token;
            long revision = tab.DocumentChangeCounter;
            string text = tab.Content;
            bool isSystemVerilog = EditorLanguageResolver.IsSystemVerilog(language);
            try
            {
                var (tokens, regions) = await Task.Run(() =>
                {
                    IReadOnlyList<Token> lexed = HdlAnalysisService.Tokenize(text, isSystemVerilog).Tokens;
                    return (lexed, HdlFoldingScanner.Scan(lexed, cancellationToken));
                }, cancellationToken).ConfigureAwait(true);

                if (cancellationToken.IsCancellationRequested || tab.DocumentChangeCounter != revision
                    || !_openTabs.Contains(tab))
                    return;

                tab.CachedTokens = tokens;
                tab.CachedTokensRevision = revision;
                tab.FoldRegions = regions;
                if (!ReferenceEquals(tab, _activeTab)) return;

                ApplyFoldRegions(tab, regions);
                RefreshDelimiterMatch();
                if (_todoPanelOpen) RefreshTodoPanel();
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer scan, a tab close or shutdown.
            }
            catch (Exception ex)
            {
                AppLog.Logger.Error("Folding", "Fold scan failed.", ex);
            }
            finally
            {
                if (_foldScanCts == cts) { _foldScanCts = null; cts.Dispose(); }
            }
        }

        /// <summary>
        /// Hands <paramref name="regions"/> to the folding manager. Sections that stay where they
        /// were keep their state; a new one starts collapsed when a region of its identity was.
        /// </summary>
        private void ApplyFoldRegions(EditorTab tab, IReadOnlyList<HdlFoldRegion> regions)
        {
            if (_foldingManager == null) return;
            CaptureCollapsedFoldState(tab);
            HashSet<string> collapsed = tab.CollapsedFoldIdentities;
            _foldingManager.UpdateFoldings(
                regions.Select(region => new NewFolding(region.StartOffset, region.EndOffset)
                {
                    Name = region.Label,
                    DefaultClosed = collapsed.Contains(region.Identity),
                }),
                -1);

            var identities = new Dictionary<(int Start, int End), string>();
            foreach (HdlFoldRegion region in regions)
                identities.TryAdd((region.StartOffset, region.EndOffset), region.Identity);
            foreach (FoldingSection section in _foldingManager.AllFoldings)
                section.Tag = identities.TryGetValue((section.StartOffset, section.EndOffset), out string? identity)
                    ? identity : null;
        }

        /// <summary>
        /// Remembers which of the shown regions are collapsed. A manager with no sections has not
        /// shown this tab's regions yet, so what was remembered before stays.
        /// </summary>
        private void CaptureCollapsedFoldState(EditorTab tab)
        {
            if (_foldingManager == null || !_foldingManager.AllFoldings.Any()) return;
            tab.CollapsedFoldIdentities = new HashSet<string>(
                _foldingManager.AllFoldings
                    .Where(section => section.IsFolded && section.Tag is string)
                    .Select(section => (string)section.Tag!),
                StringComparer.Ordinal);
        }

        /// <summary>Opens every collapsed region around <paramref name="offset"/> so a jump there is visible.</summary>
        private void ExpandFoldsAt(int offset)
        {
            if (_foldingManager == null) return;
            foreach (FoldingSection section in _foldingManager.GetFoldingsContaining(offset))
                section.IsFolded = false;
        }

        /// <summary>A tab is closing: drop its regions and fold state, and its scan if one runs.</summary>
        private void CleanupFoldingForTab(EditorTab tab)
        {
            if (ReferenceEquals(tab, _activeTab)) CancelFoldScanWork();
            tab.FoldRegions = null;
            tab.CollapsedFoldIdentities.Clear();
        }

        private void CancelFoldScanWork()
        {
            CancellationTokenSource? cts = _foldScanCts;
            _foldScanCts = null;
            if (cts == null) return;
            cts.Cancel();
            cts.Dispose();
        }

        /// <summary>The fold markers take the theme's colours; the margin inherits them from the editor.</summary>
        internal void ApplyFoldingMarginTheme()
        {
            var background = Editor.Background ?? Brushes.Transparent;
            Editor.SetValue(FoldingMargin.FoldingMarkerBrushProperty,
                new SolidColorBrush(ThemeColor("ThemeMutedTextBrush", Colors.Gray)));
            Editor.SetValue(FoldingMargin.FoldingMarkerBackgroundBrushProperty, background);
            Editor.SetValue(FoldingMargin.SelectedFoldingMarkerBrushProperty,
                new SolidColorBrush(ThemeColor("ThemeAccentBrush", Colors.Black)));
            Editor.SetValue(FoldingMargin.SelectedFoldingMarkerBackgroundBrushProperty, background);
        }
    }
}
