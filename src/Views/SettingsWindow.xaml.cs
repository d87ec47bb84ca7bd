/*
 * Hosts the settings window: a navigation column of section buttons, a content area rebuilt for
 * the chosen section, reset buttons in the footer, and a search box. ShowSection is the entry
 * point for rendering. It holds _initializing so that code-driven control changes do not run
 * change handlers. RenderSection clears and refills the per-render dictionaries that the marker,
 * search and validation code look up by setting id. Catalog controls come from the BuildControl
 * switch, write into the owner's settings or services, and then refresh the modified markers.
 */
using Microsoft.Win32;
using TalnoLor.Diagnostics;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.Inspector;
using TalnoLor.AppServices;
using TalnoLor.Project;
using TalnoLor.SettingsModel;
using TalnoLor.ConsoleModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace TalnoLor
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// ModifiedGlyph marks a row whose value differs from the application default, and
        /// SearchMatchGlyph marks a row that matches the current search. Both start collapsed in
        /// BuildRow.
        /// </summary>
        private const string ModifiedGlyph = "●";
        private const string SearchMatchGlyph = "◆";

        /// <summary>
        /// Row containers by setting id for the section on screen. Search tinting and focus use
        /// them, and both catalog rows and Project blocks register here. Comparison is ordinal, so
        /// ids must match exactly.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _settingRows =
            new Dictionary<string, FrameworkElement>(System.StringComparer.Ordinal);

        /// <summary>
        /// Only catalog rows built by BuildRow register here and in _validationMessages, so
        /// project-block ids find no marker or validation label.
        /// </summary>
        private readonly Dictionary<string, TextBlock> _modifiedMarkers =
            new Dictionary<string, TextBlock>(System.StringComparer.Ordinal);

        private readonly Dictionary<string, TextBlock> _validationMessages =
            new Dictionary<string, TextBlock>(System.StringComparer.Ordinal);

        /// <summary>
        /// Target of CurrentSettings when the window has no MainWindow owner, so controls can still
        /// render and write without null checks. Values written here go nowhere else.
        /// </summary>
        private readonly AppSettings _fallbackSettings = new AppSettings();

        // ------------------------------------------------------------ search

        private SettingsSearchResult _search = SettingsSearchResult.Empty;

        // Suppresses change handlers while controls are being built or
        // rewritten from code.
        private bool _initializing = true;
        // A finished search must know whether the query it was started
        // for still matters.
        private long _searchGeneration;
        private readonly Dictionary<SettingsSection, Button> _navButtons =
            new Dictionary<SettingsSection, Button>();
        private readonly Dictionary<string, TextBlock> _searchMarkers =
            new Dictionary<string, TextBlock>(StringComparer.Ordinal);

        /// <summary>
        /// Read by reset, external-change and search code to know which section to rebuild or
        /// compare against.
        /// </summary>
        private SettingsSection _activeSection = SettingsSection.General;

        public SettingsWindow(MainWindow owner)
        {
            Owner = owner;
            InitializeComponent();
            // The field initializer already makes _initializing true, which also covers handlers
            // raised during InitializeComponent. It is set again here and cleared only after the
            // first render.
            _initializing = true;
            RenderNavigation();
            ShowSection(SettingsSection.General);
            _initializing = false;

            // Focus the search box once the dialog is active. Loaded, not a
            // constructor call: a focus request before the first layout pass
            // has no target to go to.
            Loaded += (_, _) =>
            {
                SettingsSearchBox.Focus();
            };

            // Settings can also change from elsewhere. Keep the dialog
            // truthful instead of presenting a stale checkbox.
            owner.EditorSettingsService.SettingsChanged += OnExternalSettingsChanged;
            // The handler is removed on close so the owner's service stops calling into this
            // window. It reads Owner again rather than the constructor argument.
            Closed += (_, _) =>
            {
                if (Owner is MainWindow main)
                    main.EditorSettingsService.SettingsChanged -= OnExternalSettingsChanged;
            };
        }

        /// <summary>
        /// Before Loaded the constructor's render is already current, so nothing is done.
        /// Afterwards the active section is rebuilt so its controls show the new values;
        /// ShowSection holds _initializing, so the rebuild does not write anything back.
        /// </summary>
        private void OnExternalSettingsChanged(EditorSettings _)
        {
            if (!IsLoaded)
                return;
            ShowSection(_activeSection);
        }

        // ----------------------------------------------------------- navigation

        private void RenderNavigation()
        {
            // Buttons are rebuilt rather than updated, so _navButtons is cleared with them.
            // ShowSection restyles only the buttons listed here.
            SettingsNavList.Children.Clear();
            _navButtons.Clear();
            foreach (SettingsSection section in SettingsSections.All)
            {
                // While a search is active, a section with no matching setting gets no button.
                // Example: a query matching only Console settings leaves a single Console button.
                if (_search.IsActive
                    && !_search.Sections.Contains(section))
                    continue;
                // The Project button is disabled without an open project. Its tooltip is allowed
                // to show while disabled, so the reason stays visible.
                bool available = section != SettingsSection.Project
                                 || ProjectSettingsAvailable;
                Button button = new Button
                {
                    Content = SettingsSections.Label(section),
                    Style = (Style)Resources[section == _activeSection
                        ? "SettingsNavBtnActive" : "SettingsNavBtn"],
                    IsEnabled = available,
                    // The section is owned by the control, not read out of its
                    // visible text: a label is free to change without silently
                    // retargeting the button.
                    Tag = section,
                };
                AutomationProperties.SetName(button,
                    SettingsSections.Label(section) + " settings");
                if (!available)
                {
                    button.ToolTip = "Project settings are stored in the project file. Open a project to edit them.";
                    ToolTipService.SetShowOnDisabled(button, true);
                }

                SettingsSection captured = section;
                button.Click += (_, _) => ShowSection(captured);
                _navButtons[section] = button;
                SettingsNavList.Children.Add(button);
            }

            // Only an active search that matches no section skips every button, so this message
            // replaces the empty list.
            if (SettingsNavList.Children.Count == 0)
            {
                SettingsNavList.Children.Add(new TextBlock
                {
                    Text = "No settings match.",
                    Style = SettingsStyle("SettingsEmptyStateText"),
                    Margin = new Thickness(Metrics.Space16, Metrics.Space6, Metrics.Space12, 0),
                });
            }
        }

        /// <summary>
        /// False when there is no owner, thanks to the null-conditional and the "== true"
        /// comparison.
        /// </summary>
        internal bool ProjectSettingsAvailable
            => OwnerMainWindow()?.ProjectService.IsProjectOpen == true;

        internal void ShowSection(SettingsSection section)
        {
            _activeSection = section;
            foreach (KeyValuePair<SettingsSection, Button> entry in _navButtons)
            {
                entry.Value.Style = (Style)Resources[entry.Key == section
                    ? "SettingsNavBtnActive" : "SettingsNavBtn"];
            }
            // A selection's change events must not run real setters.
            bool wasInitializing = _initializing;
            _initializing = true;
            try
            {
                RenderSection(section);
            }
            finally
            {
                _initializing = wasInitializing;
            }
            // Every render updates the footer and scrolls back to the top.
            UpdateFooterForSection(section);
            SettingsContentScroller.ScrollToTop();
        }

        private void UpdateFooterForSection(SettingsSection section)
        {
            SettingsScope scope = SettingsSections.ScopeOf(section);
            bool available = section != SettingsSection.Project || ProjectSettingsAvailable;
            // For the Project section with no open project, the label asks for a project and both
            // reset buttons are disabled below. Otherwise it names the section and its scope
            // label.
            SettingsScopeLabel.Text = available
                ? $"Showing {SettingsSections.Label(section)} - {SettingsSections.ScopeLabel(scope)}."
                : "Open a project to edit its settings.";
            // Project settings are stored in the project file, not in the
            // application's config directory: they need an open project.
            ResetSectionBtn.IsEnabled = available;
            ResetAllBtn.IsEnabled = available;
            ResetSectionBtn.Content = $"Reset {SettingsSections.Label(section)}";
            // The Reset All caption follows the scope of the section on screen, matching the
            // routing in ResetAllBtn_Click.
            ResetAllBtn.Content = scope == SettingsScope.Project
                ? "Reset All Project Settings…"
                : "Reset All Application Settings…";
            AutomationProperties.SetName(ResetSectionBtn,
                $"Reset every setting in {SettingsSections.Label(section)} to its default");
            AutomationProperties.SetName(ResetAllBtn,
                $"Reset every {SettingsSections.ScopeLabel(scope)} to its default");
        }

        private void ResetSectionBtn_Click(object sender, RoutedEventArgs e)
        {
            // The Project page has its own reset, which asks for confirmation itself. Other
            // sections confirm with No as the default answer.
            if (_activeSection == SettingsSection.Project)
            {
                ResetProjectSection();
                return;
            }
            MessageBoxResult result = RtlMessageBox.Show(this,
                SettingsResetCoordinator.BuildResetSectionConfirmation(_activeSection),
                "Reset " + SettingsSections.Label(_activeSection), MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
                return;
            // The owner is told of an explicit change first. Then the coordinator resets the live
            // settings object, every consumer is reapplied, and only then is the page rebuilt, so
            // the rebuilt controls read the reset values.
            MarkChanged();
            // One place owns the reset: the coordinator, driven by the catalog.
            SettingsResetResult reset = SettingsResetCoordinator.ResetSection(
                CurrentSettings(), _activeSection);
            ReapplyEverythingAfterReset();
            ShowSection(_activeSection);
            AnnounceResult(reset.StatusText);
        }

        private void ResetAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // Scope follows the selected section: Project values live inside
            // the project file, so a project reset is a project mutation, and
            // an application reset must not touch Project sections.
            if (SettingsSections.ScopeOf(_activeSection) == SettingsScope.Project)
            {
                ResetAllProjectSettings();
                return;
            }
            MessageBoxResult result = RtlMessageBox.Show(this,
                SettingsResetCoordinator.BuildResetAllConfirmation(SettingsScope.Application),
                "Reset All Application Settings", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No,
                RtlDialogKind.DestructiveConfirmation);
            if (result != MessageBoxResult.Yes)
                return;
            // Same sequence as the section reset, but ResetApplication covers the whole
            // Application scope.
            MarkChanged();
            SettingsResetResult reset = SettingsResetCoordinator.ResetApplication(
                CurrentSettings());
            ReapplyEverythingAfterReset();
            ShowSection(_activeSection);
            AnnounceResult(reset.StatusText);
        }

        // Every setting the reset wrote gets its consumer applied again, so
        // no reset path can update the model while a reader keeps the old value.
        private void ReapplyEverythingAfterReset()
        {
            // Without a MainWindow owner there are no consumers to reapply.
            if (!(Owner is MainWindow main))
                return;
            main.EditorSettingsService.RaiseChangedForReset();
            main.ApplyRecoverySettings();
            main.ApplyThemeFromSettings();
            main.ApplyConsoleSettingsFromSettings();
            main.OnHdlStructureSettingsChanged();
            main.RefreshWordHighlights();
            main.RefreshDelimiterMatch();
            // The code folding hook takes the value as an argument, read back from the settings
            // after the reset.
            main.OnCodeFoldingSettingChanged(CurrentSettings().EnableCodeFolding);
        }

        /// <summary>
        /// The result text reuses the search status line and also goes to the owner's toolbar. The
        /// next search, or clearing the search, overwrites or hides that line.
        /// </summary>
        private void AnnounceResult(string message)
        {
            SettingsSearchStatus.Text = message;
            SettingsSearchStatus.Visibility = Visibility.Visible;
            OwnerMainWindow()?.ShowToolbarStatus(message);
        }

        // ---------------------------------------------------------------- render

        private void RenderSection(SettingsSection section)
        {
            // Controls are always rebuilt from scratch, so every per-render lookup is emptied
            // first. Otherwise it would keep references to controls that are no longer shown.
            SettingsContentHost.Children.Clear();
            _settingRows.Clear();
            _modifiedMarkers.Clear();
            _searchMarkers.Clear();
            _validationMessages.Clear();

            SettingsContentHost.Children.Add(BuildSectionHeading(SettingsSections.Label(section)));
            // The Project page builds its own blocks from the open project; every other section is
            // driven by the catalog.
            if (section == SettingsSection.Project)
            {
                RenderProjectSection();
            }
            else
            {
                foreach (SettingDescriptor descriptor in SettingsCatalog.BySection(section))
                    SettingsContentHost.Children.Add(BuildRow(descriptor));

                // Behaviour that is not a single scalar value gets its own
                // control alongside the section's generic rows.
                AppendCustomBlocks(section);
            }
            // Markers and search tinting run after all rows exist, because both walk the
            // dictionaries the builders just filled.
            RefreshModifiedMarkers();
            ApplySearchHighlight();
        }

        private void AppendCustomBlocks(SettingsSection section)
        {
            // Only Editor and Recovery have extra blocks; other sections fall through with nothing
            // added.
            switch (section)
            {
                case SettingsSection.Editor:
                    SettingsContentHost.Children.Add(BuildSubHeading("Syntax and diagnostic colours"));
                    SettingsContentHost.Children.Add(BuildHighlightColorBlock());
                    break;
                case SettingsSection.Recovery:
                    SettingsContentHost.Children.Add(BuildRecoveryFolderNote());
                    break;
            }
        }

        private FrameworkElement BuildSubHeading(string text)
        {
            // Headings are upper-cased with the invariant culture, so the result does not depend
            // on the user's locale.
            return new TextBlock { Text = text.ToUpperInvariant(), Style = SettingsStyle("SettingsSubHeading") };
        }

        private FrameworkElement BuildHighlightColorBlock()
        {
            StackPanel panel = new StackPanel();
            EditorSettingsService service = EditorService();
            // Without an editor settings service there is nothing to read or write, so the block
            // is left empty.
            if (service == null)
                return panel;

            // Each swatch pairs a reader of the current highlighting colour with the service
            // setter for the same colour.
            AddSwatch(panel, "Keywords", () => service.Current.Highlighting.KeywordColor, service.SetKeywordColor);
            AddSwatch(panel, "Comments", () => service.Current.Highlighting.CommentColor, service.SetCommentColor);
            AddSwatch(panel, "Strings", () => service.Current.Highlighting.StringColor, service.SetStringColor);
            AddSwatch(panel, "Numbers", () => service.Current.Highlighting.NumberColor, service.SetNumberColor);
            AddSwatch(panel, "Preprocessor directives", () => service.Current.Highlighting.PreprocessorColor, service.SetPreprocessorColor);
            AddSwatch(panel, "Error underline", () => service.Current.Highlighting.ErrorUnderlineColor, service.SetErrorUnderlineColor);
            AddSwatch(panel, "Warning underline", () => service.Current.Highlighting.WarningUnderlineColor, service.SetWarningUnderlineColor);

            Button reset = new Button
            {
                Style = SharedButton(),
                Content = "Reset Colours",
                Margin = new Thickness(0, Metrics.Space8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            AutomationProperties.SetName(reset, "Reset the syntax and diagnostic colours to their defaults");
            // After resetting the colours, the Editor section is rebuilt so every swatch and hex
            // box shows the restored values.
            reset.Click += (_, _) =>
            {
                MarkChanged();
                service.ResetHighlighting();
                ShowSection(SettingsSection.Editor);
            };
            panel.Children.Add(reset);
            return panel;
        }

        /// <summary>
        /// Builds one colour row: a label, a swatch button whose preview is filled from read(), and
        /// a hex box. Focus loss, Enter and a palette pick all end in Commit.
        /// </summary>
        private void AddSwatch(Panel host, string label, Func<string> read, Action<string> write)
        {
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, Metrics.Space6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock name = new TextBlock { Text = label, Style = SettingsStyle("SettingsValueText") };
            Grid.SetColumn(name, 0);
            row.Children.Add(name);

            Border preview = new Border
            {
                Style = SettingsStyle("SettingsColorSwatch"),
                Cursor = Cursors.Arrow,
                Background = SolidBrushFor(read()),
            };
            Button swatch = new Button
            {
                Style = (Style)FindResource("IconButton"),
                Padding = new Thickness(0),
                Cursor = Cursors.Arrow,
                Content = preview,
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(swatch, label + " colour. Activate to choose from a palette.");
            Grid.SetColumn(swatch, 1);
            row.Children.Add(swatch);

            TextBox hex = new TextBox
            {
                Width = 100,
                FontSize = Typography.BodyLarge,
                FontFamily = Typography.CodeFont,
                Text = read(),
            };
            AutomationProperties.SetName(hex, label + " colour, as a hex value");
            Grid.SetColumn(hex, 2);
            row.Children.Add(hex);

            // Writes the raw value, then reads the stored value back into the box and the preview,
            // so what shows is what the service kept. The box is rewritten under _initializing.
            // The preview goes through SolidBrushFor, which shows transparent for a value it
            // cannot parse.
            void Commit(string value)
            {
                MarkChanged();
                write(value);
                _initializing = true;
                hex.Text = read();
                _initializing = false;
                preview.Background = SolidBrushFor(read());
            }

            // Focus loss commits unless the box is being rewritten from code.
            hex.LostFocus += (_, _) => { if (!_initializing) Commit(hex.Text); };
            hex.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    Commit(hex.Text);
                }
                else if (e.Key == Key.Escape)
                {
                    // Escape discards the typed text and restores the stored value without
                    // writing.
                    e.Handled = true;
                    _initializing = true;
                    hex.Text = read();
                    _initializing = false;
                }
            };
            // Palette picks go through the same Commit as typed values.
            swatch.Click += (_, _) => ShowSwatchPopup(swatch, Commit);
            host.Children.Add(row);
        }

        private void ShowSwatchPopup(UIElement target, Action<string> pick)
        {
            // The twelve presets in four columns lay out as three rows.
            UniformGrid grid = new UniformGrid
            {
                Columns = 4,
                Margin = new Thickness(Metrics.Space6),
            };
            // StaysOpen false closes the popup when the user clicks outside it. It opens below the
            // swatch button that launched it.
            Popup popup = new Popup
            {
                PlacementTarget = target,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
            };
            foreach (string color in PresetSwatchColors)
            {
                Border cell = new Border
                {
                    Style = SettingsStyle("SettingsColorSwatchCell"),
                    Background = SolidBrushFor(color),
                    Cursor = Cursors.Arrow,
                };
                Button button = new Button
                {
                    Style = (Style)FindResource("IconButton"),
                    Padding = new Thickness(0),
                    Cursor = Cursors.Arrow,
                    Content = cell,
                };
                AutomationProperties.SetName(button, "Colour " + color);
                string captured = color;
                button.Click += (_, _) =>
                {
                    // The popup is closed before the pick is applied.
                    popup.IsOpen = false;
                    pick(captured);
                };
                grid.Children.Add(button);
            }
            // Focusing the first cell when the popup opens lets the keyboard reach the palette.
            popup.Opened += (_, _) =>
            {
                UIElement first = grid.Children.Count > 0 ? grid.Children[0] : null;
                first?.Focus();
            };
            // Escape closes the palette and puts focus back on the swatch button.
            grid.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Escape)
                    return;
                e.Handled = true;
                popup.IsOpen = false;
                target.Focus();
            };
            popup.Child = new Border { Style = SettingsStyle("SettingsPopupSurface"), Child = grid };
            popup.IsOpen = true;
        }

        /// <summary>
        /// Parsing is left to EditorSettingsValidator.TryParseColor. A value it rejects gives a
        /// transparent brush instead of an exception.
        /// </summary>
        private static System.Windows.Media.Brush SolidBrushFor(string hex)
        {
            if (!EditorSettingsValidator.TryParseColor(hex, out System.Windows.Media.Color color))
                return System.Windows.Media.Brushes.Transparent;
            return new System.Windows.Media.SolidColorBrush(color);
        }

        private FrameworkElement BuildRecoveryFolderNote()
        {
            return new TextBlock
            {
                Text = "Recovery snapshots are private application data stored in your user profile, never inside your project. "
                     + "Changing any setting on this page never deletes a snapshot that has already been captured - "
                     + "tightening a limit takes effect at the next ordinary cleanup.",
                Style = SettingsStyle("SettingsIntroText"),
                Margin = new Thickness(0, Metrics.Space16, 0, 0),
            };
        }

        private FrameworkElement BuildSectionHeading(string title)
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = title, Style = SettingsStyle("SettingsSectionTitle") });
            panel.Children.Add(new Border { Style = SettingsStyle("SettingsHeadingRule") });
            return panel;
        }

        private FrameworkElement BuildRow(SettingDescriptor descriptor)
        {
            // The container's Tag carries the setting id, matching the key under which it is
            // stored in _settingRows.
            Border container = new Border { Tag = descriptor.Id, Style = SettingsStyle("SettingsRowContainer") };
            StackPanel column = new StackPanel();

            StackPanel labelLine = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock marker = new TextBlock
            {
                Text = ModifiedGlyph,
                Style = SettingsStyle("SettingsModifiedMarker"),
                Visibility = Visibility.Collapsed,
            };
            AutomationProperties.SetName(marker, descriptor.ModifiedAccessibleName);
            // Registered by id so RefreshModifiedMarkers can toggle it against the defaults after
            // every change.
            _modifiedMarkers[descriptor.Id] = marker;
            labelLine.Children.Add(marker);
            TextBlock searchMarker = new TextBlock
            {
                Text = SearchMatchGlyph,
                Style = SettingsStyle("SettingsSearchMarker"),
                Visibility = Visibility.Collapsed,
            };
            AutomationProperties.SetName(searchMarker, descriptor.Label + ": matches the search");
            _searchMarkers[descriptor.Id] = searchMarker;
            labelLine.Children.Add(searchMarker);
            labelLine.Children.Add(new TextBlock { Text = descriptor.Label, Style = SettingsStyle("SettingsRowLabel") });
            column.Children.Add(labelLine);

            // BuildControl returns null for ids it has no case for. The row then shows only its
            // label and description.
            FrameworkElement control = BuildControl(descriptor);
            if (control != null)
            {
                control.Margin = new Thickness(0, Metrics.Space4, 0, 0);
                control.HorizontalAlignment = HorizontalAlignment.Left;
                column.Children.Add(control);
            }

            column.Children.Add(new TextBlock { Text = descriptor.Description, Style = SettingsStyle("SettingsDescriptionText") });
            // The apply-timing note is optional and only added when the descriptor has one.
            if (descriptor.ApplyTimingNote is string timing)
            {
                column.Children.Add(new TextBlock { Text = timing, Style = SettingsStyle("SettingsNoteText") });
            }

            TextBlock validation = new TextBlock
            {
                Style = SettingsStyle("SettingsValidationText"),
                Visibility = Visibility.Collapsed,
            };
            // An assertive live region makes screen readers announce a validation message as soon
            // as it appears.
            AutomationProperties.SetLiveSetting(validation, AutomationLiveSetting.Assertive);
            _validationMessages[descriptor.Id] = validation;
            column.Children.Add(validation);

            container.Child = column;
            _settingRows[descriptor.Id] = container;
            return container;
        }

        /// <summary>
        /// Maps a catalog id to its editor control. Each case pairs a reader of the current
        /// AppSettings with a writer. Writers set the property directly, go through EditorService
        /// (nothing happens when there is no owner), or also call an owner hook so the change takes
        /// effect at once. Unlisted ids return null.
        /// </summary>
        private FrameworkElement BuildControl(SettingDescriptor descriptor)
        {
            switch (descriptor.Id)
            {
                // --- General
                case "general.restoreTabs":
                    // Editor-service writers ignore the settings argument and let the service
                    // store the value.
                    return Toggle(descriptor, s => s.Editor.RestoreTabsOnStartup,
                        (s, v) => EditorService()?.SetRestoreTabsOnStartup(v));
                case "general.reopenLastProject":
                    return Toggle(descriptor, s => s.ReopenLastProject,
                        (s, v) => s.ReopenLastProject = v);
                case "general.restorePanelLayout":
                    return Toggle(descriptor, s => s.RestorePanelLayout,
                        (s, v) => s.RestorePanelLayout = v);
                case "general.recentFileCount":
                    // The allowed range comes from RecentFilesModel, so it matches the limits the
                    // recent-files model itself uses.
                    return Number(descriptor, s => s.RecentFileCount,
                        (s, v) => s.RecentFileCount = v, RecentFilesModel.MinEntries, RecentFilesModel.MaxEntries);

                // --- Personalization
                case "appearance.themeMode":
                    return BuildThemeModeControl(descriptor);
                case "appearance.reduceMotion":
                    return Toggle(descriptor, s => s.ReduceMotion,
                        (s, v) => s.ReduceMotion = v);

                // --- Editor
                case "editor.fontFamily":
                    return BuildFontFamilyControl(descriptor);
                case "editor.fontSize":
                    // The only fractional setting, accepted from 8 to 48. Its writer takes just
                    // the value.
                    return Decimal(descriptor, s => s.Editor.FontSize,
                        v => EditorService()?.SetFontSize(v), 8, 48);
                case "editor.indentWidth":
                    return Number(descriptor, s => s.Editor.IndentWidth,
                        (s, v) => EditorService()?.SetIndentWidth(v), 1, 16);
                case "editor.insertSpaces":
                    return Toggle(descriptor, s => s.Editor.InsertSpacesInsteadOfTabs,
                        (s, v) => EditorService()?.SetInsertSpacesInsteadOfTabs(v));
                case "editor.automaticIndentation":
                    return Toggle(descriptor, s => s.Editor.AutomaticIndentation,
                        (s, v) => EditorService()?.SetAutomaticIndentation(v));
                case "editor.showLineNumbers":
                    return Toggle(descriptor, s => s.Editor.ShowLineNumbers,
                        (s, v) => EditorService()?.SetShowLineNumbers(v));
                case "editor.highlightCurrentLine":
                    return Toggle(descriptor, s => s.Editor.HighlightCurrentLine,
                        (s, v) => EditorService()?.SetHighlightCurrentLine(v));
                case "editor.showWhitespace":
                    return Toggle(descriptor, s => s.Editor.ShowWhitespace,
                        (s, v) => EditorService()?.SetShowWhitespace(v));
                case "editor.codeFolding":
                    // Besides storing the flag, the writer hands the new value to the owner so
                    // folding switches at once.
                    return Toggle(descriptor, s => s.EnableCodeFolding, (s, v) =>
                    {
                        s.EnableCodeFolding = v;
                        OwnerMainWindow()?.OnCodeFoldingSettingChanged(v);
                    });
                case "editor.bracketMatching":
                    return Toggle(descriptor, s => s.EnableBracketMatching, (s, v) =>
                    {
                        s.EnableBracketMatching = v;
                        OwnerMainWindow()?.RefreshDelimiterMatch();
                    });
                case "editor.highlightOccurrences":
                    return Toggle(descriptor, s => s.EnableOccurrenceHighlighting, (s, v) =>
                    {
                        s.EnableOccurrenceHighlighting = v;
                        OwnerMainWindow()?.RefreshWordHighlights();
                    });
                case "editor.showDiagnosticUnderlines":
                    return Toggle(descriptor, s => s.Editor.ShowDiagnosticUnderlines,
                        (s, v) => EditorService()?.SetShowDiagnosticUnderlines(v));
                case "editor.showFullLineDiagnostic":
                    return Toggle(descriptor, s => s.Editor.ShowFullLineDiagnosticHighlight,
                        (s, v) => EditorService()?.SetShowFullLineDiagnosticHighlight(v));
                case "editor.highlightWholeWordsOnly":
                    return Toggle(descriptor, s => s.Editor.Highlighting.HighlightWholeWordsOnly,
                        (s, v) => EditorService()?.SetHighlightWholeWordsOnly(v));
                case "editor.enableAutocomplete":
                    return Toggle(descriptor, s => s.Editor.EnableAutocomplete,
                        (s, v) => EditorService()?.SetEnableAutocomplete(v));
                case "editor.showCompletionSnippets":
                    return Toggle(descriptor, s => s.Editor.ShowCompletionSnippets,
                        (s, v) => EditorService()?.SetShowCompletionSnippets(v));
                case "editor.automaticCompletion":
                    return Toggle(descriptor, s => s.Editor.AutomaticCompletion,
                        (s, v) => EditorService()?.SetAutomaticCompletion(v));

                // --- Analysis and diagnostics
                case "analysis.liveCheck":
                    return Toggle(descriptor, s => s.Editor.EnableLiveSyntaxCheck,
                        (s, v) => EditorService()?.SetEnableLiveSyntaxCheck(v));
                case "analysis.liveCheckDebounceMs":
                    // Debounce delay is accepted from 200 to 5000.
                    return Number(descriptor, s => s.Editor.LiveSyntaxCheckDebounceMs,
                        (s, v) => EditorService()?.SetLiveSyntaxCheckDebounceMs(v), 200, 5000);
                case "analysis.revealProblemsOnError":
                    return Toggle(descriptor, s => s.RevealProblemsOnError,
                        (s, v) => s.RevealProblemsOnError = v);
                case "analysis.vhdlStructuralCheck":
                    return Toggle(descriptor, s => s.EnableVhdlStructuralCheck,
                        (s, v) => s.EnableVhdlStructuralCheck = v);
                case "analysis.outsideActiveDesign":
                    return Toggle(descriptor, s => s.AnalyzeFilesOutsideActiveDesign,
                        (s, v) =>
                        {
                            // Both analysis-policy toggles store the flag, then let the owner
                            // re-evaluate its analysis policy.
                            s.AnalyzeFilesOutsideActiveDesign = v;
                            OwnerMainWindow()?.OnAnalysisPolicySettingChanged();
                        });
                case "analysis.ignoreIpComponentDiagnostics":
                    return Toggle(descriptor, s => s.IgnoreIpComponentDiagnostics,
                        (s, v) =>
                        {
                            s.IgnoreIpComponentDiagnostics = v;
                            OwnerMainWindow()?.OnAnalysisPolicySettingChanged();
                        });
                case "problems.exportIncludeIgnored":
                    return Toggle(descriptor, s => s.ProblemsExportIncludeIgnored,
                        (s, v) => s.ProblemsExportIncludeIgnored = v);

                // --- Panels, Inspector, Structure
                case "panels.folderFollowsActiveFile":
                    return Toggle(descriptor, s => s.FolderPanelFollowsActiveFile, (s, v) =>
                    {
                        s.FolderPanelFollowsActiveFile = v;
                        // The folder tree is synced only when the option is turned on; turning it
                        // off leaves the current selection alone.
                        if (v)
                            OwnerMainWindow()?.SyncFolderTreeSelectionToActiveTab();
                    });
                case "panels.railFocusOnOpen":
                    return Toggle(descriptor, s => s.RailFocusOnOpen,
                        (s, v) => s.RailFocusOnOpen = v);
                case "panels.inspectorFollowsSelection":
                    return Toggle(descriptor, s => s.InspectorFollowsSelection,
                        (s, v) => s.InspectorFollowsSelection = v);
                case "panels.structureFollowsEditorCursor":
                    return Toggle(descriptor, s => s.StructurePanelFollowsEditorCursor, (s, v) =>
                    {
                        s.StructurePanelFollowsEditorCursor = v;
                        if (v)
                            OwnerMainWindow()?.ResyncStructureToCaret();
                    });
                case "panels.inspectorDefaultTab":
                    // Tab names are shown through InspectorTabs.Label instead of
                    // HumanizeIdentifier.
                    return BuildNamedChoice(descriptor, InspectorTabs.All,
                        s => s.InspectorDefaultTab, (s, v) => s.InspectorDefaultTab = v, InspectorTabs.Label);

                // --- Console
                case "console.wordWrap":
                    // Console settings are read from AppSettings, but every console writer goes
                    // through an owner hook, which receives the value.
                    return Toggle(descriptor, s => s.ConsoleWordWrap,
                        (s, v) => OwnerMainWindow()?.OnConsoleWordWrapSettingChanged(v));
                case "console.maxEntries":
                    return Number(descriptor, s => s.ConsoleMaxEntries,
                        (s, v) => OwnerMainWindow()?.OnConsoleMaxEntriesSettingChanged(v), ConsoleBuffer.MinMaxEntries, ConsoleBuffer.MaxMaxEntries);
                case "console.autoScroll":
                    return Toggle(descriptor, s => s.ConsoleAutoScroll,
                        (s, v) => OwnerMainWindow()?.OnConsoleAutoScrollSettingChanged(v));
                case "console.showTimestamps":
                    return Toggle(descriptor, s => s.ConsoleShowTimestamps,
                        (s, v) => OwnerMainWindow()?.ApplyConsoleTimestampVisibility(v));

                // --- Recovery
                case "recovery.enabled":
                    // Turning recovery on or off only stores the flag, whereas each numeric
                    // recovery limit below also calls ApplyRecovery.
                    return Toggle(descriptor, s => s.RecoveryEnabled, (s, v) => s.RecoveryEnabled = v);
                case "recovery.idleDelaySeconds":
                    // Each recovery limit writes its value and then reapplies the recovery
                    // settings. For example, the idle delay is accepted from 1 to 60 and the
                    // maximum interval from 10 to 600.
                    return Number(descriptor, s => s.RecoveryIdleDelaySeconds,
                        (s, v) => { s.RecoveryIdleDelaySeconds = v; ApplyRecovery(); }, 1, 60);
                case "recovery.maxIntervalSeconds":
                    return Number(descriptor, s => s.RecoveryMaxIntervalSeconds,
                        (s, v) => { s.RecoveryMaxIntervalSeconds = v; ApplyRecovery(); }, 10, 600);
                case "recovery.maxEntryCount":
                    return Number(descriptor, s => s.RecoveryMaxEntryCount,
                        (s, v) => { s.RecoveryMaxEntryCount = v; ApplyRecovery(); }, 10, 1000);
                case "recovery.maxAgeDays":
                    return Number(descriptor, s => s.RecoveryMaxAgeDays,
                        (s, v) => { s.RecoveryMaxAgeDays = v; ApplyRecovery(); }, 1, 365);
                case "recovery.maxTotalMegabytes":
                    return Number(descriptor, s => s.RecoveryMaxTotalMegabytes,
                        (s, v) => { s.RecoveryMaxTotalMegabytes = v; ApplyRecovery(); }, 25, 4000);
                case "recovery.maxSnapshotMegabytes":
                    return Number(descriptor, s => s.RecoveryMaxSnapshotMegabytes,
                        (s, v) => { s.RecoveryMaxSnapshotMegabytes = v; ApplyRecovery(); }, 1, 200);

                // --- Hdl File Structure
                case "hdlStructure.organizationMode":
                    // Shown through HumanizeIdentifier, for example "SourceOrder" becomes "Source
                    // order" and "GroupByCategory" becomes "Group by category".
                    return BuildNamedChoice(descriptor, new[] {
                        "SourceOrder",
                        "GroupByCategory",
                    }, s => s.HdlFileStructure.OrganizationMode,
                        (s, v) => { s.HdlFileStructure.OrganizationMode = v; NotifyStructureChanged(); });
                case "hdlStructure.showEmptyCategories":
                    return Toggle(descriptor, s => s.HdlFileStructure.ShowEmptyCategories,
                        (s, v) => { s.HdlFileStructure.ShowEmptyCategories = v; NotifyStructureChanged(); });
                case "hdlStructure.visibleCategories":
                    return BuildVisibleCategoriesControl();
                case "hdlStructure.categoryOrder":
                    return BuildCategoryOrderControl();

                // --- Code Header
                case "codeHeader.companyName":
                    // Code header texts are limited to 200 by ValidateLength and stored trimmed.
                    return Text(descriptor, s => s.CodeHeaderCompanyName,
                        (s, v) => s.CodeHeaderCompanyName = v, 200);
                case "codeHeader.projectName":
                    return Text(descriptor, s => s.CodeHeaderProjectName,
                        (s, v) => s.CodeHeaderProjectName = v, 200);
                case "codeHeader.author":
                    return Text(descriptor, s => s.CodeHeaderAuthor,
                        (s, v) => s.CodeHeaderAuthor = v, 200);

                // --- Documentation
                case "documentation.outputFolder":
                    return BuildDocumentationFolderControl(descriptor);
                case "documentation.format":
                    // With the default label, "Markdown" and "Html" show unchanged, since each has
                    // only one capital letter.
                    return BuildNamedChoice(descriptor, new[]
                    {
                        "Markdown", "Html",
                    }, s => s.Documentation.Format, (s, v) => s.Documentation.Format = v);
                case "documentation.sections":
                    return BuildDocumentationSectionsControl();

                default:
                    return null;
            }
        }

        private FrameworkElement BuildThemeModeControl(SettingDescriptor descriptor)
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            // The stored theme string is parsed once, and the radio for the resulting mode starts
            // checked.
            ThemeManager.ThemeMode current = ThemeManager.Parse(CurrentSettings().ThemeMode);
            foreach ((ThemeManager.ThemeMode mode, string text) in new[]
            {
                (ThemeManager.ThemeMode.Light, "Light"),
                (ThemeManager.ThemeMode.Dark, "Dark"),
                (ThemeManager.ThemeMode.System, "System"),
            })
            {
                RadioButton radio = new RadioButton
                {
                    Content = text,
                    GroupName = "ThemeMode",
                    FontSize = Typography.BodyLarge,
                    Margin = new Thickness(0, 0, Metrics.Space12, 0),
                    IsChecked = mode == current,
                };
                AutomationProperties.SetName(radio, text + " theme");
                if (mode == ThemeManager.ThemeMode.System)
                {
                    radio.ToolTip = "Follows the Windows app theme, re-resolved each time RTLStation starts.";
                }
                ThemeManager.ThemeMode captured = mode;
                // WPF raises Checked only for the radio that becomes selected, and also when
                // IsChecked is set from code, hence the _initializing guard. The owner hook
                // handles the change, and the markers are refreshed afterwards.
                radio.Checked += (_, _) =>
                {
                    if (_initializing)
                        return;
                    OwnerMainWindow()?.OnThemeModeSettingChanged(captured);
                    RefreshModifiedMarkers();
                };
                panel.Children.Add(radio);
            }
            AutomationProperties.SetName(panel, descriptor.Label);
            return panel;
        }

        /// <summary>
        /// Offers the machine's INSTALLED fonts rather than a fixed list, so
        /// the choice works on any machine, with whatever monospaced faces it
        /// has. Editable, so a family the catalogue does not enumerate can
        /// still be typed.
        /// </summary>
        private FrameworkElement BuildFontFamilyControl(SettingDescriptor descriptor)
        {
            // The installed font list is read once per window and reused on every rebuild of the
            // Editor section.
            if (_installedFontNames == null)
            {
                _installedFontNames = System.Windows.Media.Fonts.SystemFontFamilies
                    .Select(f => f.Source)
                    .OrderBy(n => n, System.StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }

            ComboBox combo = new ComboBox
            {
                Width = 260,
                FontSize = Typography.BodyLarge,
                IsEditable = true,
                ItemsSource = _installedFontNames,
                Text = CurrentSettings().Editor.FontFamily,
            };

            void Commit()
            {
                if (_initializing)
                    return;
                // DropDownClosed fires even when nothing was picked, so an unchanged text skips
                // the write. After a write, the box is rewritten with the value the service
                // stored.
                if (string.Equals(combo.Text, CurrentSettings().Editor.FontFamily, StringComparison.Ordinal))
                    return;
                MarkChanged();
                EditorService()?.SetFontFamily(combo.Text);
                _initializing = true;
                combo.Text = CurrentSettings().Editor.FontFamily;
                _initializing = false;
                RefreshModifiedMarkers();
            }

            AutomationProperties.SetName(combo, descriptor.Label);
            AutomationProperties.SetHelpText(combo, descriptor.Description);

            // Commit on selection as well as on focus loss.
            combo.DropDownClosed += (_, _) => Commit();
            combo.LostFocus += (_, _) => Commit();

            return combo;
        }
        private List<string> _installedFontNames;
        /// <summary>
        /// Cache of the per-file module map for one module index. It is rebuilt whenever the owner
        /// reports a different index object.
        /// </summary>
        private (RtlProjectModuleIndex Index, Dictionary<string, List<string>> Paths)? _declaredModules;
        private RtlProjectService ProjectService => OwnerMainWindow()?.ProjectService;

        /// <summary>The modules one project file declares. Null when unknown.</summary>
        private IEnumerable<string> DeclaredModulesFor(string storedPath)
        {
            RtlProjectModuleIndex index = OwnerMainWindow()?.ProjectScopeModuleIndex;
            string directory = ProjectService?.ProjectDirectory;
            if (index == null || directory == null)
                return null;
            (RtlProjectModuleIndex Index, Dictionary<string, List<string>> Paths) cached;
            // The cache is reused only while the owner reports the same index instance, compared
            // by reference. A rebuilt index therefore refreshes the map, and the many file rows of
            // one render share a single computation.
            if (_declaredModules is { } known && known.Index == index)
            {
                cached = known;
            }
            else
            {
                cached = (index, RtlActiveDesignAnalyzer.DeclaredModulesByFile(index));
                _declaredModules = cached;
            }
            // The stored path is resolved against the project directory and normalized with the
            // index builder's NormalizePath, so it can be looked up in the map. A file with no
            // entry returns null.
            string full = RtlProjectModuleIndexBuilder.NormalizePath(
                RtlProjectFileStore.ResolvePath(directory, storedPath));
            return cached.Paths.TryGetValue(full, out List<string> declared) ? declared : null;
        }
    }
}

// ----------------------------------------------------------------- widgets

namespace TalnoLor
{
    public partial class SettingsWindow
    {
        /// <summary>
        /// Twelve palette entries shown by ShowSwatchPopup; each is passed to Commit as picked.
        /// </summary>
        private static readonly string[] PresetSwatchColors = new[]
        {
            "#569CD6", "#4EC9B0", "#C586C0", "#DCDCAA", "#9CDCFE", "#B5CEA8",
            "#CE9178", "#57A64A", "#D16969", "#FFA500", "#FF0000", "#808080",
        };

        private double SettingsContentMeasure => (double)FindResource("SettingsContentMaxWidth");
        private MainWindow OwnerMainWindow() => Owner as MainWindow;
        private EditorSettingsService EditorService() => OwnerMainWindow()?.EditorSettingsService;
        /// <summary>
        /// Every control reads and writes through this, so without an owner they all use
        /// _fallbackSettings.
        /// </summary>
        private AppSettings CurrentSettings() => OwnerMainWindow()?.CurrentAppSettings ?? _fallbackSettings;
        private void MarkChanged() => OwnerMainWindow()?.MarkSettingsExplicitlyChanged();
        private void ApplyRecovery() => OwnerMainWindow()?.ApplyRecoverySettings();
        private void NotifyStructureChanged() => OwnerMainWindow()?.OnHdlStructureSettingsChanged();

        /// <summary>The folder the documentation writes into, with a browse button rather than a bare path box.</summary>
        private FrameworkElement BuildDocumentationFolderControl(SettingDescriptor descriptor)
        {
            // The browse button is added first and docked right. The text box, as the last child,
            // fills the remaining width because DockPanel's LastChildFill defaults to true.
            DockPanel panel = new DockPanel { MaxWidth = SettingsContentMeasure };

            Button browse = new Button
            {
                Style = SharedButton(),
                Content = "Browse…",
                Margin = new Thickness(Metrics.Space6, 0, 0, 0),
            };
            AutomationProperties.SetName(browse, "Browse for the documentation output folder");
            DockPanel.SetDock(browse, Dock.Right);

            TextBox box = new TextBox { FontSize = Typography.BodyLarge, Text = CurrentSettings().Documentation.OutputFolder };
            AutomationProperties.SetName(box, descriptor.Label);
            AutomationProperties.SetHelpText(box, descriptor.Description);

            // The value is trimmed and stored without validation, then read back into the box
            // under _initializing.
            void Commit(string value)
            {
                MarkChanged();
                CurrentSettings().Documentation.OutputFolder = value.Trim();
                _initializing = true;
                box.Text = CurrentSettings().Documentation.OutputFolder;
                _initializing = false;
                RefreshModifiedMarkers();
            }
            box.LostFocus += (_, _) => { if (!_initializing) Commit(box.Text); };
            box.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    e.Handled = true;
                    Commit(box.Text);
                }
                else if (e.Key == System.Windows.Input.Key.Escape)
                {
                    e.Handled = true;
                    _initializing = true;
                    box.Text = CurrentSettings().Documentation.OutputFolder;
                    _initializing = false;
                }
            };
            browse.Click += (_, _) =>
            {
                OpenFolderDialog dialog = new OpenFolderDialog
                {
                    Title = "Select the documentation output folder",
                };
                string current = CurrentSettings().Documentation.OutputFolder;
                // A blank stored folder leaves the dialog at its own starting location.
                if (!string.IsNullOrWhiteSpace(current))
                {
                    dialog.InitialDirectory = current;
                }
                // Cancelling the dialog writes nothing.
                if (dialog.ShowDialog() != true)
                    return;
                Commit(dialog.FolderName);
            };

            panel.Children.Add(browse);
            panel.Children.Add(box);
            return panel;
        }

        /// <summary>
        /// Which sections the generated document contains, as checkboxes.
        /// </summary>
        private FrameworkElement BuildDocumentationSectionsControl()
        {
            // The Documentation object is read once, and every checkbox reads and writes that same
            // instance.
            DocumentationSettings settings = CurrentSettings().Documentation;
            UniformGrid grid = new UniformGrid { Columns = 2, MaxWidth = SettingsContentMeasure };

            void AddSection(string label, Func<bool> read, Action<bool> write)
            {
                CheckBox box = new CheckBox
                {
                    Content = label,
                    FontSize = Typography.BodyLarge,
                    Margin = new Thickness(0, 0, Metrics.Space8, Metrics.Space4),
                    IsChecked = read(),
                };
                AutomationProperties.SetName(box, $"Include {label} in generated documentation");
                // Each click writes one flag and refreshes the markers. The _initializing guard
                // skips code-driven clicks.
                box.Click += (_, _) =>
                {
                    if (_initializing)
                        return;
                    MarkChanged();
                    write(box.IsChecked == true);
                    RefreshModifiedMarkers();
                };
                grid.Children.Add(box);
            }

            AddSection("Overview", () => settings.IncludeOverview, v => settings.IncludeOverview = v);
            AddSection("Types", () => settings.IncludeTypes, v => settings.IncludeTypes = v);
            AddSection("Ports", () => settings.IncludePorts, v => settings.IncludePorts = v);
            AddSection("Instances", () => settings.IncludeInstances, v => settings.IncludeInstances = v);
            AddSection("Parameters", () => settings.IncludeParameters, v => settings.IncludeParameters = v);
            AddSection("Functions and tasks", () => settings.IncludeFunctionsAndTasks, v => settings.IncludeFunctionsAndTasks = v);
            AddSection("Local parameters", () => settings.IncludeLocalParameters, v => settings.IncludeLocalParameters = v);
            AddSection("Imports", () => settings.IncludeImports, v => settings.IncludeImports = v);
            AddSection("Signals", () => settings.IncludeSignals, v => settings.IncludeSignals = v);
            AddSection("State machines", () => settings.IncludeStateMachines, v => settings.IncludeStateMachines = v);
            return grid;
        }

        /// <summary>
        /// The outline's per-category visibility flags, as checkboxes.
        /// </summary>
        private FrameworkElement BuildVisibleCategoriesControl()
        {
            HdlFileStructureSettings settings = CurrentSettings().HdlFileStructure;
            UniformGrid grid = new UniformGrid { Columns = 2, MaxWidth = SettingsContentMeasure };

            void AddVisibility(string label, Func<bool> read, Action<bool> write)
            {
                CheckBox box = new CheckBox
                {
                    Content = label,
                    FontSize = Typography.BodyLarge,
                    Margin = new Thickness(0, 0, Metrics.Space8, Metrics.Space4),
                    IsChecked = read(),
                };
                AutomationProperties.SetName(box, $"Show {label} in the outline");
                box.Click += (_, _) =>
                {
                    if (_initializing)
                        return;
                    bool checkedValue = box.IsChecked == true;
                    // Example: only "Ports" is visible and the user unticks it. AnyCategoryVisible
                    // then returns false, so the flag is written back to true, the box is
                    // re-ticked under _initializing, and the row's validation label explains why.
                    write(checkedValue);
                    // At least one category must stay visible, or the outline
                    // can never be used again short of editing the settings
                    // file. Restore this one rather than show an empty list.
                    if (!checkedValue && !AnyCategoryVisible(settings))
                    {
                        write(true);
                        _initializing = true;
                        box.IsChecked = true;
                        _initializing = false;
                        ShowValidationMessage("hdlStructure.visibleCategories",
                            new SettingsValidationError
                            {
                                SettingId = "hdlStructure.visibleCategories",
                                Kind = SettingsValidationKind.InvalidCombination,
                                Message = "At least one category must stay visible, so this one was kept.",
                            });
                        return;
                    }
                    // A successful change clears any earlier "must stay visible" message before
                    // marking and notifying.
                    ClearValidationMessage("hdlStructure.visibleCategories");
                    MarkChanged();
                    NotifyStructureChanged();
                    RefreshModifiedMarkers();
                };
                grid.Children.Add(box);
            }

            AddVisibility("Design units", () => settings.ShowDesignUnits, v => settings.ShowDesignUnits = v);
            AddVisibility("Module and interface instances", () => settings.ShowInstances, v => settings.ShowInstances = v);
            AddVisibility("Packages", () => settings.ShowPackages, v => settings.ShowPackages = v);
            AddVisibility("Generate constructs", () => settings.ShowGenerateConstructs, v => settings.ShowGenerateConstructs = v);
            AddVisibility("Interfaces", () => settings.ShowInterfaces, v => settings.ShowInterfaces = v);
            AddVisibility("User-defined types", () => settings.ShowUserDefinedTypes, v => settings.ShowUserDefinedTypes = v);
            AddVisibility("Ports", () => settings.ShowPorts, v => settings.ShowPorts = v);
            AddVisibility("Functions", () => settings.ShowFunctions, v => settings.ShowFunctions = v);
            AddVisibility("Parameters and constants", () => settings.ShowParametersAndConstants, v => settings.ShowParametersAndConstants = v);
            AddVisibility("Tasks", () => settings.ShowTasks, v => settings.ShowTasks = v);
            AddVisibility("Signals and variables", () => settings.ShowSignalsAndVariables, v => settings.ShowSignalsAndVariables = v);
            AddVisibility("Procedural blocks", () => settings.ShowProceduralBlocks, v => settings.ShowProceduralBlocks = v);
            AddVisibility("Other declarations", () => settings.ShowOtherDeclarations, v => settings.ShowOtherDeclarations = v);
            return grid;
        }

        /// <summary>
        /// Checks the same thirteen flags the checkboxes write; any one of them being true is
        /// enough.
        /// </summary>
        private static bool AnyCategoryVisible(HdlFileStructureSettings s)
            => s.ShowDesignUnits || s.ShowPackages || s.ShowInterfaces || s.ShowPorts
               || s.ShowParametersAndConstants || s.ShowSignalsAndVariables
               || s.ShowUserDefinedTypes || s.ShowFunctions || s.ShowTasks
               || s.ShowProceduralBlocks || s.ShowInstances || s.ShowGenerateConstructs
               || s.ShowOtherDeclarations;

        // The explicit file-structure priority as an ordered list, with move
        // buttons for the keyboard.
        private FrameworkElement BuildCategoryOrderControl()
        {
            HdlFileStructureSettings settings = CurrentSettings().HdlFileStructure;
            ListBox list = new ListBox
            {
                Style = SettingsStyle("SettingsListBox"),
                Height = 170,
                Width = 320,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            AutomationProperties.SetName(list, "Category order");

            void Fill(int selectedIndex)
            {
                // Resolve turns the stored order, which may be empty, into the full ordered list.
                // Each item's accessible name states its position, for example "position 3 of" the
                // list count, and adds ", hidden" for categories switched off.
                IReadOnlyList<HdlStructureCategory> order =
                    HdlOutlineCategoryOrder.Resolve(settings.CategoryOrder);
                list.Items.Clear();
                for (int i = 0; i < order.Count; i++)
                {
                    HdlStructureCategory category = order[i];
                    bool visible = HdlStructureCategories.IsVisible(category, settings);
                    string label = HdlStructureCategories.Label(category)
                        + (visible ? "" : "  (hidden)");
                    list.Items.Add(new ListBoxItem
                    {
                        Content = label,
                        Tag = category,
                    });
                    AutomationProperties.SetName(
                        (FrameworkElement)list.Items[i],
                        $"{HdlStructureCategories.Label(category)}"
                        + (visible ? "" : ", hidden")
                        + $", position {i + 1} of {order.Count}");
                }
                // -1 or an out-of-range index leaves the list with no selection.
                if (selectedIndex >= 0 && selectedIndex < list.Items.Count)
                    list.SelectedIndex = selectedIndex;
            }

            void Move(int delta)
            {
                int index = list.SelectedIndex;
                if (index < 0)
                    return;
                IReadOnlyList<HdlStructureCategory> order =
                    HdlOutlineCategoryOrder.Resolve(settings.CategoryOrder);
                List<HdlStructureCategory> ordered = order.ToList();
                // Moves that would leave the list, such as Up on index 0 (target -1), are ignored
                // without a write.
                int target = index + delta;
                if (target < 0 || target >= ordered.Count)
                    return;
                // HdlOutlineCategoryOrder.Move receives the stored order and the category itself,
                // not the list index. After the write, the list is refilled with the moved item
                // selected at its new position.
                settings.CategoryOrder = HdlOutlineCategoryOrder.Move(
                    settings.CategoryOrder, ordered[index], delta);
                MarkChanged();
                NotifyStructureChanged();
                _initializing = true;
                Fill(target);
                _initializing = false;
                RefreshModifiedMarkers();
            }

            _initializing = true;
            Fill(-1);
            _initializing = false;

            Button up = new Button
            {
                Style = SharedButton(),
                Content = "Move Up",
                Margin = new Thickness(0, 0, Metrics.Space6, 0),
            };
            Button down = new Button
            {
                Style = SharedButton(),
                Content = "Move Down",
                Margin = new Thickness(0, 0, Metrics.Space6, 0),
            };
            Button reset = new Button
            {
                Style = SharedButton(),
                Content = "Reset Order",
            };
            AutomationProperties.SetName(up, "Move the selected category up");
            AutomationProperties.SetName(down, "Move the selected category down");
            AutomationProperties.SetName(reset, "Restore the canonical category order");
            up.Click += (_, _) => Move(-1);
            down.Click += (_, _) => Move(1);
            reset.Click += (_, _) =>
            {
                MarkChanged();
                // Reset stores an empty order, which Resolve expands again when the list is
                // refilled.
                settings.CategoryOrder = new List<string>();
                NotifyStructureChanged();
                _initializing = true;
                Fill(-1);
                _initializing = false;
                RefreshModifiedMarkers();
            };

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, Metrics.Space6, 0, 0),
            };
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            buttons.Children.Add(reset);

            StackPanel panel = new StackPanel();
            panel.Children.Add(list);
            panel.Children.Add(buttons);
            return panel;
        }

        private CheckBox Toggle(SettingDescriptor descriptor, Func<AppSettings, bool> read,
            Action<AppSettings, bool> write)
        {
            CheckBox box = new CheckBox
            {
                Content = "Enabled",
                FontSize = Typography.BodyLarge,
                IsChecked = read(CurrentSettings()),
            };
            AutomationProperties.SetName(box, descriptor.Label);
            AutomationProperties.SetHelpText(box, descriptor.Description);
            // WPF raises Click only for user clicks and keys, not when IsChecked is set from code;
            // the guard still covers clicks that arrive during a render.
            box.Click += (_, _) =>
            {
                if (_initializing)
                    return;
                MarkChanged();
                write(CurrentSettings(), box.IsChecked == true);
                RefreshModifiedMarkers();
            };
            return box;
        }

        private FrameworkElement Number(SettingDescriptor descriptor, Func<AppSettings, int> read,
            Action<AppSettings, int> write, int min, int max)
        {
            TextBox box = new TextBox
            {
                Width = 120,
                FontSize = Typography.BodyLarge,
                Text = read(CurrentSettings()).ToString(CultureInfo.CurrentCulture),
            };
            AutomationProperties.SetName(box, descriptor.Label);
            AutomationProperties.SetHelpText(box, descriptor.Description);

            void Commit()
            {
                if (_initializing)
                    return;
                SettingsValidationError error = SettingsValidationService.ValidateInteger(
                    descriptor.Id, box.Text, min, max, out int value);
                // There are three outcomes. With no error the value is written and the label
                // cleared, since ShowValidationMessage with null clears it. A clamped error writes
                // the value the validator produced and keeps its message visible. Any other error
                // only shows the message, leaving the setting and the typed text untouched.
                if (error != null && !error.WasClamped)
                {
                    ShowValidationMessage(descriptor.Id, error);
                    return;
                }
                MarkChanged();
                write(CurrentSettings(), value);
                ShowValidationMessage(descriptor.Id, error);
                _initializing = true;
                // The box is rewritten with the stored value, so a clamped or normalized number
                // replaces the typed one.
                box.Text = read(CurrentSettings()).ToString(CultureInfo.CurrentCulture);
                _initializing = false;
                RefreshModifiedMarkers();
            }

            box.LostFocus += (_, _) => Commit();
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    Commit();
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    // Escape restores the stored value and clears any message without writing.
                    _initializing = true;
                    box.Text = read(CurrentSettings()).ToString(CultureInfo.CurrentCulture);
                    _initializing = false;
                    ClearValidationMessage(descriptor.Id);
                }
            };
            return box;
        }

        private FrameworkElement Decimal(SettingDescriptor descriptor, Func<AppSettings, double> read,
            Action<double> write, double min, double max)
        {
            TextBox box = new TextBox
            {
                Width = 120,
                FontSize = Typography.BodyLarge,
                Text = read(CurrentSettings()).ToString("0.#", CultureInfo.CurrentCulture),
            };
            AutomationProperties.SetName(box, descriptor.Label);
            AutomationProperties.SetHelpText(box, descriptor.Description);

            void Commit()
            {
                if (_initializing)
                    return;
                // Follows the same three-outcome rule as Number, with fractional parsing.
                SettingsValidationError error = SettingsValidationService.ValidateDouble(
                    descriptor.Id, box.Text, min, max, out double value);
                if (error != null && !error.WasClamped)
                {
                    ShowValidationMessage(descriptor.Id, error);
                    return;
                }
                MarkChanged();
                write(value);
                ShowValidationMessage(descriptor.Id, error);
                _initializing = true;
                box.Text = read(CurrentSettings()).ToString("0.#", CultureInfo.CurrentCulture);
                _initializing = false;
                RefreshModifiedMarkers();
            }

            box.LostFocus += (_, _) => Commit();
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    Commit();
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    _initializing = true;
                    box.Text = read(CurrentSettings()).ToString("0.#", CultureInfo.CurrentCulture);
                    _initializing = false;
                    ClearValidationMessage(descriptor.Id);
                }
            };
            return box;
        }

        private FrameworkElement Text(SettingDescriptor descriptor, Func<AppSettings, string> read,
            Action<AppSettings, string> write, int maxLength)
        {
            TextBox box = new TextBox
            {
                Width = 260,
                FontSize = Typography.BodyLarge,
                Text = read(CurrentSettings()),
            };
            AutomationProperties.SetName(box, descriptor.Label);
            AutomationProperties.SetHelpText(box, descriptor.Description);

            void Commit()
            {
                if (_initializing)
                    return;
                // Length is checked on the untrimmed text, while the stored value is the trimmed
                // text.
                SettingsValidationError error = SettingsValidationService.ValidateLength(
                    descriptor.Id, box.Text, maxLength);
                if (error != null)
                {
                    ShowValidationMessage(descriptor.Id, error);
                    return;
                }
                MarkChanged();
                write(CurrentSettings(), box.Text.Trim());
                ClearValidationMessage(descriptor.Id);
                _initializing = true;
                box.Text = read(CurrentSettings());
                _initializing = false;
                RefreshModifiedMarkers();
            }

            box.LostFocus += (_, _) => Commit();
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    Commit();
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    _initializing = true;
                    box.Text = read(CurrentSettings());
                    _initializing = false;
                    ClearValidationMessage(descriptor.Id);
                }
            };
            return box;
        }

        private FrameworkElement BuildNamedChoice(SettingDescriptor descriptor, IReadOnlyList<string> values,
            Func<AppSettings, string> read, Action<AppSettings, string> write, Func<string, string> label = null)
        {
            // Without a label function, each value is shown through HumanizeIdentifier.
            label ??= HumanizeIdentifier;
            ComboBox combo = new ComboBox { Width = 220, FontSize = Typography.BodyLarge };
            foreach (string value in values)
            {
                combo.Items.Add(new ComboBoxItem { Content = label(value), Tag = value });
            }
            string current = read(CurrentSettings());
            for (int i = 0; i < combo.Items.Count; i++)
            {
                // The stored value is matched ordinally against each item's Tag, so a difference
                // in case counts as no match.
                if (combo.Items[i] is ComboBoxItem item && string.Equals(item.Tag as string, current, StringComparison.Ordinal))
                {
                    combo.SelectedIndex = i;
                    break;
                }
            }
            // A value the UI does not list - select the first entry rather
            // than rendering an empty box.
            if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
                combo.SelectedIndex = 0;

            AutomationProperties.SetName(combo, descriptor.Label);
            AutomationProperties.SetHelpText(combo, descriptor.Description);
            // Code-driven selection changes during a render are skipped. A user's pick writes the
            // item's Tag string, not its display text.
            combo.SelectionChanged += (_, _) =>
            {
                if (_initializing)
                    return;
                if (combo.SelectedItem is ComboBoxItem item && item.Tag is string chosen)
                {
                    MarkChanged();
                    write(CurrentSettings(), chosen);
                    RefreshModifiedMarkers();
                }
            };
            return combo;
        }

        /// <summary>
        /// Turns a PascalCase value into words. Example: "GroupByCategory" keeps "G", then adds "
        /// b" before "y" and " c" before "ategory", giving "Group by category". An empty string is
        /// returned as is.
        /// </summary>
        private static string HumanizeIdentifier(string identifier)
        {
            if (identifier.Length == 0)
                return identifier;
            StringBuilder builder = new StringBuilder(identifier.Length + 4);
            builder.Append(identifier[0]);
            for (int i = 1; i < identifier.Length; i++)
            {
                // A space goes only before a capital that follows a non-capital, so a run of
                // capitals such as "ABC" stays together.
                if (char.IsUpper(identifier[i]) && !char.IsUpper(identifier[i - 1]))
                    builder.Append(' ').Append(char.ToLowerInvariant(identifier[i]));
                else
                    builder.Append(identifier[i]);
            }
            return builder.ToString();
        }

        private void ShowValidationMessage(string settingId, SettingsValidationError error)
        {
            // Ids without a validation label, such as Project blocks, are ignored. A null error
            // hides the label and empties it.
            if (!_validationMessages.TryGetValue(settingId, out TextBlock label))
                return;
            if (error == null)
            {
                label.Visibility = Visibility.Collapsed;
                label.Text = "";
                return;
            }
            label.Text = error.Message;
            label.Visibility = Visibility.Visible;
        }

        private void ClearValidationMessage(string settingId)
            => ShowValidationMessage(settingId, null);

        internal void RefreshModifiedMarkers()
        {
            AppSettings current = CurrentSettings();
            // A fresh set of defaults is built on every call. Each marker shows when its
            // descriptor's IsModified compares the current settings as differing; ids the catalog
            // no longer knows are skipped.
            AppSettings defaults = SettingsDefaults.CreateApplicationDefaults();
            foreach (KeyValuePair<string, TextBlock> entry in _modifiedMarkers)
            {
                string settingId = entry.Key;
                TextBlock marker = entry.Value;
                SettingDescriptor descriptor = SettingsCatalog.ById(settingId);
                if (descriptor == null)
                    continue;
                marker.Visibility = descriptor.IsModified(current, defaults)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private Style SharedButton() => (Style)FindResource("StandardButton");

        private Style SettingsStyle(string key) => (Style)FindResource(key);

        // ---------------------------------------------------------------- search

        private void SettingsSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Guards against the TextChanged raised while ClearSearch empties the box.
            if (_initializing)
                return;
            RunSearch(SettingsSearchBox.Text);
        }

        private void SettingsSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape clears the search, Enter jumps to the first match, and Down moves focus to
            // the first enabled navigation button. Other keys pass through.
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    ClearSearch();
                    return;
                case Key.Enter:
                    e.Handled = true;
                    FocusFirstMatch();
                    return;
                case Key.Down:
                    e.Handled = true;
                    FocusFirstNavButton();
                    return;
            }
        }

        private void SettingsSearchClearBtn_Click(object sender, RoutedEventArgs e)
        {
            ClearSearch();
        }

        internal void RunSearch(string query)
        {
            // Each search takes a new generation. If another search or a clear has bumped the
            // counter by the time the result arrives, the result is dropped.
            long generation = ++_searchGeneration;
            // Project settings are searched only while a project is open, because their page is
            // unavailable otherwise.
            SettingsScope[] scopes = ProjectSettingsAvailable
                ? new[] { SettingsScope.Application, SettingsScope.Project }
                : new[] { SettingsScope.Application };
            SettingsSearchResult result = SettingsSearchIndex.Search(query, scopes);
            if (generation != _searchGeneration)
                return;

            _search = result;
            SettingsSearchClearBtn.Visibility = result.IsActive ? Visibility.Visible : Visibility.Collapsed;
            SettingsSearchStatus.Text = result.StatusText;
            SettingsSearchStatus.Visibility = result.IsActive ? Visibility.Visible : Visibility.Collapsed;
            RenderNavigation();
            // When the first match is in another section, ShowSection renders it, and the render
            // applies the highlight itself.
            if (result.IsActive && result.FirstSection is SettingsSection first && first != _activeSection)
            {
                ShowSection(first);
                return;
            }
            ApplySearchHighlight();
        }

        internal void ClearSearch()
        {
            // The box is emptied under _initializing so TextChanged does not start a new search.
            // The generation bump discards any result still pending.
            _initializing = true;
            SettingsSearchBox.Text = "";
            _initializing = false;
            _searchGeneration++;
            _search = SettingsSearchResult.Empty;
            SettingsSearchClearBtn.Visibility = Visibility.Collapsed;
            SettingsSearchStatus.Visibility = Visibility.Collapsed;
            RenderNavigation();
            ApplySearchHighlight();
        }

        internal void ApplySearchHighlight()
        {
            foreach (KeyValuePair<string, FrameworkElement> entry in _settingRows)
            {
                string settingId = entry.Key;
                FrameworkElement row = entry.Value;
                bool match = _search.IsActive && SettingsSearchIndex.IsMatch(_search, settingId);
                if (row is Border border)
                {
                    // A resource reference, not a fixed brush, so the tint follows a theme change.
                    // ClearValue hands the background back to the row style.
                    if (match)
                        border.SetResourceReference(Border.BackgroundProperty, "ThemeButtonHoverBg");
                    else
                        border.ClearValue(Border.BackgroundProperty);
                }
                AutomationProperties.SetHelpText(row, match ? "Matches the current settings search." : "");
                if (_searchMarkers.TryGetValue(settingId, out TextBlock marker))
                    marker.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void FocusFirstMatch()
        {
            // FirstMatch is null when no search is active or nothing matched, and then focus stays
            // put.
            SettingDescriptor first = _search.FirstMatch;
            if (first == null)
                return;
            if (first.Section != _activeSection)
                ShowSection(first.Section);
            if (!_settingRows.TryGetValue(first.Id, out FrameworkElement row))
                return;
            row.BringIntoView();
            // The row is scrolled into view, and focus goes to its first enabled, focusable
            // control, if it has one.
            FindFocusableDescendant(row)?.Focus();
        }

        private void FocusFirstNavButton()
        {
            foreach (object child in SettingsNavList.Children)
            {
                // Disabled buttons are skipped, such as Project without an open project, and so is
                // the "No settings match" text.
                if (child is Button button && button.IsEnabled)
                {
                    button.Focus();
                    return;
                }
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree. It returns the first control that is focusable,
        /// enabled and not a Label, checking each child before its descendants, or null when none
        /// is found.
        /// </summary>
        private static IInputElement FindFocusableDescendant(DependencyObject root)
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is Control control && control.Focusable && control.IsEnabled && !(control is Label))
                    return control;
                IInputElement nested = FindFocusableDescendant(child);
                if (nested != null)
                    return nested;
            }
            return null;
        }
    }
}
