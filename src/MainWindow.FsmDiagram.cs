/*
 * Builds the state-machine diagram and lets the user move between locations in the main window: it
 * measures state names and wrapped transition conditions, passes those sizes to FsmDiagramLayout,
 * and adds the resulting curves, arrowheads, labels, reset markers and clickable state buttons to
 * FsmDiagramCanvas. Clicking a state maps its analysis position through _fsmSourceMap and jumps
 * the editor there. Each jump first records where the caret was on the _navigationHistory stack,
 * which Go Back pops. The _navigatingBack flag keeps a return trip from being recorded again. Also
 * handles the Ctrl+G go-to-line bar and the hex viewer's edit controls, where byte edits,
 * undo/redo and Replace all pass through HexEditDocument transactions and stay refused while a
 * save or Replace All is running.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Controls;
using Microsoft.Win32;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Utils;
using TalnoLor.CodeActions;
using TalnoLor.Diagnostics;
using TalnoLor.Editor;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.Files.Binary;
namespace TalnoLor
{
    public partial class MainWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        // Measures node and label sizes, then hands them to the diagram layout.
        private MainWindow.FsmDiagramBuild BuildFsmDiagram(TalnoLor.HdlEngine.Analysis.HdlFsm fsm)
        {
            // One FsmMeasure carries the DPI scale and typefaces shared by state-name measurement,
            // label measurement and NodeLabel, so every size below comes from the same font
            // settings.
            MainWindow.FsmMeasure measure = new MainWindow.FsmMeasure();
            measure.pixelsPerDip = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
            measure.typeface = new System.Windows.Media.Typeface(base.FontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal);
            System.Collections.Generic.List<FsmNodeSize> nodeSizes = new System.Collections.Generic.List<FsmNodeSize>(fsm.States.Count);
            foreach (TalnoLor.HdlEngine.Analysis.HdlFsmState state in fsm.States)
            {
                // Node width is the measured name plus 22 units of padding, held between
                // FsmNodeMinWidth and FsmNodeMaxWidth; a name too wide for the maximum is later
                // trimmed with an ellipsis by the node's TextBlock.
                double nodeWidth = System.Math.Clamp(measure.StateNameWidth(state.Name) + 22, FsmNodeMinWidth, FsmNodeMaxWidth);
                nodeSizes.Add(new FsmNodeSize(nodeWidth, FsmNodeHeight));
            }
            // The label typeface and the ordinal width dictionary are assigned only after node
            // sizing and before the first LabelWidth call made through Wrap below.
            measure.labelTypeface = new System.Windows.Media.Typeface(base.FontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
            measure.widths = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.Ordinal);
            // Both lists get exactly one entry per transition, in fsm.Transitions order, so index
            // i in labelTexts, labelSizes and the layout's edges refers to the same transition.
            System.Collections.Generic.List<FsmLabelText> labelTexts = new System.Collections.Generic.List<FsmLabelText>(fsm.Transitions.Count);
            System.Collections.Generic.List<FsmLabelSize?> labelSizes = new System.Collections.Generic.List<FsmLabelSize?>(fsm.Transitions.Count);
            foreach (TalnoLor.HdlEngine.Analysis.HdlFsmTransition transition in fsm.Transitions)
            {
                string text = transition.ConditionText;
                if (text != null && text.Length > 0)
                {
                    // The condition is wrapped to a 150-unit width using the same label
                    // measurement the size below relies on.
                    FsmLabelText fsmLabelText = FsmConditionWrap.Wrap(text, 150.0, new System.Func<string, double>(measure.LabelWidth));
                    // FormattedText is built only to read the height of the whole wrapped display
                    // text; the width is taken separately as the widest single line.
                    System.Windows.Media.FormattedText formattedText = new System.Windows.Media.FormattedText(fsmLabelText.Display, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, measure.labelTypeface, Typography.Label, System.Windows.Media.Brushes.Black, measure.pixelsPerDip);

                    labelTexts.Add(fsmLabelText);
                    // Both sizes are rounded up to whole units, so a line measuring 87.2 reserves
                    // 88 and the text is not clipped by fractional rounding.
                    labelSizes.Add(new FsmLabelSize(System.Math.Ceiling(fsmLabelText.Lines.Max(measure.LabelWidth)), System.Math.Ceiling(formattedText.Height)));
                }
                else
                {
                    // Null placeholders keep transitions without a condition in their slot, so the
                    // indices stay aligned with fsm.Transitions.
                    labelTexts.Add(null);
                    labelSizes.Add(null);
                }
            }
            // Node sizes are passed in state order and label sizes in transition order; the layout
            // pairs them by position.
            FsmDiagramLayoutResult fsmDiagramLayoutResult = FsmDiagramLayout.Compute(fsm, nodeSizes, labelSizes);
            return new MainWindow.FsmDiagramBuild(fsmDiagramLayoutResult, labelTexts, fsmDiagramLayoutResult.Nodes.Select(measure.NodeLabel).ToList());
        }
        private System.Windows.Controls.TextBlock BuildFsmLabel(HdlFsmTransition transition, FsmLabelText wrapped)
        {
            // NoWrap keeps the TextBlock from wrapping the text again, so it shows the lines Wrap
            // produced and matches the size measured in BuildFsmDiagram; the full condition is
            // kept for the tooltip.
            System.Windows.Controls.TextBlock textBlock = new System.Windows.Controls.TextBlock { Text = wrapped.Display, FontFamily = base.FontFamily, FontSize = Typography.Label, TextWrapping = System.Windows.TextWrapping.NoWrap, ToolTip = wrapped.Full };
            textBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
            textBlock.SetResourceReference(System.Windows.Controls.TextBlock.BackgroundProperty, "ThemeWindowBg");
            // The screen-reader name carries both endpoints and the full condition even when the
            // visible label is shortened.
            System.Windows.Automation.AutomationProperties.SetName(textBlock, "Transition " + transition.FromState + " to " + transition.ToState + ": " + wrapped.Full);
            if (wrapped.IsCapped)
            {
                System.Windows.Automation.AutomationProperties.SetHelpText(textBlock, "The label shows the start of a long condition; the tooltip carries all of it.");
            }
            return textBlock;
        }
        private void AddFsmEdge(FsmEdgeLayout edge, System.Windows.Controls.TextBlock label)
        {
            // The edge is a single open, unfilled quadratic Bezier from the start point to the end
            // point, bent by the layout's control point.
            StreamGeometry streamGeometry = new StreamGeometry();
            using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
            {
                streamGeometryContext.BeginFigure(new Point(edge.StartX, edge.StartY), false, false);
                streamGeometryContext.QuadraticBezierTo(new Point(edge.ControlX, edge.ControlY), new Point(edge.EndX, edge.EndY), true, false);
            }
            // The geometry is frozen because it never changes after being built.
            streamGeometry.Freeze();
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path { Data = streamGeometry, StrokeThickness = 1.4 };
            path.SetResourceReference(Shape.StrokeProperty, "ThemeMutedTextBrush");
            // The curve is added before the arrowhead and the label, and Canvas draws later
            // children on top, so the arrow covers the curve's end and the label's window-coloured
            // background covers the curve where they overlap.
            FsmDiagramCanvas.Children.Add(path);
            Polygon polygon = new Polygon { Points = new PointCollection { new Point(edge.EndX, edge.EndY), new Point(edge.ArrowBase1X, edge.ArrowBase1Y), new Point(edge.ArrowBase2X, edge.ArrowBase2Y) } };
            polygon.SetResourceReference(Shape.FillProperty, "ThemeMutedTextBrush");
            FsmDiagramCanvas.Children.Add(polygon);
            // No label is placed when the transition had no condition (null from BuildFsmDiagram)
            // or when the layout reports no room for it.
            if (label == null || !edge.HasLabel)
            {
                return;
            }
            Canvas.SetLeft(label, edge.LabelX);
            Canvas.SetTop(label, edge.LabelY);
            FsmDiagramCanvas.Children.Add(label);
        }
        private void AddFsmResetMarker(FsmResetMarkerLayout marker)
        {
            Ellipse ellipse = new Ellipse { Width = 8.0, Height = 8.0 };
            ellipse.SetResourceReference(Shape.FillProperty, "ThemeToggleCheckedBorder");
            // The 8-unit dot is shifted by half its size so its centre sits exactly on DotX/DotY,
            // where the line also starts.
            Canvas.SetLeft(ellipse, marker.DotX - 4.0);
            Canvas.SetTop(ellipse, marker.DotY - 4.0);
            FsmDiagramCanvas.Children.Add(ellipse);
            Line line = new Line { X1 = marker.DotX, Y1 = marker.DotY, X2 = marker.EndX, Y2 = marker.EndY, StrokeThickness = 1.4 };
            line.SetResourceReference(Shape.StrokeProperty, "ThemeToggleCheckedBorder");
            FsmDiagramCanvas.Children.Add(line);
            // The triangle's tip is the line's end point and its base corners come from the
            // layout, so the arrow points into the reset state.
            Polygon polygon = new Polygon { Points = new PointCollection { new Point(marker.EndX, marker.EndY), new Point(marker.ArrowBase1X, marker.ArrowBase1Y), new Point(marker.ArrowBase2X, marker.ArrowBase2Y) } };
            polygon.SetResourceReference(Shape.FillProperty, "ThemeToggleCheckedBorder");
            FsmDiagramCanvas.Children.Add(polygon);
        }
        private void AddFsmNode(FsmNodeLayout node, HdlFsmState state)
        {
            System.Windows.Controls.TextBlock textBlock = new System.Windows.Controls.TextBlock
            {
                Text = state.Name,
                FontSize = FsmNodeFontSize,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                TextAlignment = System.Windows.TextAlignment.Center
            };
            System.Windows.Controls.Button button = new System.Windows.Controls.Button
            {
                Content = textBlock,
                Width = node.Width,
                Height = node.Height,
                Tag = state,
                ToolTip = ((!node.IsReset) ? (state.Name + " - click to open in the editor") : (state.Name + " (reset state) - click to open in the editor"))
            };
            // The shared node style is applied only when the application resource exists, so the
            // button falls back to the default look when it is missing.
            System.Windows.Style style = System.Windows.Application.Current?.TryFindResource("FsmStateNodeBtn") as System.Windows.Style;
            if (style != null)
            {
                button.Style = style;
            }
            if (node.IsReset)
            {
                // The reset border is set as a local resource reference after the style is
                // applied, and a local value takes precedence over the style's own BorderBrush
                // setter.
                button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "ThemeToggleCheckedBorder");
            }
            System.Windows.Automation.AutomationProperties.SetName(button, (!node.IsReset) ? ("State " + state.Name) : ("State " + state.Name + ", reset state"));
            System.Windows.Automation.AutomationProperties.SetHelpText(button, "Opens the state's source location in the editor.");
            // The handler captures this node's state, so each button navigates to its own state.
            button.Click += delegate
            {
                NavigateToFsmState(state);
            };
            // Node X and Y from the layout are the button's top-left corner, not its centre.
            Canvas.SetLeft(button, node.X);
            Canvas.SetTop(button, node.Y);
            FsmDiagramCanvas.Children.Add(button);
        }
        // Moves the caret to where the state is declared in source. The analysis position is
        // mapped through the FSM's source map before the jump.
        internal void NavigateToFsmState(HdlFsmState state)
        {
            MappedPosition mappedPosition = CodeActionSourceMapper.Map(_fsmSourceMap, state.NavLine, state.NavColumn);
            // An unusable mapped position or a missing file path ends with a status message
            // instead of a jump.
            if (!mappedPosition.IsUsable || string.IsNullOrEmpty(_fsmFilePath))
            {
                ShowToolbarStatus("This state has no navigable source location.", null, 3.5);
            }
            else
            {
                NavigateEditorToFileAndLine(_fsmFilePath, mappedPosition.Line, mappedPosition.Column);
            }
        }
        // Origin capture for Go Back. Skipped while going back and without an active text tab.
        private void RecordNavigationOrigin(string destinationPath, int destinationLine)
        {
            // TryReturnTo sets _navigatingBack, so a return trip does not push the location being
            // left; Back therefore keeps walking further back instead of bouncing between two
            // places.
            if (_navigatingBack)
            {
                return;
            }
            EditorTab activeTab = _activeTab;
            if (activeTab == null || !activeTab.IsTextDocument)
            {
                return;
            }
            Caret caret = Editor.TextArea.Caret;
            NavigationLocation origin = new NavigationLocation(activeTab.DocumentId, activeTab.FilePath, caret.Line, caret.Column);
            // A jump to the same file and line is not recorded.
            if (destinationLine > 0 && destinationLine == origin.Line)
            {
                string activePath = activeTab.FilePath;
                if (destinationPath != null && destinationPath.Length > 0 && activePath != null && activePath.Length > 0 && RtlProjectFilePolicy.AreSameFile(destinationPath, activePath))
                {
                    return;
                }
            }

            // The button state is refreshed right after the push, so Back becomes enabled as soon
            // as there is one entry.
            _navigationHistory.Push(origin);
            UpdateGoBackEnablement();
        }
        // Alt+Left / toolbar "Go Back".
        internal void GoBackCommand()
        {
            NavigationLocation location;
            // An empty stack reports a status message and changes nothing.
            if (!_navigationHistory.TryPop(out location))
            {
                ShowToolbarStatus("No earlier location to go back to.", null, 3.5);
                return;
            }
            // The entry is popped before the attempt, so a location that can no longer be reached
            // is dropped rather than retried on the next Back.
            UpdateGoBackEnablement();
            if (!TryReturnTo(location))
            {
                UpdateGoBackEnablement();
            }
        }
        internal void GoBack_Toolbar_Click(object sender, RoutedEventArgs e)
        {
            GoBackCommand();
        }
        // True if some location inside the origin's document was reached.
        private bool TryReturnTo(NavigationLocation location)
        {
            _navigatingBack = true;
            try
            {
                // The tab is looked up by document id first and only then by path among text tabs.
                EditorTab editorTab = _openTabs.Find((EditorTab t) => t.DocumentId == location.DocumentId);
                if (editorTab == null)
                {
                    string filePath = location.FilePath;
                    editorTab = ((filePath != null && filePath.Length > 0) ? _openTabs.Find((EditorTab t) => t.IsTextDocument && t.MatchesPath(filePath)) : null);
                }
                if (editorTab != null)
                {
                    if (editorTab != _activeTab)
                    {
                        SwitchToTab(editorTab);
                    }
                    // Caret first, then the scroll position is committed for the tab.
                    PlaceCaret(location.Line, location.Column);
                    // The line is clamped again because the document may now have fewer lines than
                    // when the location was recorded.
                    CommitNavigationScroll(editorTab, Math.Clamp(location.Line, 1, Editor.Document.LineCount));
                    Editor.Focus();
                    return true;
                }
                string locationPath = location.FilePath;
                // When no tab matches, the file is reopened from disk only if it still exists; any
                // failure kind other than None is reported by name.
                if (locationPath != null && locationPath.Length > 0 && File.Exists(locationPath))
                {
                    NavigationFailureKind navigationFailureKind = NavigateEditorToSpan(locationPath, location.Line, location.Column, null, null, null);
                    if (navigationFailureKind == NavigationFailureKind.None)
                    {
                        return true;
                    }
                    ShowToolbarStatus("Could not return to " + System.IO.Path.GetFileName(locationPath) + ": " + navigationFailureKind + ".", null, 3.5);
                    return false;
                }
                ShowToolbarStatus((locationPath != null && locationPath.Length > 0) ? (System.IO.Path.GetFileName(locationPath) + " is no longer open or on disk; that location was skipped.") : "That document is no longer open; the location was skipped.", null, 3.5);
                return false;
            }
            finally
            {
                // The flag is cleared in finally, so an exception during the return cannot leave
                // later jumps unrecorded.
                _navigatingBack = false;
            }
        }
        // Shared caret placement: clamped line/column, unfolded first so the caret is visible,
        // scrolled into view. Callers own keyboard focus.
        private void PlaceCaret(int line, int column)
        {
            TextDocument document = Editor.Document;
            int clampedLine = Math.Clamp(line, 1, document.LineCount);
            DocumentLine documentLine = document.GetLineByNumber(clampedLine);
            // Columns are 1-based and may point one past the last character. Example: a line at
            // offset 100 with length 10 and column 20 clamps to 11, giving offset 110, the end of
            // the line; column 0 clamps to 1, giving offset 100.
            int offset = documentLine.Offset + Math.Clamp(column, 1, documentLine.Length + 1) - 1;
            // Folds around the offset are expanded before the caret moves, so the caret does not
            // land inside hidden text.
            ExpandFoldsAt(offset);
            Editor.CaretOffset = offset;
            Editor.ScrollToLine(clampedLine);
        }
        // Go Back enablement: empty stack = disabled Back.
        private void UpdateGoBackEnablement()
        {
            Button goBackBtn = GoBackBtn;
            if (goBackBtn != null)
            {
                // Back is enabled exactly when the history holds at least one location; nothing
                // happens while GoBackBtn is null.
                goBackBtn.IsEnabled = _navigationHistory.Count > 0;
            }
        }
        // Ctrl+G - go to offset in a hex view, go to line in a text tab.
        internal void ShowGoToLineBar()
        {
            EditorTab editorTab = _activeTab;
            // In a hex view the same shortcut opens go-to-offset instead; other non-text tabs get
            // neither bar.
            if (editorTab != null && editorTab.IsHexView)
            {
                ShowHexViewerGoToOffset();
            }
            else if (_activeTab != null && _activeTab.IsTextDocument)
            {
                GoToLineBarPanel.Visibility = Visibility.Visible;
                // The box is prefilled with the current caret line and fully selected, so typing a
                // number replaces it; any error state from an earlier attempt is cleared.
                GoToLineBox.Text = Editor.TextArea.Caret.Line.ToString();
                GoToLineBox.ClearValue(Control.BorderBrushProperty);
                GoToLineErrorText.Visibility = Visibility.Collapsed;
                GoToLineBox.Focus();
                GoToLineBox.SelectAll();
            }
        }
        private void HideGoToLineBar()
        {
            GoToLineBarPanel.Visibility = Visibility.Collapsed;
            GoToLineErrorText.Visibility = Visibility.Collapsed;
            Editor.TextArea.Focus();
        }
        private void GoToLineGo_Click(object sender, RoutedEventArgs e)
        {
            RunGoToLine();
        }
        private void GoToLineClose_Click(object sender, RoutedEventArgs e)
        {
            HideGoToLineBar();
        }
        // Enter jumps; Escape closes and hands focus back to the editor so typing resumes where
        // it was. Other keys (digits, arrows, Select-All) are left to the TextBox.
        private void GoToLineBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                RunGoToLine();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                HideGoToLineBar();
                e.Handled = true;
            }
        }
        // Invalid input (non-integer or ≤ 0) keeps the bar open with a message - it is easy to
        // mistype. A number past the end clamps to the last line.
        private void RunGoToLine()
        {
            if (_activeTab == null || !_activeTab.IsTextDocument)
            {
                return;
            }
            // Leading and trailing spaces are ignored. Example: "abc", "0" and "-3" all show the
            // error and keep the bar open, while " 12 " parses to 12.
            if (!int.TryParse(GoToLineBox.Text.Trim(), out var requestedLine) || requestedLine <= 0)
            {
                GoToLineBox.BorderBrush = ValidationErrorBrush();
                GoToLineErrorText.Visibility = Visibility.Visible;
                return;
            }
            GoToLineBox.ClearValue(Control.BorderBrushProperty);
            GoToLineErrorText.Visibility = Visibility.Collapsed;
            int line = Math.Clamp(requestedLine, 1, Editor.Document.LineCount);
            DocumentLine documentLine = Editor.Document.GetLineByNumber(line);
            Editor.CaretOffset = documentLine.Offset;
            Editor.ScrollToLine(line);
            // The bar stays open with its text selected, so another number can be typed at once.
            GoToLineBox.SelectAll();
        }
        // ===== Help menu =====
        private void HelpGettingStarted_Click(object sender, RoutedEventArgs e)
        {
            DocumentViewerWindow.Show(this, AppDocumentKind.GettingStarted);
        }
        private void HelpShortcuts_Click(object sender, RoutedEventArgs e)
        {
            DocumentViewerWindow.Show(this, AppDocumentKind.Shortcuts);
        }
        #region Binary viewer pane
        // The raw-bytes pane of the hex viewer. Every control below acts on the HexViewSurface.
        // ----- Edit / search / selection -----
        private TalnoLor.Files.Binary.HexEditDocument ActiveHexDocument
        {
            get
            {
                // Null when no tab is shown in the hex viewer or that tab is no longer a hex view;
                // the tab's own HexDocument may also be null.
                EditorTab hexViewerTab = _hexViewerTab;
                if (hexViewerTab == null || !hexViewerTab.IsHexView)
                {
                    return null;
                }
                return hexViewerTab.HexDocument;
            }
        }
        private bool HexEditingBlocked
        {
            get
            {
                // True while a save or a Replace All is running; edits, undo, redo and the
                // read-only toggle stay unavailable during either.
                return _hexSaveActive || _hexReplaceAllActive;
            }
        }
        // Edit controls: enabled only for an editable document while no save or Replace All runs.
        private void RefreshHexEditState()
        {
            TalnoLor.Files.Binary.HexEditDocument activeHexDocument = ActiveHexDocument;
            bool hasDocument = activeHexDocument != null;
            // A missing document counts as read-only, so every edit control below ends up
            // disabled.
            bool isReadOnly = activeHexDocument == null || activeHexDocument.IsReadOnly;
            bool isEditable = hasDocument && !isReadOnly && !HexEditingBlocked;
            HexViewSurface.IsEditable = isEditable;
            // The flag is raised around the programmatic IsChecked change so
            // HexViewerReadOnlyToggle_Changed ignores it and does not write it back as a user
            // choice.
            _syncingHexReadOnlyToggle = true;
            HexViewerReadOnlyToggle.IsChecked = isReadOnly;
            _syncingHexReadOnlyToggle = false;
            // The toggle can only be used for a document without a SystemReadOnlyReason; that
            // reason is shown in the tooltip instead, with the Save As hint.
            HexViewerReadOnlyToggle.IsEnabled = hasDocument && activeHexDocument.SystemReadOnlyReason == null && !HexEditingBlocked;
            HexViewerReadOnlyToggle.ToolTip = ((activeHexDocument == null) ? "The raw view of a text document is read-only - edit it in its text tab" : ((activeHexDocument.SystemReadOnlyReason != null) ? (activeHexDocument.SystemReadOnlyReason + " Use Save As to write an edited copy elsewhere.") : "Stop typed digits and Replace from changing this file"));
            // The tooltip also appears while the toggle is disabled, so the reason it cannot be
            // used stays visible.
            ToolTipService.SetShowOnDisabled(HexViewerReadOnlyToggle, value: true);
            HexViewerReplaceBtn.IsEnabled = isEditable;
            HexViewerReplaceAllBtn.IsEnabled = isEditable;
            HexViewerReplaceBox.IsEnabled = isEditable;
            // Undo and Redo additionally need history in that direction.
            HexViewerUndoBtn.IsEnabled = hasDocument && !isReadOnly && !HexEditingBlocked && activeHexDocument.History.CanUndo;
            HexViewerRedoBtn.IsEnabled = hasDocument && !isReadOnly && !HexEditingBlocked && activeHexDocument.History.CanRedo;
            // Save needs unsaved modifications and Save As only needs a document; neither is
            // offered while a save is already running.
            HexViewerSaveBtn.IsEnabled = hasDocument && !_hexSaveActive && activeHexDocument.IsModified;
            HexViewerSaveAsBtn.IsEnabled = hasDocument && !_hexSaveActive;
            RefreshHexChecksumCaption();
        }
        private void HexViewerReadOnlyToggle_Changed(object sender, RoutedEventArgs e)
        {
            TalnoLor.Files.Binary.HexEditDocument activeHexDocument;
            // Returns during programmatic syncing and while HexViewSurface is not set yet.
            if (_syncingHexReadOnlyToggle || HexViewSurface == null)
            {
                return;
            }
            activeHexDocument = ActiveHexDocument;
            if (activeHexDocument != null)
            {
                // Only the user's read-only choice is changed; the refresh then recomputes every
                // edit control from the new state.
                activeHexDocument.UserReadOnly = HexViewerReadOnlyToggle.IsChecked == true;
                RefreshHexEditState();
                UpdateStatusBar();
            }
        }
        // The dirty flag and tab-header refresh after a change to the raw view's document.
        private void AfterHexDocumentChanged(EditorTab tab)
        {
            TalnoLor.Files.Binary.HexEditDocument hexEditDocument = (tab).HexDocument;
            if (hexEditDocument != null)
            {
                (tab).HasUnsavedChanges = hexEditDocument.IsModified;
            }
            RefreshTabHeader(tab);
            // Title and status bar are refreshed only for the active tab, and the surface,
            // inspector and controls only for the tab shown in the hex viewer.
            if (tab == _activeTab)
            {
                UpdateTitle();
                UpdateStatusBar();
            }
            if (tab == _hexViewerTab)
            {
                HexViewSurface.Invalidate();
                RefreshHexViewerInspector();
                RefreshHexEditState();
            }
        }
        // The original byte at an offset, fed to Apply/Undo/Redo. Zero when the source cannot be
        // read there.
        private byte ReadOriginalHexByte(long offset)
        {
            // A one-byte stack buffer avoids allocating on each read; the byte comes from
            // _hexViewerSource, while the match check in HexViewerReplaceCurrent reads
            // _hexViewerLogical.
            Span<byte> span = stackalloc byte[1];
            if (_hexViewerSource == null || _hexViewerSource.Read(offset, span) != 1)
            {
                return 0;
            }
            return span[0];
        }
        private void HexViewSurface_ByteEditRequested(long offset, byte value)
        {
            EditorTab editorTab = _hexViewerTab;
            TalnoLor.Files.Binary.HexEditDocument hexEditDocument;
            if (editorTab == null)
            {
                return;
            }
            hexEditDocument = ActiveHexDocument;
            // Typed bytes are ignored when there is no document or no logical view to build the
            // change from.
            if (hexEditDocument != null && _hexViewerLogical != null)
            {
                int offsetDigits = HexViewSurface.Layout.OffsetDigits;
                // Each typed byte becomes its own single-offset overwrite, labelled with the
                // offset in the surface's current digit width, so undo steps back one byte at a
                // time.
                TalnoLor.Files.Binary.HexEditTransaction hexEditTransaction = TalnoLor.Files.Binary.HexEditDocument.BuildOverwrite("Edit byte at " + TalnoLor.Files.Binary.HexViewerFileInfo.FormatOffset(offset, offsetDigits), _hexViewerLogical, new long[] { offset }, new byte[] { value });
                // Quiet mode keeps every keystroke from writing a status message; refusals are
                // still reported.
                ApplyHexTransaction(editorTab, hexEditDocument, hexEditTransaction, quiet: true);
            }
        }
        private bool ApplyHexTransaction(EditorTab tab, TalnoLor.Files.Binary.HexEditDocument document, TalnoLor.Files.Binary.HexEditTransaction transaction, bool quiet = false)
        {
            // Checks run in order: a running save or Replace All refuses first, then an empty
            // transaction, and only then does the document apply it.
            if (HexEditingBlocked)
            {
                SetHexToolStatus(_hexSaveActive ? "Wait for the save to finish." : "Wait for Replace All to finish.");
                return false;
            }
            // An empty change list is reported as the bytes already holding those values, and
            // nothing is recorded.
            if (transaction.Changes.Length == 0)
            {
                if (!quiet)
                {
                    SetHexToolStatus("Nothing to change - the bytes already have those values.", error: false);
                }
                return false;
            }
            // Apply receives the surface length and ReadOriginalHexByte, and its refusal decides
            // the message shown.
            switch (document.Apply(transaction, HexViewSurface.Length, ReadOriginalHexByte))
            {
            case TalnoLor.Files.Binary.HexEditRefusal.None:
                // Any hex search is cancelled before the views are refreshed for the changed
                // bytes.
                CancelHexSearch(false);
                AfterHexDocumentChanged(tab);
                if (!quiet)
                {
                    SetHexToolStatus(transaction.Label + ".", error: false);
                }
                return true;
            case TalnoLor.Files.Binary.HexEditRefusal.ReadOnly:
                SetHexToolStatus("This file is read-only in the hex editor.");
                return false;
            // The limit in the message is HexPatchStore.MaxPatchedBytes, formatted with digit
            // grouping.
            case TalnoLor.Files.Binary.HexEditRefusal.TooManyChanges:
                SetHexToolStatus($"This would change more than {HexPatchStore.MaxPatchedBytes:N0} bytes. Save the edits so far, then continue.");
                return false;
            // Any refusal not listed above is reported as a change outside the file.
            default:
                SetHexToolStatus("That change is outside the file.");
                return false;
            }
        }
        internal void HexUndo()
        {
            HexUndoRedo(undo: true);
        }
        internal void HexRedo()
        {
            HexUndoRedo(undo: false);
        }
        // Undo/Redo of the active hex tab. The refusal rules are HexEditDocument's, not the surface's.
        private void HexUndoRedo(bool undo)
        {
            EditorTab activeTab = _activeTab;
            TalnoLor.Files.Binary.HexEditDocument hexEditDocument;
            if (activeTab == null || !activeTab.IsHexView)
            {
                return;
            }
            hexEditDocument = activeTab.HexDocument;
            if (hexEditDocument != null)
            {
                // Refusals are checked before anything moves, so a blocked or read-only undo
                // leaves the surface and history as they were.
                if (HexEditingBlocked)
                {
                    SetHexToolStatus(_hexSaveActive ? "Wait for the save to finish." : "Wait for Replace All to finish.");
                    return;
                }
                if (hexEditDocument.IsReadOnly)
                {
                    SetHexToolStatus("This file is read-only in the hex editor.");
                    return;
                }
                // If the active hex tab is not the one shown in the viewer, the panel is brought
                // up without taking focus.
                if (_hexViewerTab != activeTab)
                {
                    ShowHexViewerPanel(moveFocus: false);
                }
                // A half-typed hex digit is dropped first so it cannot combine with the bytes the
                // undo or redo rewrites.
                HexViewSurface.CancelPendingNibble();
                TalnoLor.Files.Binary.HexEditTransaction hexEditTransaction = (undo ? hexEditDocument.Undo(ReadOriginalHexByte) : hexEditDocument.Redo(ReadOriginalHexByte));
                if (hexEditTransaction == null)
                {
                    SetHexToolStatus(undo ? "Nothing to undo." : "Nothing to redo.", error: false);
                    return;
                }
                CancelHexSearch(false);
                AfterHexDocumentChanged(activeTab);
                // The view jumps to the first changed offset only when the active tab is the one
                // shown in the viewer.
                if (_hexViewerTab == activeTab)
                {
                    HexViewSurface.GoToOffset(hexEditTransaction.FirstOffset);
                }
                SetHexToolStatus((undo ? "Undid: " : "Redid: ") + hexEditTransaction.Label + ".", error: false);
            }
        }
        internal void ShowHexViewerReplace()
        {
            ShowHexViewerPanel(moveFocus: false);
            FocusHexViewerBox(HexViewerReplaceBox);
        }
        private void HexViewerReplaceBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any error border on the replace box is cleared as soon as its text is edited.
            HexViewerReplaceBox.ClearValue(Control.BorderBrushProperty);
        }
        // Enter applies Replace, Escape closes - the same convention every other bar in this pane uses.
        private void HexViewerReplaceBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                HexViewerReplaceCurrent();
            }
            else if (e.Key == Key.Escape)
            {
                // Escape cancels a running Replace All and hands focus back to the byte surface.
                e.Handled = true;
                CancelHexReplaceAll();
                HexViewSurface.Focus();
            }
        }
        private void HexViewerReplace_Click(object sender, RoutedEventArgs e)
        {
            HexViewerReplaceCurrent();
        }
        private void HexViewerReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            // The async Replace All is passed to ObserveHexTask rather than awaited in the click
            // handler.
            ObserveHexTask(HexViewerReplaceAllAsync());
        }
        private bool TryGetHexReplacePatterns(out byte[] find, out byte[] replacement)
        {
            // The replacement is set up front so the out parameter is assigned even when the
            // search text fails to parse.
            replacement = Array.Empty<byte>();
            TalnoLor.Files.Binary.HexSearchMode hexViewerSearchMode = HexViewerSearchMode;
            string error;
            if (!TalnoLor.Files.Binary.HexSearchPattern.TryParse(HexViewerSearchBox.Text, hexViewerSearchMode, out find, out error))
            {
                SetHexToolStatus(error, error: true, HexViewerSearchBox);
                return false;
            }
            // The replacement is parsed in the same search mode as the search text, so both are
            // read as the same kind of input.
            if (!TalnoLor.Files.Binary.HexSearchPattern.TryParse(HexViewerReplaceBox.Text, hexViewerSearchMode, out replacement, out error))
            {
                SetHexToolStatus("Replacement: " + error, error: true, HexViewerReplaceBox);
                return false;
            }
            // Lengths must match exactly. Example: searching "01 02" (2 bytes) with replacement
            // "03" (1 byte) gives "exactly 2 bytes ... (1 given)" and nothing changes.
            if (replacement.Length != find.Length)
            {
                SetHexToolStatus($"The replacement must be exactly {find.Length} byte{((find.Length == 1) ? "" : "s")}, like the search " + $"({replacement.Length} given). Replace never changes the file's length.", error: true, HexViewerReplaceBox);
                return false;
            }
            return true;
        }
        // Replaces the selection when it holds a match, then moves on to the next match.
        private void HexViewerReplaceCurrent()
        {
            EditorTab tab = _hexViewerTab;
            TalnoLor.Files.Binary.HexEditDocument document;
            if (tab == null)
            {
                return;
            }
            document = ActiveHexDocument;
            if (document == null || _hexViewerLogical == null)
            {
                return;
            }
            if (document.IsReadOnly)
            {
                SetHexToolStatus("This file is read-only in the hex editor.");
                return;
            }
            byte[] find, replacement;
            if (!TryGetHexReplacePatterns(out find, out replacement))
            {
                return;
            }
            TalnoLor.Files.Binary.HexSelection current = HexViewSurface.Selection;
            // Replacing happens only when the selection is exactly one match: not empty, the same
            // length as the search bytes, and holding those bytes in the logical view.
            if (!current.IsEmpty && current.Length == find.Length)
            {
                byte[] candidate = new byte[find.Length];
                if (_hexViewerLogical.Read(current.Start, candidate) == find.Length && candidate.AsSpan().SequenceEqual(find))
                {
                    int offsetDigits = HexViewSurface.Layout.OffsetDigits;
                    TalnoLor.Files.Binary.HexEditTransaction hexEditTransaction = TalnoLor.Files.Binary.HexEditDocument.BuildOverwrite("Replace at " + TalnoLor.Files.Binary.HexViewerFileInfo.FormatOffset(current.Start, offsetDigits), _hexViewerLogical, new long[] { current.Start }, replacement);
                    // A replacement equal to the bytes already there builds no changes and skips
                    // Apply but is still reported as replaced; a refused Apply has already shown
                    // its reason, so this returns without searching.
                    if (hexEditTransaction.Changes.Length != 0 && !ApplyHexTransaction(tab, document, hexEditTransaction, quiet: true))
                    {
                        return;
                    }
                    SetHexToolStatus("Replaced at " + TalnoLor.Files.Binary.HexViewerFileInfo.FormatOffset(current.Start, offsetDigits) + ".", error: false);
                }
            }
            // The search always moves forward to the next match, whether or not a replacement was
            // made, so repeated Replace walks through the file.
            ObserveHexTask(HexViewerFindAsync(forward: true));
        }
        #endregion
    }
}
