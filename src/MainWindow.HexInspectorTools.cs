/*
 * Runs the hex viewer panel of the main window: the byte surface or a message in its place, the
 * selection readout and data inspector, go-to-offset, pattern search, copy, panel shortcuts and
 * file checksums. Search and checksums run on background tasks that reopen the file by path. Each
 * keeps a generation counter and a cancellation source in fields; cancelling increments the
 * counter, so any continuation that arrives late drops its result. Search and copy read through
 * HexOverlaySource with a snapshot of the active document's patches, so they see the bytes as
 * displayed. ReleaseHexViewerSource saves the tab's view and cancels all background work before it
 * clears the source fields.
 */
using TalnoLor.Files.Binary;
using TalnoLor.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace TalnoLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks the message block by whether the surface sits in the editor page. For an empty file
    /// the chosen block shows the empty-file text and the surface is collapsed. For any other
    /// length only the surface is made visible.
    /// </summary>
    private void PresentHexSurface(HexViewerFileInfo info)
    {
        RefreshHexEditState();
        TextBlock empty = IsHexSurfaceInEditor ? HexViewerPageEmptyText : HexViewerEmptyText;
        // The page block is collapsed every time so a message from an earlier file does not stay
        // on screen. The empty-file branch shows it again when it is the chosen block.
        HexViewerPageEmptyText.Visibility = Visibility.Collapsed;
        if (info.Length == 0)
        {
            empty.Text = HexViewerEmptyFileText;
            // The accessible name is kept equal to the text so screen readers announce the same
            // message.
            AutomationProperties.SetName(empty, HexViewerEmptyFileText);
            empty.Visibility = Visibility.Visible;
            HexViewSurface.Visibility = Visibility.Collapsed;
        }
        else
            HexViewSurface.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Replaces the whole panel with one message. The non-page text block is the only element left
    /// visible, and info, surface, tools and inspector are all collapsed.
    /// </summary>
    private void ShowHexViewerMessage(string message)
    {
        HexViewerEmptyText.Text = message;
        AutomationProperties.SetName(HexViewerEmptyText, message);
        HexViewerEmptyText.Visibility = Visibility.Visible;
        HexViewerPageEmptyText.Visibility = Visibility.Collapsed;
        HexViewerInfo.Visibility = Visibility.Collapsed;
        HexViewSurface.Visibility = Visibility.Collapsed;
        HexViewerTools.Visibility = Visibility.Collapsed;
        HexViewerInspector.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A static wrapper over the automation SetName call that takes any DependencyObject.
    /// </summary>
    private static void AutomationPropertiesSetName(DependencyObject element, string name)
    {
        System.Windows.Automation.AutomationProperties.SetName(element, name);
    }

    /// <summary>
    /// The order matters here. RememberHexViewState returns without saving once the tab or source
    /// field is null, so it must run first. The search, checksum and replace-all work is cancelled
    /// before the fields are cleared, so their generation checks reject any result that arrives
    /// later.
    /// </summary>
    private void ReleaseHexViewerSource()
    {
        RememberHexViewState();
        CancelHexSearch(clearStatus: true);
        CancelHexChecksum();
        CancelHexReplaceAll();
        _hexViewerTab = null;
        _hexViewerSource = null;
        _hexViewerLogical = null;
        _hexViewerInfo = null;
        // Giving the surface a null source with length 0 and no selection, and clearing its
        // highlights, stops it from drawing the released file.
        HexViewSurface.SetSource(null, 0, HexSelection.None);
        HexViewSurface.SetHighlights(null);
    }

    /// <summary>
    /// Stores the top offset and the selection on the tab so the tab carries its own scroll
    /// position. Nothing is saved when there is no tab or no source.
    /// </summary>
    private void RememberHexViewState()
    {
        EditorTab tab = _hexViewerTab;
        if (tab != null && _hexViewerSource != null)
            tab.HexViewState = new HexViewState(HexViewSurface.TopOffset, HexViewSurface.Selection);
    }

    private void HexViewerBytesPerRow_Checked(object sender, RoutedEventArgs e)
    {
        // The radio button's string content is the row width, so "16" gives 16 bytes per row.
        // Non-string content or text that does not parse is ignored. Checked can fire while the
        // window is still being built, before the surface field is set, and the null check covers
        // that.
        if (HexViewSurface == null || sender is not RadioButton { Content: string text } ||
            !int.TryParse(text, out int bytesPerRow))
            return;
        HexViewSurface.BytesPerRow = bytesPerRow;
    }

    // ---- Hex Inspector tools: keyboard navigation, search, details, and checksums ----

    private HexSearchMode HexViewerSearchMode =>
        HexViewerSearchTextBtn?.IsChecked == true ? HexSearchMode.Text : HexSearchMode.Hex;

    /// <summary>
    /// Offsets are padded to the layout's digit count. The inspector is refreshed afterwards on
    /// every call, so both readouts follow the same selection change.
    /// </summary>
    private void RefreshHexViewerSelectionDetails()
    {
        HexSelection selection = HexViewSurface.Selection;
        int width = HexViewSurface.Layout.OffsetDigits;
        if (selection.IsEmpty)
        {
            HexViewerSelectionText.Text = "Offset - Range: no selection";
            HexViewerSelectionText.ToolTip = null;
        }
        else
        {
            string text = "Offset " + HexViewerFileInfo.FormatSelection(selection, width) +
                          " - Range " + HexViewerFileInfo.FormatRange(selection, width);
            HexViewerSelectionText.Text = text;
            HexViewerSelectionText.ToolTip = text;
        }
        RefreshHexViewerInspector();
    }

    /// <summary>
    /// The inspector is shown only when its toggle is checked and a source is loaded. It reads at
    /// most MaxInspectedBytes from the selection start into a stack buffer and hands them to
    /// HexInspector.Inspect.
    /// </summary>
    private void RefreshHexViewerInspector()
    {
        HexSelection selection = HexViewSurface.Selection;
        bool visible = HexViewerInspectorToggle.IsChecked == true && _hexViewerSource != null;
        HexViewerInspector.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
            return;
        if (selection.IsEmpty || _hexViewerSource == null)
        {
            HexViewerInspectorEmpty.Visibility = Visibility.Visible;
            HexViewerInspectorGrid.Visibility = Visibility.Collapsed;
            return;
        }
        // The buffer size is a constant, so a stack allocation avoids a heap array on every
        // selection change.
        Span<byte> buffer = stackalloc byte[HexInspector.MaxInspectedBytes];
        // A 3-byte selection asks for 3 bytes. A selection longer than the limit is cut to the
        // limit.
        int wanted = (int)Math.Min(HexInspector.MaxInspectedBytes, selection.Length);
        // The logical source is used when it is set and the raw source otherwise. The read can
        // return fewer bytes than wanted near the end of the data.
        int read = (_hexViewerLogical ?? (IBinaryByteSource)_hexViewerSource).Read(selection.Start, buffer[..wanted]);
        // Inspect gets only the bytes actually read, plus the full selection length, so a short
        // read still carries the true selection size.
        HexInspectionResult result = HexInspector.Inspect(
            buffer[..read],
            selection.Length);
        HexViewerInspectorEmpty.Visibility = Visibility.Collapsed;
        HexViewerInspectorGrid.Visibility = Visibility.Visible;

        SetInspectorValue(HexViewerInspectHex, result.Hex);
        SetInspectorValue(HexViewerInspectBinary, result.Binary);
        SetInspectorValue(HexViewerInspectByte8, result.Byte8);
        // The last argument is the byte width that type needs. It is shown in the placeholder when
        // the result has no value for that width.
        SetInspectorPair(HexViewerInspectUInt16Le, HexViewerInspectUInt16Be, result.UInt16, 2);
        SetInspectorPair(HexViewerInspectInt16Le, HexViewerInspectInt16Be, result.Int16, 2);
        SetInspectorPair(HexViewerInspectUInt32Le, HexViewerInspectUInt32Be, result.UInt32, 4);
        SetInspectorPair(HexViewerInspectInt32Le, HexViewerInspectInt32Be, result.Int32, 4);
        SetInspectorPair(HexViewerInspectUInt64Le, HexViewerInspectUInt64Be, result.UInt64, 8);
        SetInspectorPair(HexViewerInspectInt64Le, HexViewerInspectInt64Be, result.Int64, 8);
        SetInspectorValue(HexViewerInspectAscii, result.Ascii);
        SetInspectorValue(HexViewerInspectUtf8, result.Utf8);
    }

    /// <summary>
    /// The theme brush is set again here because SetInspectorPair may have left the muted brush
    /// from an earlier, shorter selection. The tooltip is cleared for empty text.
    /// </summary>
    private static void SetInspectorValue(TextBlock target, string value)
    {
        target.Text = value;
        target.ToolTip = value.Length > 0 ? value : null;
        target.SetResourceReference(TextBlock.ForegroundProperty, "ThemeTextBrush");
    }

    /// <summary>
    /// A null values object means the selection was too short for this width. Both columns then get
    /// the placeholder instead of numbers.
    /// </summary>
    private static void SetInspectorPair(TextBlock le, TextBlock be, HexEndianValues values, int needed)
    {
        if (values == null)
        {
            // Too few bytes for this width: say so once, in both columns, in the secondary text
            // colour the app uses for muted notes.
            foreach (TextBlock target in new TextBlock[] { le, be })
            {
                target.Text = $"needs {needed} bytes";
                target.ToolTip = null;
                target.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
            }
            return;
        }
        SetInspectorValue(le, values.LittleEndian);
        SetInspectorValue(be, values.BigEndian);
    }

    private void HexViewerInspectorToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Toggle events can arrive while the window is still being built, before these named
        // elements exist.
        if (HexViewSurface == null || HexViewerInspector == null)
            return;
        RefreshHexViewerInspector();
    }

    /// <summary>
    /// An error uses the theme error brush. Otherwise the local foreground is cleared so the styled
    /// colour applies again. A box passed in gets the validation border, which the callers clear on
    /// success or on the next edit.
    /// </summary>
    private void SetHexToolStatus(string text, bool error = false, TextBox invalidBox = null)
    {
        HexViewerToolStatus.Text = text;
        if (error)
            HexViewerToolStatus.SetResourceReference(TextBlock.ForegroundProperty, "ThemeErrorTextBrush");
        else
            HexViewerToolStatus.ClearValue(TextBlock.ForegroundProperty);
        AutomationProperties.SetName(HexViewerToolStatus, text);
        if (invalidBox != null)
            invalidBox.BorderBrush = ValidationErrorBrush();
    }

    // ---- Go to offset / start / end ----

    private void HexViewerGoToOffset_Click(object sender, RoutedEventArgs e) => HexViewerGoToOffset();

    private void HexViewerGoToStart_Click(object sender, RoutedEventArgs e)
    {
        // A zero-length file reports the empty-file text instead of moving the view.
        if (HexViewSurface.Length == 0)
        {
            SetHexToolStatus(HexViewerEmptyFileText);
            return;
        }
        HexViewSurface.GoToStart();
        SetHexToolStatus("First byte.");
    }

    private void HexViewerGoToEnd_Click(object sender, RoutedEventArgs e)
    {
        if (HexViewSurface.Length == 0)
        {
            SetHexToolStatus(HexViewerEmptyFileText);
            return;
        }
        HexViewSurface.GoToEnd();
        SetHexToolStatus("Last byte.");
    }

    /// <summary>
    /// The parser gets the surface length, so it rejects out-of-range input with its own message.
    /// On success the red border is cleared, the view moves, and the status shows the offset padded
    /// to the layout's digit count.
    /// </summary>
    private void HexViewerGoToOffset()
    {
        if (!HexOffsetParser.TryParse(HexViewerOffsetBox.Text, HexViewSurface.Length,
                out long offset, out string error))
        {
            SetHexToolStatus(error, error: true, invalidBox: HexViewerOffsetBox);
            return;
        }
        HexViewerOffsetBox.ClearValue(Control.BorderBrushProperty);
        HexViewSurface.GoToOffset(offset);
        SetHexToolStatus("At " + HexViewerFileInfo.FormatOffset(offset, HexViewSurface.Layout.OffsetDigits) + ".");
    }

    private void HexViewerOffsetBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter jumps to the offset and Escape hands focus back to the surface. Marking the key
        // handled stops it from reaching other handlers.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            HexViewerGoToOffset();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            HexViewSurface.Focus();
        }
    }

    private void HexViewerOffsetBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Typing again clears stale validation feedback from a rejected offset.
        HexViewerOffsetBox.ClearValue(Control.BorderBrushProperty);
    }

    // Opens the tools panel and puts the keyboard in the offset / search box.
    internal void ShowHexViewerGoToOffset()
    {
        ShowHexViewerPanel(false);
        FocusHexViewerBox(HexViewerOffsetBox);
    }

    internal void ShowHexViewerSearch()
    {
        ShowHexViewerPanel(false);
        FocusHexViewerBox(HexViewerSearchBox);
    }

    private void FocusHexViewerBox(TextBox box)
    {
        // Focus is deferred to Loaded priority so the panel just shown can become visible first.
        // The IsVisible check skips the focus if the box is still hidden.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (box.IsVisible)
            {
                box.Focus();
                box.SelectAll();
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // ---- Search: hex bytes or UTF-8 text, with wrap-around ----

    private void HexViewerNextMatch_Click(object sender, RoutedEventArgs e) =>
        ObserveHexTask(HexViewerFindAsync(forward: true));

    private void HexViewerPreviousMatch_Click(object sender, RoutedEventArgs e) =>
        ObserveHexTask(HexViewerFindAsync(forward: false));

    // Fire-and-forget entry points observe the task so a fault is logged instead of becoming an
    // unobserved-exception surprise.
    private void ObserveHexTask(Task task)
    {
        // The continuation runs only when the task faults, on the default scheduler. Reading
        // t.Exception marks the fault as observed. Successful and cancelled tasks are not logged.
        task.ContinueWith(t => AppLog.Logger.Warning(
                "HexViewer", "A Hex Inspector operation failed unexpectedly.", t.Exception),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    private void HexViewerSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Plain Enter searches forward and Shift+Enter searches backward.
            ObserveHexTask(HexViewerFindAsync((Keyboard.Modifiers & ModifierKeys.Shift) == 0));
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Escape cancels any running search and clears the status line.
            CancelHexSearch(clearStatus: true);
            HexViewSurface.Focus();
        }
    }

    private void HexViewerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Editing the pattern cancels an in-flight search, so a result for the old text is never
        // shown.
        HexViewerSearchBox.ClearValue(Control.BorderBrushProperty);
        CancelHexSearch(clearStatus: true);
    }

    private void HexViewerSearchMode_Checked(object sender, RoutedEventArgs e)
    {
        // Mode buttons can raise Checked while the window is still being built, before the search
        // box exists.
        if (HexViewerSearchBox == null)
            return;
        HexViewerSearchBox.ClearValue(Control.BorderBrushProperty);
        CancelHexSearch(clearStatus: true);
    }

    /// <summary>
    /// Callers pass clearStatus false when they are about to write their own status right away.
    /// </summary>
    private void CancelHexSearch(bool clearStatus)
    {
        _hexSearchGeneration++;   // any continuation still waiting is discarded
        // The source is disposed as well as cancelled, and the field is nulled, so each search
        // owns a fresh source.
        _hexSearchCts?.Cancel();
        _hexSearchCts?.Dispose();
        _hexSearchCts = null;
        if (clearStatus && HexViewerToolStatus != null)
            SetHexToolStatus(string.Empty);
    }

    /// <summary>
    /// Parses the pattern for the chosen mode and checks it against the file length. Path, origin
    /// and a patch snapshot are captured on the UI thread before the scan runs on a worker thread.
    /// Forward search scans from the origin to the end, then wraps from 0. Backward search scans
    /// from the origin toward 0, then wraps from the end back to the origin.
    /// </summary>
    internal async Task HexViewerFindAsync(bool forward)
    {
        if (_hexViewerSource == null)
            return;
        HexSearchMode mode = HexViewerSearchMode;
        if (!HexSearchPattern.TryParse(HexViewerSearchBox.Text, mode, out byte[] pattern, out string error))
        {
            SetHexToolStatus(error, error: true, invalidBox: HexViewerSearchBox);
            return;
        }
        HexViewerSearchBox.ClearValue(Control.BorderBrushProperty);

        // The background scan re-opens the file itself, so the displayed stream is never shared
        // across threads and nothing the foreground holds is ever disposed underneath it.
        string path = _hexViewerSource.Path;
        // The surface length is the displayed length. It drives the early size check and the
        // progress percentage.
        long length = HexViewSurface.Length;
        // A 4-byte pattern in a 3-byte file is rejected before any scan. An empty file shows the
        // empty-file message instead.
        if (pattern.Length > length)
        {
            SetHexToolStatus(length == 0 ? HexViewerEmptyFileText
                : "The search is longer than the file.");
            return;
        }
        HexSelection selection = HexViewSurface.Selection;
        // The origin is the selection start if there is a selection, otherwise the first offset in
        // view.
        long origin = selection.IsEmpty ? HexViewSurface.TopOffset : selection.Start;
        // The snapshot is taken now, so the worker sees the patches as they were when the search
        // began.
        HexPatchSnapshot patches = ActiveHexDocument?.Patches.Snapshot() ?? HexPatchSnapshot.Empty;
        // The status is not cleared because "Searching..." is written just below.
        CancelHexSearch(clearStatus: false);
        CancellationTokenSource cts = new();
        _hexSearchCts = cts;
        // The generation is captured after the cancel, so this search owns the new value. Any
        // later cancel or search increments it and silences this one's progress and result.
        long generation = _hexSearchGeneration;
        CancellationToken token = cts.Token;
        SetHexToolStatus("Searching...");
        // Progress<long> made on the UI thread posts its callbacks back to that thread. Example:
        // 250 of 1000 bytes scanned shows 25%, capped at 100. The length check avoids dividing by
        // zero.
        Progress<long> progress = new(scanned =>
        {
            if (generation == _hexSearchGeneration && length > 0)
                SetHexToolStatus($"Searching... {Math.Min(100, scanned * 100 / length)}%");
        });

        (long Start, bool Wrapped) found;
        try
        {
            // The token is also passed to Task.Run, so a search cancelled before it starts never
            // runs. ConfigureAwait(true) resumes on the UI thread, which the control updates below
            // need.
            found = await Task.Run(() =>
            {
                using BinaryFileRangeReader reader = new(path);
                // Wrapping the reader in the overlay makes matches reflect patched bytes, not only
                // the bytes on disk.
                HexOverlaySource displayed = new(reader, patches);
                long fileLength = displayed.Length;
                IProgress<long> report = progress;
                if (forward)
                {
                    // Begin just past a current match so repeated Next presses advance; without a
                    // selection, include the row at the viewport top.
                    long first = BinaryPatternSearch.FindNext(displayed, pattern,
                        origin + (selection.IsEmpty ? 0 : 1), fileLength,
                        token, report);
                    if (first >= 0)
                        return (first, false);
                    // Wrap: search from the start of the file up to and including a match at the origin.
                    long wrapped = BinaryPatternSearch.FindNext(displayed, pattern,
                        0, Math.Min(fileLength, origin + pattern.Length), token, report);
                    // Wrapped is set only when the second scan found something; a negative start
                    // means no match. Example: origin 100 with a 4-byte pattern bounds the wrap
                    // scan at 104, capped by the file length.
                    return (wrapped, wrapped >= 0);
                }
                else
                {
                    // Scans from the origin toward 0 first. If nothing is found, it scans from the
                    // file end back toward the origin.
                    long before = BinaryPatternSearch.FindPrevious(displayed, pattern,
                        origin, 0, token, report);
                    if (before >= 0)
                        return (before, false);
                    long wrapped = BinaryPatternSearch.FindPrevious(displayed, pattern,
                        fileLength, origin, token, report);
                    return (wrapped, wrapped >= 0);
                }
            }, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An I/O failure is reported only if this search is still the current one.
            if (generation == _hexSearchGeneration)
                SetHexToolStatus("The file could not be searched: " + ex.Message, error: true);
            return;
        }

        // A newer search, a source switch, or a closed tab supersedes this result.
        if (generation != _hexSearchGeneration || _hexViewerSource == null ||
            !RtlProjectFilePolicy.AreSameFile(_hexViewerSource.Path, path))
            return;
        // A superseded run has already returned above, and CancelHexSearch disposed its source.
        // Only the current run clears the field and disposes the source here.
        _hexSearchCts = null;
        cts.Dispose();
        if (found.Start < 0)
        {
            SetHexToolStatus("No match.");
            return;
        }
        // Selecting the match moves the origin to it. The next forward press then starts one byte
        // past it.
        HexViewSurface.SelectRange(found.Start, pattern.Length);
        string where = HexViewerFileInfo.FormatOffset(found.Start, HexViewSurface.Layout.OffsetDigits);
        SetHexToolStatus(found.Wrapped
            ? $"Match at {where} (wrapped to the {(forward ? "beginning" : "end")})."
            : $"Match at {where}.");
    }

    // ---- Copy ----

    // The menu is built fresh on each click so 'greyed until a valid selection exists' is
    // always current state rather than something tracked across selection changes.
    private void HexViewerCopyBtn_Click(object sender, RoutedEventArgs e)
    {
        // The selection is read once per click. It enables or disables every item in the new menu.
        bool hasSelection = !HexViewSurface.Selection.IsEmpty;
        ContextMenu menu = new()
        {
            PlacementTarget = HexViewerCopyBtn,
            Placement = PlacementMode.Bottom,
        };
        (string Label, HexCopyFormat Format, string Gesture)[] items =
        [
            ("Copy Hexadecimal", HexCopyFormat.Hexadecimal, "Ctrl+C"),
            ("Copy Bytes (compact hex)", HexCopyFormat.CompactBytes, null),
            ("Copy Decoded Text", HexCopyFormat.DecodedText, null),
        ];
        foreach ((string label, HexCopyFormat format, string gesture) in items)
        {
            MenuItem item = new()
            {
                Header = label,
                IsEnabled = hasSelection,
                InputGestureText = gesture ?? "",
                ToolTip = format switch
                {
                    HexCopyFormat.Hexadecimal => "Byte pairs separated by spaces, for example 52 54 4C 53",
                    HexCopyFormat.CompactBytes => "Byte pairs with no separators, for example 52544C53",
                    _ => "The decoded-text column: printable ASCII, '.' for any other byte",
                },
            };
            // Tooltips show on disabled items, so the formats are explained even with nothing
            // selected.
            ToolTipService.SetShowOnDisabled(item, true);
            AutomationProperties.SetName(item, label);
            // Each loop pass declares a fresh foreach variable, so each handler copies its own
            // format.
            item.Click += (_, _) => CopyHexViewerSelection(format);
            menu.Items.Add(item);
        }
        // Opening the menu from code places it below the copy button.
        menu.IsOpen = true;
    }

    // Copies the current selection as displayed — patched bytes included — without touching the
    // file.
    internal void CopyHexViewerSelection(HexCopyFormat format)
    {
        // Oversized selections are refused before the buffer is allocated. The bytes are read
        // through a new reader over the current patch snapshot, and only the bytes actually read
        // are formatted.
        HexSelection selection = HexViewSurface.Selection;
        if (_hexViewerSource == null || selection.IsEmpty)
        {
            SetHexToolStatus("Select bytes to copy.");
            return;
        }
        if (selection.Length > HexCopyFormatter.MaxCopyBytes)
        {
            SetHexToolStatus($"Selections over {HexViewerFileInfo.FormatSize(HexCopyFormatter.MaxCopyBytes)} " +
                             $"are not copied ({HexViewerFileInfo.FormatSize(selection.Length)} selected).", error: true);
            return;
        }
        string text;
        try
        {
            using BinaryFileRangeReader reader = new(_hexViewerSource.Path);
            HexOverlaySource displayed = new(reader,
                ActiveHexDocument?.Patches.Snapshot() ?? HexPatchSnapshot.Empty);
            // The MaxCopyBytes check above bounds this allocation.
            byte[] bytes = new byte[selection.Length];
            int read = displayed.Read(selection.Start, bytes);
            text = HexCopyFormatter.Format(bytes.AsSpan(0, read), format);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetHexToolStatus("The selection could not be read: " + ex.Message, error: true);
            return;
        }
        // When setting the clipboard fails, no success status is written.
        if (!TrySetClipboardText(text))
            return;
        // Example: 1 gives "1 byte", and 4096 gives "4,096 bytes" with the current culture's group
        // separator.
        string size = selection.Length == 1 ? "1 byte" : $"{selection.Length:N0} bytes";
        SetHexToolStatus($"Copied {size} as {HexCopyFormatter.Describe(format)}.");
    }

    // ---- Keyboard shortcuts (the Hex Inspector panel's scope) ----

    private void HexViewerPanel_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts apply only while a source is loaded. Ctrl+F, Ctrl+H and Ctrl+G move focus to
        // the search, replace and offset boxes.
        if (_hexViewerSource == null)
            return;
        ModifierKeys modifiers = Keyboard.Modifiers;
        // Ctrl+C is taken only when the surface itself has keyboard focus and no text box does, so
        // copying inside a text box works as usual.
        bool typing = Keyboard.FocusedElement is TextBox;
        if (e.Key == Key.F && modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            FocusHexViewerBox(HexViewerSearchBox);
        }
        else if (e.Key == Key.H && modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            FocusHexViewerBox(HexViewerReplaceBox);
        }
        else if (e.Key == Key.G && modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            FocusHexViewerBox(HexViewerOffsetBox);
        }
        else if (e.Key == Key.F3 && (modifiers & ~ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            ObserveHexTask(HexViewerFindAsync((modifiers & ModifierKeys.Shift) == 0));
        }
        else if (e.Key == Key.C && modifiers == ModifierKeys.Control && !typing &&
                 HexViewSurface.IsKeyboardFocused)
        {
            e.Handled = true;
            CopyHexViewerSelection(HexCopyFormat.Hexadecimal);
        }
    }

    /// <summary>
    /// Works like CancelHexSearch, and also forgets the path. RefreshHexViewerChecksums then no
    /// longer sees a run in progress for that file.
    /// </summary>
    private void CancelHexChecksum()
    {
        _hexChecksumGeneration++;
        _hexChecksumCts?.Cancel();
        _hexChecksumCts?.Dispose();
        _hexChecksumCts = null;
        _hexChecksumPath = null;
    }

    /// <summary>
    /// A cached result is reused when the file's current fingerprint equals the one stored on the
    /// tab. A null fingerprint never matches. The method does nothing when a run for the same file
    /// is already active, and otherwise starts a new run with attempt 0.
    /// </summary>
    private void RefreshHexViewerChecksums()
    {
        if (_hexViewerSource == null || _hexViewerTab == null || _hexViewerInfo == null)
            return;
        HexFileFingerprint fingerprint = HexFileFingerprint.TryRead(_hexViewerSource.Path);
        if (fingerprint != null)
        {
            HexChecksumState cached = _hexViewerTab.HexChecksums;
            if (cached != null && cached.Fingerprint == fingerprint)
            {
                ShowHexChecksums(cached.Checksums);
                return;
            }
        }
        if (_hexChecksumCts != null && _hexChecksumPath != null &&
            RtlProjectFilePolicy.AreSameFile(_hexChecksumPath, _hexViewerSource.Path))
            return;
        ObserveHexTask(CalculateHexChecksumsAsync(_hexViewerTab, _hexViewerSource.Path, 0));
    }

    /// <summary>
    /// Hashes the file on disk off the UI thread and keeps the result with the tab, fenced by the
    /// checksum generation. A file that changed while it was read is hashed once more
    /// (<paramref name="attempt"/> counts the tries) before the caption says it kept changing.
    /// </summary>
    private async Task CalculateHexChecksumsAsync(EditorTab tab, string path, int attempt)
    {
        // Starting a run cancels any earlier one and takes over the generation, the source and the
        // path fields.
        CancelHexChecksum();
        long generation = _hexChecksumGeneration;
        var cts = new CancellationTokenSource();
        _hexChecksumCts = cts;
        _hexChecksumPath = path;
        HexViewerChecksumText.Text = "Calculating checksums...";
        // The fingerprint is read before hashing and compared afterwards to detect a change during
        // the read. A missing "before" fingerprint counts as a change.
        HexFileFingerprint before = HexFileFingerprint.TryRead(path);
        try
        {
            FileChecksums checksums = await Task.Run(
                () => FileChecksumCalculator.Compute(new BinaryFileByteSource(path), cts.Token), cts.Token);
            // A newer run or a cancel has incremented the generation, so this result is dropped.
            if (generation != _hexChecksumGeneration)
                return;
            HexFileFingerprint after = HexFileFingerprint.TryRead(path);
            if (before == null || after != before)
            {
                if (attempt == 0)
                {
                    // The retry increments the generation, so this run's finally leaves the fields
                    // to the new run and only disposes its own source. Example: attempt 0 sees a
                    // change and retries as attempt 1; if attempt 1 also sees a change, the
                    // message below is shown.
                    ObserveHexTask(CalculateHexChecksumsAsync(tab, path, attempt + 1));
                    return;
                }
                HexViewerChecksumText.Text = "Checksums unavailable - the file kept changing while it was read.";
                return;
            }
            // The result is stored on the tab the run began for, even if the user has switched
            // tabs. It is shown only if that tab is still the active one.
            tab.HexChecksums = new HexChecksumState(after, checksums);
            if (ReferenceEquals(tab, _hexViewerTab))
                ShowHexChecksums(checksums);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (generation == _hexChecksumGeneration)
                HexViewerChecksumText.Text = "Checksums unavailable: " + ex.Message;
        }
        finally
        {
            // Only the current run clears the shared fields. Every run disposes its own source.
            if (generation == _hexChecksumGeneration)
            {
                _hexChecksumCts = null;
                _hexChecksumPath = null;
            }
            cts.Dispose();
        }
    }

    private void ShowHexChecksums(FileChecksums checksums)
    {
        // The checksums are kept so the caption can be redrawn later when the dirty state changes.
        _hexShownChecksums = checksums;
        RefreshHexChecksumCaption();
    }

    // The caption depends on two inputs — the cached checksums and the document's dirty state —
    // so all three paths (calculation result, cache hit, dirty-state change) render through here.
    private void RefreshHexChecksumCaption()
    {
        FileChecksums checksums = _hexShownChecksums;
        // Until checksums exist, the caption keeps whatever text it has, such as the calculating
        // message.
        if (checksums == null)
            return;
        // A modified document adds a note that unsaved edits are not included, since the hashes
        // cover only the file on disk.
        bool dirty = ActiveHexDocument is { IsModified: true };
        HexViewerChecksumText.Text = $"CRC32 {checksums.Crc32Text} - SHA-256 {checksums.Sha256} " +
            (dirty ? "(saved file - unsaved edits not included)" : "(saved file)");
        HexViewerChecksumText.ToolTip =
            "Checksums of the file as saved on disk" + (dirty ? " - unsaved edits are not included" : "") + ".\n" +
            $"CRC32: {checksums.Crc32Text}\nSHA-256: {checksums.Sha256}";
    }
}
