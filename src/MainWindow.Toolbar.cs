/*
 * Runs the main window's toolbar, welcome panel, scroll-track markers, word highlighting, startup
 * hooks and active-tab file state. Toolbar visibility is set at boot by InitToolbarVisibility,
 * which snaps to the saved state. After that, toggles go through SetToolbarVisible, which either
 * snaps through the immediate helpers or starts a height tween. Each tween's completion handler
 * snaps to the final state only if ToolbarVisible still matches its direction, so a reversed
 * toggle mid-tween wins. _toolbarTransitionState is shared by all of these and records whether the
 * toolbar is settled or still moving. Selection changes in the editor drive both word highlighting
 * and the scroll-track markers.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Search;
using ICSharpCode.AvalonEdit.Utils;
using TalnoLor.Accessibility;
using TalnoLor.Diagnostics;
using TalnoLor.Files;

namespace TalnoLor
{
    // ================================================================
    // Main Window
    // ================================================================

    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name; in this file only ToolbarVisible changes go
        /// through it, and only when the value actually differs.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Transient toolbar message (capture/copy/cursor feedback). Shown to the
        // user and announced; reverts to "Ready" after a short hold.
        internal void ShowToolbarStatus(string text, Brush foreground = null, double seconds = 3.5)
        {
            // The muted brush is captured once per call so the timed revert restores the same
            // brush that the default foreground used.
            var mutedBrush = (Brush)System.Windows.Application.Current.Resources["ThemeMutedTextBrush"];
            ToolbarStatusText.Text = text;
            ToolbarStatusText.Foreground = foreground ?? mutedBrush;
            // Empty text clears the tooltip instead of leaving an empty tooltip behind.
            ToolbarStatusText.ToolTip = string.IsNullOrEmpty(text) ? null : text;
            // Whitespace-only text is still displayed but is not announced, so screen readers are
            // not sent blank speech.
            if (!string.IsNullOrWhiteSpace(text))
                Announcer.Announce(text, AnnouncementUrgency.Polite);
            // Stops the previous timer so an earlier message cannot revert this one early; each
            // call restarts the hold, e.g. messages at 0 s and 2 s with the 3.5 s default revert
            // at 5.5 s, not 3.5 s.
            _toolbarStatusTimer?.Stop();
            _toolbarStatusTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(seconds)
            };
            // The handler reads the field rather than a local; a replaced timer was already
            // stopped above, so its tick never fires and only the newest timer reverts the text.
            _toolbarStatusTimer.Tick += (_, _) =>
            {
                _toolbarStatusTimer.Stop();
                ToolbarStatusText.Text = "Ready";
                ToolbarStatusText.Foreground = mutedBrush;
                ToolbarStatusText.ToolTip = "Ready";
            };
            _toolbarStatusTimer.Start();
        }

        // Show or hide the main toolbar with an animated height collapse.
        // The XAML Border ("MainToolbarBorder") owns its own height; we drive
        // the height explicitly during the tween and snap to the natural
        // auto height (Height = NaN) once the animation completes so layout
        // adapts to toolbar wrap on resize.
        public bool ToolbarVisible
        {
            get => _toolbarVisible;
            private set
            {
                // The early return keeps PropertyChanged from firing for no-op assignments; the
                // setter is private, so visibility changes only come from code in this window.
                if (_toolbarVisible == value) return;
                _toolbarVisible = value;
                OnPropertyChanged(nameof(ToolbarVisible));
            }
        }

        // Wires up the initial visibility from settings without animating
        // (we want the app to boot in its last-used state instantly).
        internal void InitToolbarVisibility()
        {
            // Measuring with unbounded space gives the toolbar's content height before the first
            // layout pass; that value is cached as the target for later show tweens.
            MainToolbarBorder.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            _toolbarNaturalHeight = MainToolbarBorder.DesiredSize.Height;
            bool visible = _appSettings.ToolbarVisible;
            if (_toolbarVisible != visible)
            {
                _toolbarVisible = visible;
                OnPropertyChanged(nameof(ToolbarVisible));
            }
            // Both immediate helpers also set the transition state, so the dirty check in
            // SetToolbarVisible starts from a settled Visible or Hidden state.
            if (visible) ShowToolbarImmediate();
            else CollapseToolbarImmediate();
        }
        internal void ToggleToolbar_Click(object sender, RoutedEventArgs e)
        {
            SetToolbarVisible(!ToolbarVisible, true);
        }
        internal void SetToolbarVisible(bool visible, bool animate)
        {
            // We want to act whenever the requested end state differs from
            // both the visible flag and the implied end of any in-flight
            // transition. On a second toggle while the previous animation
            // is still running, the visible flag matches but the state says
            // "still animating toward X" so we re-fire.
            bool dirty = (visible && _toolbarTransitionState != ToolbarTransitionState.Visible)
                      || (!visible && _toolbarTransitionState != ToolbarTransitionState.Hidden);
            // Example: the toolbar is visible and settled, and hide is requested, so
            // ToolbarVisible is true but false is wanted, and the method proceeds. Show requested
            // while state is Showing: the flag already matches, but dirty is true because Showing
            // is not Visible, so the show tween restarts from the current height.
            if (ToolbarVisible == visible && !dirty) return;
            ToolbarVisible = visible;
            // Reduce Motion forces the snap path even when the caller asked for animation.
            if (!animate || _appSettings.ReduceMotion)
            {
                if (visible) ShowToolbarImmediate();
                else CollapseToolbarImmediate();
                return;
            }
            if (visible) AnimateToolbarShow();
            else         AnimateToolbarHide();
        }

        // When Reduce Motion is on we still want the layout reflow (so the
        // editor grows to fill the freed space) but skip the multi-step
        // easing. Height snaps straight to its endpoint.
        internal bool AnimateToolbarHeight => !_appSettings.ReduceMotion;

        // Height tween helpers.
        private void AnimateToolbarHide()
        {
            // Focus moves to the editor before the hide so keyboard focus does not stay inside
            // controls that are about to collapse.
            if (MainToolbarBorder.IsKeyboardFocusWithin) Editor.TextArea.Focus();
            // Starts from the rendered height; a zero height falls back to the cached natural
            // height, and a NaN cache falls back to 0.
            double from = MainToolbarBorder.ActualHeight > 0 ? MainToolbarBorder.ActualHeight
                        : (double.IsNaN(_toolbarNaturalHeight) ? 0 : _toolbarNaturalHeight);
            // Clearing any running animation first matters because an active animation overrides
            // the local Height; without this, the assignment two lines down would have no visible
            // effect.
            MainToolbarBorder.BeginAnimation(HeightProperty, null);
            MainToolbarBorder.Visibility = Visibility.Visible;
            MainToolbarBorder.Height = from;
            _toolbarTransitionState = ToolbarTransitionState.Hiding;
            var anim = new DoubleAnimation
            {
                From     = from,
                To       = 0,
                Duration = TimeSpan.FromMilliseconds(ToolbarAnimationDurationMs),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            // If the user toggled back to visible before this tween ended, the show path has taken
            // over, so the collapse is skipped.
            anim.Completed += (_, _) =>
            {
                if (ToolbarVisible) return;
                CollapseToolbarImmediate();
            };
            // The animation holds its final value of 0 until it is cleared;
            // CollapseToolbarImmediate clears it by passing null.
            MainToolbarBorder.BeginAnimation(HeightProperty, anim);
        }

        private void AnimateToolbarShow()
        {
            // A NaN or non-positive cache, such as a height measured while the toolbar was
            // collapsed, forces a fresh measure to find the target.
            double target = double.IsNaN(_toolbarNaturalHeight) || _toolbarNaturalHeight <= 0
                             ? MeasureToolbarNaturalHeight()
                             : _toolbarNaturalHeight;
            // A collapsed toolbar grows from 0. One that is still visible, for example partway
            // through a hide, grows from its current height, so reversing direction has no jump.
            double from   = MainToolbarBorder.Visibility == Visibility.Visible
                             ? MainToolbarBorder.ActualHeight : 0;
            MainToolbarBorder.BeginAnimation(HeightProperty, null);
            MainToolbarBorder.Visibility = Visibility.Visible;
            MainToolbarBorder.Height = from;
            _toolbarTransitionState = ToolbarTransitionState.Showing;
            var anim = new DoubleAnimation
            {
                From     = from,
                To       = target,
                Duration = TimeSpan.FromMilliseconds(ToolbarAnimationDurationMs),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            // After snapping to auto height, the current ActualHeight is stored as the cached
            // natural height for the next tween.
            anim.Completed += (_, _) =>
            {
                if (!ToolbarVisible) return;
                ShowToolbarImmediate();
                _toolbarNaturalHeight = MainToolbarBorder.ActualHeight;
            };
            MainToolbarBorder.BeginAnimation(HeightProperty, anim);
        }

        // Measure the toolbar's natural height by temporarily forcing a measure
        // pass with Height=NaN. Used when we need to know the target height for
        // a show animation but the toolbar was last measured in a collapsed
        // state — measuring while we set Visibility briefly hides the toolbar
        // framework element so the measure pass is side-effect-free.
        private double MeasureToolbarNaturalHeight()
        {
            // The local Visibility and Height are saved and restored around the measure, so the
            // caller's state, including an explicit tween height, comes back unchanged.
            var savedVisibility = MainToolbarBorder.Visibility;
            var savedHeight     = MainToolbarBorder.Height;
            MainToolbarBorder.Visibility = Visibility.Hidden;
            MainToolbarBorder.Height     = double.NaN;
            MainToolbarBorder.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double measured = MainToolbarBorder.DesiredSize.Height;
            MainToolbarBorder.Visibility = savedVisibility;
            MainToolbarBorder.Height     = savedHeight;
            // A zero measure falls back to a fixed nonzero height so a show tween always has a
            // visible endpoint.
            return measured > 0 ? measured : 32.0;
        }

        // Instant state flips used by Reduce Motion and the boot path.
        private void CollapseToolbarImmediate()
        {
            // Without clearing the animation, its held value (0 after a hide) would keep
            // overriding the NaN height set below.
            MainToolbarBorder.BeginAnimation(HeightProperty, null);
            if (MainToolbarBorder.IsKeyboardFocusWithin) Editor.TextArea.Focus();
            MainToolbarBorder.Visibility = Visibility.Collapsed;
            // Resetting Height to NaN restores auto sizing, so the next show or measure sees the
            // toolbar's natural height.
            MainToolbarBorder.Height     = double.NaN;
            _toolbarTransitionState = ToolbarTransitionState.Hidden;
        }
        private void ShowToolbarImmediate()
        {
            // Releasing the animated value lets Height = NaN take effect, so the border sizes to
            // its content and can re-wrap on resize.
            MainToolbarBorder.BeginAnimation(HeightProperty, null);
            MainToolbarBorder.Visibility = Visibility.Visible;
            MainToolbarBorder.Height     = double.NaN;
            _toolbarTransitionState = ToolbarTransitionState.Visible;
        }

        // ================================================================
        // Welcome panel responsive layout
        // ================================================================

        // Below the two-column viewport width the welcome content is squeezed;
        // the secondary column wraps underneath the primary action column
        // instead of locking 240 px beside it.
        private void WelcomeScroller_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Example: a viewport width at or above the threshold puts the secondary column at row
            // 0, column 1, beside the primary column; a narrower width moves it to row 1, column
            // 0, underneath.
            bool twoColumn = e.NewSize.Width >= WelcomeTwoColumnMinViewportWidth;
            Grid.SetRow(WelcomeSecondaryColumn, twoColumn ? 0 : 1);
            Grid.SetColumn(WelcomeSecondaryColumn, twoColumn ? 1 : 0);
            // When stacked, MinWidth drops to 0 so the column can shrink with a narrow viewport;
            // the left margin is also removed because nothing sits beside it.
            WelcomeSecondaryColumn.MinWidth = twoColumn ? 240 : 0;
            WelcomeSecondaryColumn.HorizontalAlignment = twoColumn ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            WelcomeSecondaryColumn.Margin = twoColumn
                ? new Thickness(Metrics.Space24, 0, 0, 0)
                : new Thickness(0);
        }

        // Welcome tiles forward to the canonical toolbar handlers so the
        // same code runs regardless of entry point.
        private void WelcomeNew_Click(object sender, RoutedEventArgs e) => New_Click(sender, e);
        private void WelcomeOpenFile_Click(object sender, RoutedEventArgs e) => Open_Click(sender, e);
        private void WelcomeOpenFolder_Click(object sender, RoutedEventArgs e) => OpenFolder_Click(sender, e);
        private void WelcomeNewProject_Click(object sender, RoutedEventArgs e) => NewProject_Click(sender, e);
        private void WelcomeOpenProject_Click(object sender, RoutedEventArgs e) => OpenProject_Click(sender, e);
        private void WelcomeGettingStarted_Click(object sender, RoutedEventArgs e) => HelpGettingStarted_Click(sender, e);

        // ================================================================
        // Welcome — recent projects ("Jump back in")
        // ================================================================

        internal void RefreshWelcomeRecentProjects()
        {
            // Clearing first means repeated refreshes rebuild the list instead of appending
            // duplicates.
            WelcomeRecentProjectsList.Children.Clear();
            // Entries come from the saved recent-projects setting, with 3 passed to Build as the
            // limit.
            var entries = RecentProjectsModel.Build(_appSettings.RecentProjects, 3);

            // With no entries, the heading and the list are both hidden, and the list is left
            // empty.
            if (entries.Count == 0)
            {
                WelcomeRecentProjectsHeading.Visibility = Visibility.Collapsed;
                WelcomeRecentProjectsList.Visibility = Visibility.Collapsed;
                return;
            }

            foreach (var entry in entries)
            {
                // The button content, tooltip, accessible name and click handler all use this one
                // per-iteration copy.
                var captured = entry;

                var openBtn = new Button
                {
                    Style = (Style)FindResource("WelcomeBtn"),
                    Content = BuildWelcomeRecentProjectRow(captured),
                    Cursor = Cursors.Hand,
                    ToolTip = RecentProjectsModel.DescribeForTooltip(in captured)
                };
                // The button's content is a visual grid, so an explicit automation name gives
                // screen readers both the project name and its folder.
                AutomationProperties.SetName(openBtn, $"Open project {captured.ProjectName} from {captured.Directory}");
                openBtn.Click += (_, _) => OpenRecentProject(captured.FullPath);

                WelcomeRecentProjectsList.Children.Add(openBtn);
            }

            WelcomeRecentProjectsHeading.Visibility = Visibility.Visible;
            WelcomeRecentProjectsList.Visibility = Visibility.Visible;
        }

        /// <summary>Opens a project from the welcome page's recent list, as File > Open Project does for a chosen file.</summary>
        private void OpenRecentProject(string projectFilePath)
        {
            // A false result means the user kept the current project open, so nothing is opened.
            if (!ConfirmCloseDirtyProjectIfNeeded())
            {
                return;
            }

            OpenProjectFromPath(projectFilePath);
        }

        private static Grid BuildWelcomeRecentProjectRow(RecentProjectEntry entry)
        {
            // The icon is drawn as a stroke only; the transparent fill keeps the shape's inside
            // unpainted.
            var glyph = new System.Windows.Shapes.Path
            {
                Data = Icons.Geometry("IconProject"),
                StrokeThickness = Icons.StrokeThickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent
            };
            // A resource reference, unlike a one-time lookup, keeps the stroke tracking theme
            // changes after the row is built.
            glyph.SetResourceReference(Shape.StrokeProperty, "ThemeMutedTextBrush");
            // The Viewbox scales the 14 by 14 canvas, which holds the icon geometry, up or down to
            // the panel-header icon size.
            var glyphHost = new Viewbox
            {
                Width = Icons.SizePanelHeader,
                Height = Icons.SizePanelHeader,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Canvas { Width = 14, Height = 14, Children = { glyph } }
            };

            var nameText = new TextBlock
            {
                Text = entry.ProjectName,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 240,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(Metrics.Space8, 0, 0, 0)
            };
            nameText.SetResourceReference(TextBlock.ForegroundProperty, "ThemeHoverLinkBrush");

            var pathText = new TextBlock
            {
                Text = entry.Directory,
                FontSize = Typography.Body,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(Metrics.Space8, 0, 0, 0)
            };
            pathText.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");

            // The row has three columns: the icon and the name size to content, with the name
            // capped by its 240 px MaxWidth, and the star column gives the path whatever width is
            // left, trimming it with an ellipsis.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetColumn(glyphHost, 0);
            Grid.SetColumn(nameText, 1);
            Grid.SetColumn(pathText, 2);

            row.Children.Add(glyphHost);
            row.Children.Add(nameText);
            row.Children.Add(pathText);
            return row;
        }

        // ================================================================
        // Platform caption coloring
        // ================================================================

        // Re-applies the active-window border whenever the window is
        // activated or deactivated.
        private void InitActiveWindowBorder()
        {
            // Both events call the same method, which reads IsActive at that moment rather than
            // trusting which event fired.
            Activated   += (_, _) => ApplyActiveWindowBorder();
            Deactivated += (_, _) => ApplyActiveWindowBorder();
        }
        private void ApplyActiveWindowBorder()
        {
            ThemeManager.ApplyActiveWindowBorder(this, IsActive);
        }

        // Marks on the scroll track: the lines that carry a problem, and the lines holding the selected word.
        private void UpdateScrollMarkers()
        {
            // Markers are rebuilt from scratch on every call; the early return leaves the track
            // empty for non-text tabs, empty documents or a canvas that has not been laid out yet.
            ScrollMarkerCanvas.Children.Clear();
            var document = Editor.Document;
            double height = ScrollMarkerCanvas.ActualHeight;
            if (_activeTab is not { IsTextDocument: true } || document == null || document.LineCount == 0 || height <= 0)
                return;
            // LineMarkers maps line numbers to an error flag; a missing renderer yields an empty
            // dictionary, so no problem marks are drawn. Errors get the error brush and every
            // other entry gets the warning brush.
            foreach (var (line, isError) in _errorMarkerRenderer?.LineMarkers ?? new Dictionary<int, bool>())
                AddScrollMarker(line, document.LineCount, height, isError ? "ThemeErrorTextBrush" : "ThemeWarningStrongBrush");
            string word = Editor.SelectedText;
            // Occurrence marks appear only when the setting is on and the selection is
            // identifier-shaped; problem marks are drawn either way.
            if (!_appSettings.EnableOccurrenceHighlighting || !IsWholeWord(word))
                return;
            // The word has already passed the ^\w+$ check, so only word characters go into the
            // pattern. The \b bounds keep "ab" from matching inside "cab".
            var pattern = new System.Text.RegularExpressions.Regex(@"\b" + word + @"\b");
            // Distinct gives a line holding several occurrences only one mark.
            foreach (int line in pattern.Matches(document.Text).Select(m => document.GetLineByOffset(m.Index).LineNumber).Distinct())
                AddScrollMarker(line, document.LineCount, height, "ThemeSearchMatchBg");
        }

        private void AddScrollMarker(int line, int lineCount, double height, string brushKey)
        {
            var mark = new System.Windows.Shapes.Rectangle { Width = ScrollMarkerCanvas.ActualWidth, Height = 2 };
            mark.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brushKey);
            Canvas.SetTop(mark, (line - 1) * (height - 2) / Math.Max(1, lineCount - 1));
            ScrollMarkerCanvas.Children.Add(mark);
        }

        // Matches an identifier-shaped selection — letters, digits, underscore.
        internal static bool IsWholeWord(string text)
            => !string.IsNullOrEmpty(text) && System.Text.RegularExpressions.Regex.IsMatch(text, @"^\w+$");

        internal void RefreshWordHighlights()
        {
            // Without a highlighter nothing is done; otherwise Update(null) clears highlights,
            // which happens both when the feature is off and when the selection is not a whole
            // word.
            if (_wordHighlighter == null) return;
            if (!_appSettings.EnableOccurrenceHighlighting)
            {
                _wordHighlighter.Update(null);
            }
            else
            {
                var sel = Editor.SelectedText;
                _wordHighlighter.Update(IsWholeWord(sel) ? sel : null);
            }
        }

        private void Editor_SelectionChanged(object sender, EventArgs e)
        {
            // Both the in-editor highlights and the scroll-track marks follow the selection, so
            // they are refreshed together.
            RefreshWordHighlights();
            UpdateScrollMarkers();
        }
        /// <summary>
        /// Callers receive a status text and a progress fraction, as produced by
        /// ReportStartupStage.
        /// </summary>
        internal Action<string, double> StartupProgress { get; set; }
        internal bool HiddenStartup { get; set; }
        internal void BeginHiddenStartup()
        {
            // Zero opacity plus an off-screen position lets the window be created and laid out
            // without being seen during startup.
            HiddenStartup = true;
            Opacity = 0;
            Left = OffScreenCoordinate;
            Top = OffScreenCoordinate;
        }
        /// <summary>
        /// Progress assumes ten stages: 4 completed stages report 0.4 and 10 report 1.0.
        /// </summary>
        private void ReportStartupStage(string status, int completedStages)
            => StartupProgress?.Invoke(status, completedStages / 10.0);

        // ================================================================
        // File state
        // ================================================================
        private string ActiveTabFilePath
        {
            // Reads give null when no tab is active, and writes are dropped in that case.
            get => _activeTab?.FilePath;
            set { if (_activeTab != null) _activeTab.FilePath = value; }
        }
        private bool ActiveTabHasUnsavedChanges
        {
            // With no active tab, this reports no unsaved changes, and writes are ignored.
            get => _activeTab?.HasUnsavedChanges ?? false;
            set { if (_activeTab != null) _activeTab.HasUnsavedChanges = value; }
        }
        internal static string AppTitle => "RTLStation 2026.3";
        /// <summary>
        /// Deciding whether a path can be opened is left entirely to FileTypeCatalog.
        /// </summary>
        private static bool IsOpenableWorkspaceFile(string path) => FileTypeCatalog.CanOpenInWorkspace(path);
        private static string SupportedTextExtensionList() => TextFilePolicy.DescribeOpenableExtensions();
    }
}
