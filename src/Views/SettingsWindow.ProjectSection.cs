/*
 * Renders the Project page of the settings window, whose values live in the open project rather
 * than in application settings. RenderProjectSection stacks one block per topic, and
 * AddProjectBlock registers each block in _settingRows so the shared search highlight reaches it.
 * Every control that changes the project passes a delegate to ApplyProjectMutation. That method
 * hands the delegate to the project service, reports the outcome, tells the main window which
 * consumers to refresh and, by default, rebuilds the page through ShowSection. After such a
 * rebuild, the indexes and paths that row handlers capture refer to the render that produced them.
 */
using TalnoLor.AppServices;
using TalnoLor.Diagnostics;
using TalnoLor.Project;
using TalnoLor.SettingsModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace TalnoLor
{
    public partial class SettingsWindow
    {
        // --------------------------------------------------- Project section

        private RtlProject CurrentProject => ProjectService?.Project;

        /// <summary>
        /// Hosts every Project-scope block.
        /// </summary>
        private void RenderProjectSection()
        {
            RtlProject project = CurrentProject;
            // Both checks matter: every Build*Block method dereferences the project, and the intro
            // text below reads ProjectService.ProjectFilePath. Without a project the page shows
            // only an explanation and stops here, so no block is built and nothing is registered
            // in _settingRows.
            if (project == null || ProjectService == null)
            {
                SettingsContentHost.Children.Add(new TextBlock
                {
                    Text = "Project settings are stored inside the project file, so they are "
                         + "only available while a project is open. Open or create a project "
                         + "and this page will show its top module, include directories, "
                         + "per-file language overrides, test-file markings and notes.",
                    Style = SettingsStyle("SettingsEmptyStateText"),
                });
                return;
            }

            // Path.GetFileName keeps only the last segment of ProjectFilePath, so the sentence
            // names the project file without its folder.
            SettingsContentHost.Children.Add(new TextBlock
            {
                Text = "These settings are stored in "
                     + System.IO.Path.GetFileName(ProjectService.ProjectFilePath)
                     + " and travel with the project. They are not part of your application "
                     + "settings, and resetting application settings never changes them.",
                Style = SettingsStyle("SettingsIntroText"),
                Margin = new Thickness(0, 0, 0, Metrics.Space16),
            });

            // The call order is the on-screen order of the blocks. Each id passed here becomes a
            // _settingRows key, and ApplySearchHighlight asks SettingsSearchIndex.IsMatch about
            // exactly that key. An id the search index does not know is therefore never
            // highlighted.
            AddProjectBlock("project.topModule", "Top module", BuildTopModuleBlock());
            AddProjectBlock("project.includeDirectories", "Include directories", BuildIncludeDirectoriesBlock());
            AddProjectBlock("project.fileOverrides", "Files", BuildProjectFilesBlock());
            AddProjectBlock("project.notes", "Notes", BuildNotesBlock());

            // Whole-design (and folder / single-file) diagnostic suppressions,
            // separate from the general behaviour toggles.
            AddProjectBlock("project.diagnosticSuppressions", "Diagnostic suppressions",
                BuildDiagnosticSuppressionsBlock());

            // Whole-project behaviour toggles.
            AddProjectBlock("project.refreshAfterChanges", "Automatic refresh",
                BuildRefreshAfterChangesBlock());
            AddProjectBlock("project.workspaceCache", "Fast workspace index",
                BuildWorkspaceCacheBlock());
        }

        /// <summary>
        /// Writes an upper-cased sub-heading, then a bordered container tagged with the setting id,
        /// and stores the container in _settingRows so ApplySearchHighlight can tint it. Project
        /// blocks get no entry in _modifiedMarkers, _searchMarkers or _validationMessages. They
        /// therefore show no marker glyphs, and ShowValidationMessage does nothing for their ids.
        /// </summary>
        private void AddProjectBlock(string settingId, string heading, FrameworkElement block)
        {
            SettingsContentHost.Children.Add(BuildSubHeading(heading));
            Border container = new Border
            {
                Tag = settingId,
                Style = SettingsStyle("SettingsRowContainer"),
                Child = block,
            };
            _settingRows[settingId] = container;
            SettingsContentHost.Children.Add(container);
        }

        // ------------------------------------------------------- top module

        private FrameworkElement BuildTopModuleBlock()
        {
            RtlProject project = CurrentProject;
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "The design's root module. It decides which hierarchy is elaborated and "
                     + "which modules are reported as unused. Applies after re-analysis.",
                Style = SettingsStyle("SettingsIntroText"),
            });

            // A null name is treated as empty, so the "(not set)" label, the warning test and the
            // Clear button all share one Length check.
            string top = project.TopModuleName ?? "";
            TextBlock label = new TextBlock
            {
                Text = top.Length == 0 ? "(not set)" : top,
                Style = SettingsStyle("SettingsRowLabel"),
                Margin = new Thickness(0, 0, Metrics.Space12, 0),
            };

            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(label);

            // The warning shows only when a name is stored but its file cannot be resolved. The
            // stored name is left as it is, which is what the accessible text tells the user.
            if (top.Length > 0 && !TopModuleFileExists(project))
            {
                TextBlock warning = new TextBlock
                {
                    Text = "unresolved - its file is missing",
                    Style = SettingsStyle("SettingsValidationText"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, Metrics.Space12, 0),
                };
                AutomationProperties.SetName(warning,
                    "The stored top module cannot be resolved because its file is missing. It has been kept.");
                actions.Children.Add(warning);
            }

            Button choose = new Button { Style = SharedButton(), Content = "Choose…" };
            AutomationProperties.SetName(choose, "Choose the project's top module");
            // The click handler starts ChooseTopModuleAsync without awaiting it. The method itself
            // waits for the owner's prompt and then rebuilds the page.
            choose.Click += (_, _) => ChooseTopModuleAsync();
            actions.Children.Add(choose);

            if (top.Length > 0)
            {
                Button clear = new Button
                {
                    Style = SharedButton(),
                    Content = "Clear",
                    Margin = new Thickness(Metrics.Space6, 0, 0, 0),
                };
                AutomationProperties.SetName(clear, "Clear the project's top module");
                clear.Click += (_, _) => ApplyProjectMutation("Clear top module", p =>
                {
                    // Returning false when both parts are already null tells the service that
                    // nothing changed.
                    if (p.TopModuleName == null && p.TopModuleFilePath == null)
                        return false;
                    p.TopModuleName = null;
                    p.TopModuleFilePath = null;
                    return true;
                });
                actions.Children.Add(clear);
            }

            panel.Children.Add(actions);
            return panel;
        }

        /// <summary>
        /// True only when a stored top-module path actually resolves to an existing file.
        /// </summary>
        private bool TopModuleFileExists(RtlProject project)
        {
            string stored = project.TopModuleFilePath;
            // A null or empty stored path, or a service with no project directory, counts as
            // unresolved without touching the file system.
            if (stored == null || stored.Length == 0)
                return false;
            string directory = ProjectService?.ProjectDirectory;
            if (directory == null)
                return false;
            try
            {
                // Evaluate turns the stored path, taken relative to the project directory, into an
                // absolute path. A null AbsolutePath, a missing file, or an ArgumentException
                // raised during evaluation all yield false. The block then shows the warning
                // rather than failing the render.
                var decision = ProjectSourceAccess.Evaluate(directory, stored);
                return decision.AbsolutePath != null && File.Exists(decision.AbsolutePath);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Lets the main window run its top-module prompt, then rebuilds this page so the new name
        /// shows. With no owner nothing happens. If the settings window is no longer loaded by the
        /// time the prompt returns, the rebuild is skipped.
        /// </summary>
        private async Task ChooseTopModuleAsync()
        {
            MainWindow owner = OwnerMainWindow();
            if (owner == null)
                return;
            await owner.PromptForTopModuleFromSettings();
            if (!IsLoaded)
                return;
            ShowSection(SettingsSection.Project);
        }

        // ------------------------------------------- include directories

        private FrameworkElement BuildIncludeDirectoriesBlock()
        {
            RtlProject project = CurrentProject;
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Extra folders searched by `include, in list order, after the including "
                     + "file's own folder and before the project folder; the first match wins. A "
                     + "folder inside or beside the project is stored relative to it so the "
                     + "project stays portable. A folder that is missing is marked but never "
                     + "removed. Applies after re-analysis.",
                Style = SettingsStyle("SettingsIntroText"),
            });

            StackPanel list = new StackPanel();
            list.Margin = new Thickness(0, 0, 0, Metrics.Space8);
            // Describe yields one entry per stored directory in list order, each with StoredPath,
            // AbsolutePath, Exists and AccessibleDescription. Row i therefore maps to
            // IncludeDirectories[i], which the Move and RemoveAt handlers below depend on.
            IReadOnlyList<ProjectIncludeDirectory> entries = ProjectIncludeDirectoryService.Describe(
                project.IncludeDirectories, ProjectService?.ProjectDirectory);
            if (entries.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = "No include directories.",
                    Style = SettingsStyle("SettingsEmptyStateText"),
                });
            }
            for (int i = 0; i < entries.Count; i++)
            {
                ProjectIncludeDirectory entry = entries[i];
                StackPanel row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, Metrics.Space2),
                };

                TextBlock text = new TextBlock
                {
                    Text = entry.StoredPath,
                    Style = SettingsStyle("SettingsValueText"),
                    FontFamily = Typography.CodeFont,
                    Width = 340,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = entry.AbsolutePath ?? entry.StoredPath,
                };
                AutomationProperties.SetName(text, entry.AccessibleDescription);
                row.Children.Add(text);

                if (!entry.Exists)
                {
                    row.Children.Add(new TextBlock
                    {
                        Text = "missing",
                        Style = SettingsStyle("SettingsValidationText"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(Metrics.Space6, 0, Metrics.Space6, 0),
                    });
                }

                // Copied into a per-iteration local because a for loop shares one variable across
                // iterations; capturing i directly would give every handler the final count.
                int index = i;
                row.Children.Add(SmallButton("Edit", "Edit include directory " + entry.StoredPath, () =>
                {
                    // The owner edits the entry at the captured index. The page is rebuilt
                    // afterwards, even when there is no owner.
                    OwnerMainWindow()?.EditIncludeDirectoryFromSettings(index);
                    ShowSection(SettingsSection.Project);
                }));
                // Move receives the live list, the captured index and a delta of -1. Its bool
                // result is passed straight back as the "changed" answer, and
                // includeDirectoriesChanged makes the owner reload include directories after a
                // saved move.
                Button up = SmallButton("Up", "Move include directory " + entry.StoredPath + " up", () =>
                    ApplyProjectMutation("Move include directory", p =>
                        ProjectIncludeDirectoryService.Move(p.IncludeDirectories, index, -1),
                        affectsProjectModel: true, includeDirectoriesChanged: true));
                // Up is disabled on the first row and Down on the last. With three entries, for
                // example, rows 1 and 2 can move up and rows 0 and 1 can move down.
                up.IsEnabled = i > 0;
                row.Children.Add(up);
                Button down = SmallButton("Down", "Move include directory " + entry.StoredPath + " down", () =>
                    ApplyProjectMutation("Move include directory", p =>
                        ProjectIncludeDirectoryService.Move(p.IncludeDirectories, index, 1),
                        affectsProjectModel: true, includeDirectoriesChanged: true));
                down.IsEnabled = i < entries.Count - 1;
                row.Children.Add(down);
                row.Children.Add(SmallButton("Remove", "Remove include directory " + entry.StoredPath,
                    () => ApplyProjectMutation("Remove include directory", p =>
                    {
                        // Guards against the list having shrunk since this row was rendered. An
                        // out-of-range index reports no change instead of throwing.
                        if (index >= p.IncludeDirectories.Count)
                            return false;
                        p.IncludeDirectories.RemoveAt(index);
                        return true;
                    }, affectsProjectModel: true, includeDirectoriesChanged: true)));

                list.Children.Add(row);
            }

            panel.Children.Add(list);
            panel.Children.Add(SmallButton("Add…", "Add an include directory", AddDirectory));
            return panel;
        }

        /// <summary>
        /// Leaves the folder choice to the main window, then rebuilds the page so a new entry
        /// appears. With no owner nothing is added, but the page is still rebuilt.
        /// </summary>
        private void AddDirectory()
        {
            OwnerMainWindow()?.AddIncludeDirectoryFromSettings();
            ShowSection(SettingsSection.Project);
        }

        // ------------------------------------------------------ file overrides

        private FrameworkElement BuildProjectFilesBlock()
        {
            RtlProject project = CurrentProject;
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Files are listed in HDL source order: the first declaration of a "
                     + "duplicated module is the one the project uses, and the first file that "
                     + "includes a shared header gives it its context. Each Verilog/"
                     + "SystemVerilog file is its own compilation unit unless it is an include "
                     + "fragment, which is analyzed inside each source that includes it. A "
                     + "language override forces which parser reads a file. Changes apply after "
                     + "re-analysis.",
                Style = SettingsStyle("SettingsIntroText"),
            });

            // An empty file list shows only the message and builds no scroller.
            if (project.RtlFiles.Count == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "The project has no files.",
                    Style = SettingsStyle("SettingsEmptyStateText"),
                });
                return panel;
            }

            // The list scrolls inside a box capped at 260 units tall. Horizontal scrolling is off,
            // so long paths are cut by the name column's ellipsis instead of widening the page.
            ScrollViewer scroller = new ScrollViewer
            {
                MaxHeight = 260,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            StackPanel rows = new StackPanel();
            for (int index = 0; index < project.RtlFiles.Count; index++)
            {
                RtlProjectFile file = project.RtlFiles[index];
                // The stored path is the row's identity for the language, test and compilation
                // handlers, which find their file again by comparing it case-insensitively. The
                // order buttons use the captured index instead.
                string storedPath = file.FilePath;

                Grid row = new Grid { Margin = new Thickness(0, 0, 0, Metrics.Space4) };
                // Column 0 takes the remaining width for the path. The fixed 150 column holds the
                // language box, and the three Auto columns hold the test checkbox, the compilation
                // box and the order buttons.
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                TextBlock name = new TextBlock
                {
                    Text = storedPath,
                    Style = SettingsStyle("SettingsValueText"),
                    FontFamily = Typography.CodeFont,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = DescribeFileRole(storedPath),
                };
                AutomationProperties.SetName(name, storedPath + ", " + DescribeFileRole(storedPath));
                Grid.SetColumn(name, 0);
                row.Children.Add(name);

                ComboBox language = new ComboBox
                {
                    Width = 140,
                    FontSize = Typography.Body,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                language.Items.Add(new ComboBoxItem { Content = "From extension", Tag = (RtlLanguage?)null });
                // The extension-derived language decides which overrides are offered. A Verilog or
                // SystemVerilog file may be forced to either of those two, a VHDL file only to
                // VHDL, and any other file gets an empty list, leaving only "From extension".
                RtlLanguage[] choices = RtlProjectFilePolicy.GetLanguage(RtlProjectFilePolicy.ClassifyFile(storedPath)) switch
                {
                    RtlLanguage.Verilog or RtlLanguage.SystemVerilog
                        => new[] { RtlLanguage.Verilog, RtlLanguage.SystemVerilog },
                    RtlLanguage.Vhdl => new[] { RtlLanguage.Vhdl },
                    _ => Array.Empty<RtlLanguage>(),
                };
                foreach (RtlLanguage choice in choices)
                    language.Items.Add(new ComboBoxItem { Content = choice.ToString(), Tag = (RtlLanguage?)choice });
                // Equals compares the boxed Tag with file.Language, so a null override matches the
                // "From extension" item because both are null. A stored override that is not among
                // the choices, such as VHDL on a Verilog file, finds no item and shows item 0.
                language.SelectedItem = language.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(i => Equals(i.Tag, file.Language)) ?? language.Items[0];
                if (choices.Length == 0)
                {
                    language.IsEnabled = false;
                    language.ToolTip = "This file is not an HDL source, so it has no language to override.";
                    // ToolTipService.SetShowOnDisabled is needed because WPF shows no tooltip on a
                    // disabled control by default.
                    ToolTipService.SetShowOnDisabled(language, true);
                }
                AutomationProperties.SetName(language, "Language override for " + storedPath);
                language.SelectionChanged += (_, _) =>
                {
                    // Selection changes made while a render holds _initializing are ignored, so
                    // only a user's choice reaches the project.
                    if (_initializing)
                        return;
                    if (!(language.SelectedItem is ComboBoxItem selected))
                        return;
                    // The Tag is a boxed RtlLanguage or null. "as RtlLanguage?" yields null for
                    // "From extension", which stores no override.
                    RtlLanguage? chosen = selected.Tag as RtlLanguage?;
                    // Uses the defaults: the page is rebuilt, and a saved change invalidates the
                    // hierarchy. No include or compilation notification is sent.
                    ApplyProjectMutation("Set language override", p =>
                    {
                        RtlProjectFile match = p.RtlFiles.FirstOrDefault(f =>
                            string.Equals(f.FilePath, storedPath, StringComparison.OrdinalIgnoreCase));
                        if (match == null || match.Language == chosen)
                            return false;
                        match.Language = chosen;
                        return true;
                    });
                };
                Grid.SetColumn(language, 1);
                row.Children.Add(language);

                CheckBox test = new CheckBox
                {
                    Content = "Test file",
                    FontSize = Typography.Body,
                    Margin = new Thickness(Metrics.Space8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    IsChecked = RtlProjectTestFileClassifier.IsTestFile(file, storedPath, DeclaredModulesFor(storedPath)),
                };
                AutomationProperties.SetName(test, "Treat " + storedPath + " as a test file");
                test.Click += (_, _) =>
                {
                    if (_initializing)
                        return;
                    // WPF raises Click after the checkbox has toggled itself, so IsChecked already
                    // holds the user's new value.
                    bool marked = test.IsChecked == true;
                    ApplyProjectMutation("Set test-file marking", p =>
                    {
                        RtlProjectFile match = p.RtlFiles.FirstOrDefault(f =>
                            string.Equals(f.FilePath, storedPath, StringComparison.OrdinalIgnoreCase));
                        // When a file gets the test marking, its stored
                        // compatibility flag is cleared.
                        bool clearsSupport = marked && match != null && match.IsSupportedFile;
                        // Example: a file stored with IsTestFile true and IsSupportedFile true is
                        // ticked again. IsTestFile equals marked, but clearsSupport is true, so
                        // the mutation still runs and only clears the compatibility flag. An unset
                        // IsTestFile equals neither true nor false, so the first click always
                        // stores an explicit value.
                        if (match == null
                            || match.IsTestFile == marked && !clearsSupport)
                            return false;
                        match.IsTestFile = marked;
                        if (clearsSupport)
                            match.IsSupportedFile = false;
                        return true;
                    });
                };
                Grid.SetColumn(test, 2);
                row.Children.Add(test);

                RtlProjectFileRole role = RtlProjectFilePolicy.ClassifyFile(storedPath);
                // Only analyzable sources that are neither VHDL nor of an include-only fragment
                // role can take a compilation override. For everything else the box is disabled
                // and the tooltip explains why.
                bool compilationApplies = RtlProjectFilePolicy.IsAnalyzableHdlSource(storedPath)
                    && role != RtlProjectFileRole.VhdlSource
                    && !RtlProjectFilePolicy.IsIncludeOnlyFragmentRole(role);
                ComboBox compilation = new ComboBox
                {
                    Width = 150,
                    FontSize = Typography.Body,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(Metrics.Space8, 0, 0, 0),
                    IsEnabled = compilationApplies,
                };
                // Headers default to fragment treatment, so the Auto entry states what Auto means
                // for this file. A Verilog or SystemVerilog header reads "Auto (include
                // fragment)", and every other file reads "Auto (standalone)".
                bool isFragmentFile = role == RtlProjectFileRole.VerilogHeader
                    || role == RtlProjectFileRole.SystemVerilogHeader;
                compilation.Items.Add(new ComboBoxItem
                {
                    Content = isFragmentFile ? "Auto (include fragment)" : "Auto (standalone)",
                    Tag = (RtlCompilationRole?)null,
                });
                compilation.Items.Add(new ComboBoxItem
                {
                    Content = "Standalone source",
                    Tag = (RtlCompilationRole?)RtlCompilationRole.Standalone,
                });
                compilation.Items.Add(new ComboBoxItem
                {
                    Content = "Include fragment",
                    Tag = (RtlCompilationRole?)RtlCompilationRole.IncludeFragment,
                });
                // Item positions are fixed: 0 is Auto (no override), 1 is Standalone and 2 is
                // IncludeFragment. Any other stored value displays as Auto.
                compilation.SelectedIndex = file.CompilationRoleOverride switch
                {
                    RtlCompilationRole.Standalone => 1,
                    RtlCompilationRole.IncludeFragment => 2,
                    _ => 0,
                };
                compilation.ToolTip = compilationApplies
                    ? "How this file is compiled: as its own compilation unit, or as include "
                      + "material analyzed inside each source that includes it."
                    : "The compilation role applies to Verilog and SystemVerilog files; a task "
                      + "file is always include material.";
                AutomationProperties.SetName(compilation, "Compilation role for " + storedPath);
                compilation.SelectionChanged += (_, _) =>
                {
                    if (_initializing)
                        return;
                    if (!(compilation.SelectedItem is ComboBoxItem selected))
                        return;
                    RtlCompilationRole? chosen = selected.Tag as RtlCompilationRole?;
                    // compilationUnitsChanged makes ApplyProjectMutation call the owner's
                    // NotifyCompilationUnitsChanged after a saved change, on top of the hierarchy
                    // refresh that the default affectsProjectModel brings.
                    ApplyProjectMutation("Set compilation role", p =>
                    {
                        RtlProjectFile match = p.RtlFiles.FirstOrDefault(f =>
                            string.Equals(f.FilePath, storedPath, StringComparison.OrdinalIgnoreCase));
                        if (match == null || match.CompilationRoleOverride == chosen)
                            return false;
                        match.CompilationRoleOverride = chosen;
                        return true;
                    }, affectsProjectModel: true, compilationUnitsChanged: true);
                };
                Grid.SetColumn(compilation, 3);
                row.Children.Add(compilation);

                // Per-iteration copy of the loop index for the order buttons, for the same reason
                // as in the include directory rows.
                int fileIndex = index;
                StackPanel order = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Button up = SmallButton("Up",
                    "Move " + storedPath + " up in source order",
                    () => ApplyProjectMutation("Move file in source order",
                        p => ProjectListOrder.Move(p.RtlFiles, fileIndex, -1),
                        affectsProjectModel: true, compilationUnitsChanged: true));
                up.IsEnabled = fileIndex > 0;
                order.Children.Add(up);
                Button down = SmallButton("Down",
                    "Move " + storedPath + " down in source order",
                    () => ApplyProjectMutation("Move file in source order",
                        p => ProjectListOrder.Move(p.RtlFiles, fileIndex, 1),
                        affectsProjectModel: true, compilationUnitsChanged: true));
                // Down is disabled on the last file. With five files, for example, only indexes 0
                // to 3 can move down.
                down.IsEnabled = fileIndex < project.RtlFiles.Count - 1;
                order.Children.Add(down);
                Grid.SetColumn(order, 4);
                row.Children.Add(order);

                rows.Children.Add(row);
            }

            scroller.Content = rows;
            panel.Children.Add(scroller);
            return panel;
        }

        /// <summary>
        /// Feeds the name column's tooltip and accessible name. An ArgumentException while
        /// classifying a stored path becomes "role: unknown", so a single entry cannot stop the
        /// list from rendering.
        /// </summary>
        private static string DescribeFileRole(string storedPath)
        {
            try
            {
                return "role: " + RtlProjectFilePolicy.ClassifyFile(storedPath);
            }
            catch (ArgumentException)
            {
                return "role: unknown";
            }
        }

        // ------------------------------------ behaviour toggles

        private FrameworkElement BuildRefreshAfterChangesBlock()
        {
            RtlProject project = CurrentProject;
            StackPanel panel = new StackPanel();
            bool isDefault = project.RefreshAfterChanges == null;
            // A project value of null means the project follows the application. The box then
            // shows the owner's EffectiveRefreshAfterChanges, and is unticked when there is no
            // owner. Example: project null and application true gives a ticked box plus the
            // "follows" sentence; project false gives an unticked box whatever the application
            // says.
            bool enabled = project.RefreshAfterChanges ?? OwnerMainWindow()?.EffectiveRefreshAfterChanges == true;
            panel.Children.Add(new TextBlock
            {
                Text = "Reconstructs the project hierarchy in the background after a project "
                     + "file is saved, added, removed, renamed or deleted, or a project setting "
                     + "changes. Off: the change is saved and the Refresh icon turns "
                     + "orange until you refresh by hand."
                     + (isDefault ? " This project has not set it and follows the application's "
                                    + "value." : ""),
                Style = SettingsStyle("SettingsIntroText"),
            });

            CheckBox box = new CheckBox
            {
                Content = "Enabled",
                FontSize = Typography.BodyLarge,
                IsChecked = enabled,
            };
            AutomationProperties.SetName(box, "Automatically refresh project after changes");
            AutomationProperties.SetHelpText(box,
                "Reconstructs the project hierarchy in the background after each change. "
                + "Stored in the project file.");
            box.Click += (_, _) =>
            {
                if (_initializing)
                    return;
                bool value = box.IsChecked == true;
                // Clicking stores an explicit true or false, so the project stops following the
                // application value. On this page only ResetAllProjectSettings puts null back.
                // affectsProjectModel false means a saved change only refreshes the dirty
                // indicators and does not rebuild the hierarchy.
                ApplyProjectMutation("Set automatic refresh", p =>
                {
                    if (p.RefreshAfterChanges == value)
                        return false;
                    p.RefreshAfterChanges = value;
                    return true;
                }, affectsProjectModel: false);
            };
            panel.Children.Add(box);

            return panel;
        }

        private FrameworkElement BuildWorkspaceCacheBlock()
        {
            RtlProject project = CurrentProject;
            StackPanel panel = new StackPanel();
            bool isDefault = project.UseWorkspaceCache == null;
            // "!= false" reads null as on: null and true both tick the box, and only an explicit
            // false leaves it unticked.
            bool enabled = project.UseWorkspaceCache != false;
            panel.Children.Add(new TextBlock
            {
                Text = "Builds the Project panel's hierarchy from a per-file declaration index "
                     + "kept in a cache on this computer, so an unchanged file is not parsed "
                     + "again and the project opens from the cache while its files are verified "
                     + "in the background. Off: every refresh parses and fully checks every "
                     + "member, still in the background."
                     + (isDefault ? " This project has not set it and uses the default, which is on." : ""),
                Style = SettingsStyle("SettingsIntroText"),
            });

            CheckBox box = new CheckBox
            {
                Content = "Enabled",
                FontSize = Typography.BodyLarge,
                IsChecked = enabled,
            };
            AutomationProperties.SetName(box, "Fast workspace index");
            AutomationProperties.SetHelpText(box,
                "Builds the project hierarchy from a cached per-file declaration index. Stored "
                + "in the project file.");
            box.Click += (_, _) =>
            {
                if (_initializing)
                    return;
                bool value = box.IsChecked == true;
                // Uses the default affectsProjectModel, so a saved change also invalidates the
                // hierarchy and refreshes the Project panel.
                ApplyProjectMutation("Set fast workspace index", p =>
                {
                    if (p.UseWorkspaceCache == value)
                        return false;
                    p.UseWorkspaceCache = value;
                    return true;
                });
            };
            panel.Children.Add(box);

            // Clearing is per project: it names this project's own cached index.
            Button clear = new Button
            {
                Style = SharedButton(),
                Content = "Clear workspace cache",
                Margin = new Thickness(0, Metrics.Space6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            AutomationProperties.SetName(clear, "Clear this project's workspace cache");
            AutomationProperties.SetHelpText(clear,
                "Removes the cached declaration index for this project. The next refresh "
                + "rebuilds it from the files.");
            // The clear button is not a project mutation. It calls the owner directly, changes
            // nothing in the project file and does not rebuild the page.
            clear.Click += (_, _) => OwnerMainWindow()?.ClearWorkspaceCache();
            panel.Children.Add(clear);

            return panel;
        }

        // ---------------------------------------------------------------- notes

        private FrameworkElement BuildNotesBlock()
        {
            RtlProject project = CurrentProject;
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Free-text notes stored in the project file, up to 64 KB. Line breaks are kept exactly as "
                     + "typed. Notes are never executed, resolved as a path or interpreted in any way.",
                Style = SettingsStyle("SettingsIntroText"),
            });

            TextBox box = new TextBox
            {
                Text = project.Notes ?? "",
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Height = 130,
                MaxWidth = SettingsContentMeasure,
                HorizontalAlignment = HorizontalAlignment.Left,
                FontSize = Typography.BodyLarge,
            };
            AutomationProperties.SetName(box, "Project notes");

            TextBlock message = new TextBlock
            {
                Style = SettingsStyle("SettingsValidationText"),
                Visibility = Visibility.Collapsed,
            };
            // Notes commit only on focus loss. Text past the 65536 limit given to ValidateLength
            // shows the message and writes nothing; the typed text stays in the box so it can be
            // shortened.
            box.LostFocus += (_, _) =>
            {
                if (_initializing)
                    return;
                SettingsValidationError error = SettingsValidationService.ValidateLength(
                    "project.notes", box.Text, 65536);
                if (error != null)
                {
                    message.Text = error.Message;
                    message.Visibility = Visibility.Visible;
                    return;
                }
                message.Visibility = Visibility.Collapsed;
                string text = box.Text;
                ApplyProjectMutation("Edit project notes", p =>
                {
                    // An empty box is stored as null. The ordinal compare counts any change in
                    // case or line breaks as an edit. rerender false keeps this box, its caret and
                    // the message in place, instead of rebuilding the page on every focus loss.
                    string normalized = text.Length == 0 ? null : text;
                    if (string.Equals(p.Notes, normalized, StringComparison.Ordinal))
                        return false;
                    p.Notes = normalized;
                    return true;
                }, rerender: false, affectsProjectModel: false);
            };
            panel.Children.Add(box);
            panel.Children.Add(message);
            return panel;
        }

        private FrameworkElement BuildDiagnosticSuppressionsBlock()
        {
            RtlProject project = CurrentProject;
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Rules hidden for the whole project, a folder (including every folder "
                     + "under it) or one file. Suppression only hides diagnostics: analysis "
                     + "still runs and nothing about the design changes. A file rule wins over "
                     + "a folder rule, and a folder rule over a project rule. Add them from a "
                     + "diagnostic's menu in the Problems panel.",
                Style = SettingsStyle("SettingsIntroText"),
            });

            StackPanel rules = new StackPanel();
            rules.Margin = new Thickness(0, 0, 0, Metrics.Space8);
            // Describe flattens the project's project-wide, folder and file rules into display
            // entries. An empty result shows the placeholder text, and the loop below then adds
            // nothing.
            IReadOnlyList<DiagnosticSuppressionEntry> entries = DiagnosticSuppressionSummary.Describe(project);
            if (entries.Count == 0)
            {
                rules.Children.Add(new TextBlock
                {
                    Text = "No rule suppressions.",
                    Style = SettingsStyle("SettingsEmptyStateText"),
                });
            }
            foreach (DiagnosticSuppressionEntry entry in entries)
            {
                StackPanel row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, Metrics.Space2),
                };
                TextBlock line = new TextBlock
                {
                    Text = $"{entry.ScopeWord}  {entry.RuleId}  {entry.Target}",
                    Style = SettingsStyle("SettingsValueText"),
                    FontFamily = Typography.CodeFont,
                    Width = 340,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = string.IsNullOrEmpty(entry.RuleTitle)
                        ? entry.RuleId : entry.RuleId + ": " + entry.RuleTitle,
                };
                AutomationProperties.SetName(line, entry.AccessibleDescription);
                row.Children.Add(line);
                // The remove handler needs the entry's Scope, RuleId and StoredPath to find the
                // same rule in the project again.
                DiagnosticSuppressionEntry captured = entry;
                row.Children.Add(SmallButton(
                    "Remove",
                    ("Remove " + entry.AccessibleDescription).Replace("_", "__"),
                    () => ApplyProjectMutation(
                        "Remove diagnostic suppression",
                        p => DiagnosticSuppressionService.RemoveSuppressionRule(
                            p, captured.Scope, captured.RuleId, captured.StoredPath),
                        affectsProjectModel: false,
                        suppressionsChanged: true)));
                rules.Children.Add(row);
            }
            panel.Children.Add(rules);

            // Individually suppressed diagnostics are only counted here and are not listed. For
            // example, 1 reads "1 individually suppressed diagnostic;" and 3 reads "3 individually
            // suppressed diagnostics;".
            int individual = DiagnosticSuppressionSummary.IndividualCount(project);
            panel.Children.Add(new TextBlock
            {
                Text = individual == 0
                    ? "No individually suppressed diagnostics."
                    : $"{individual} individually suppressed diagnostic{(individual == 1 ? "" : "s")}; "
                      + "review and restore them in the Problems panel's Ignored tab.",
                Style = SettingsStyle("SettingsIntroText"),
            });
            return panel;
        }

        // ------------------------------------------------ project mutations

        /// <summary>
        /// Runs one model mutation through the project service, then reports and
        /// refreshes. A failure is shown to the user rather than swallowed.
        /// </summary>
        private void ApplyProjectMutation(string operation,
            Func<RtlProject, bool> mutate, bool rerender = true,
            bool affectsProjectModel = true, bool includeDirectoriesChanged = false,
            bool compilationUnitsChanged = false, bool suppressionsChanged = false)
        {
            // A missing service or closed project ends the call silently, before any rebuild.
            RtlProjectService service = ProjectService;
            if (service == null || !service.IsProjectOpen)
                return;

            // Mutate runs the delegate on the project. The result separates failure, success that
            // wrote the file (SuccessDiskChanged), and any other success, after which nothing is
            // announced or notified.
            ProjectMutationResult result = service.Mutate(operation, mutate);
            if (!result.Succeeded)
            {
                RtlMessageBox.Show(this, result.BuildUserMessage(), operation,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (result.Outcome == ProjectMutationOutcome.SuccessDiskChanged)
            {
                OwnerMainWindow()?.ShowToolbarStatus(operation + ": saved to the project.");
                // These changes write no source file, so the watcher stays
                // silent; each refreshes its own consumer.
                if (includeDirectoriesChanged)
                    OwnerMainWindow()?.NotifyIncludeDirectoriesChanged();
                if (compilationUnitsChanged)
                    OwnerMainWindow()?.NotifyCompilationUnitsChanged();
                if (suppressionsChanged)
                    OwnerMainWindow()?.OnSuppressionsChangedFromSettings();
                // Changes that alter the design invalidate the hierarchy and refresh the Project
                // panel; all others only refresh the dirty indicators.
                if (affectsProjectModel)
                {
                    OwnerMainWindow()?.InvalidateProjectHierarchy();
                    OwnerMainWindow()?.RefreshProjectPanelUI();
                }
                else
                {
                    OwnerMainWindow()?.UpdateProjectDirtyIndicators();
                }
            }

            // The page is rebuilt after a failure too, so controls the user just changed go back
            // to what the project actually holds.
            if (rerender)
                ShowSection(SettingsSection.Project);
        }

        /// <summary>
        /// Compact row button. Its visible text is a single word, so the accessible name carries
        /// the whole action, including the entry it acts on.
        /// </summary>
        private Button SmallButton(string content, string accessibleName, System.Action onClick)
        {
            Button button = new Button
            {
                Style = SharedButton(),
                Content = content,
                Padding = new Thickness(Metrics.Space8, Metrics.Space2, Metrics.Space8, Metrics.Space2),
                Margin = new Thickness(Metrics.Space6, 0, 0, 0),
                FontSize = Typography.Body,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            AutomationProperties.SetName(button, accessibleName);
            button.Click += (_, _) => onClick();
            return button;
        }

        /// <summary>Project settings reset through the Project scope only.</summary>
        private void ResetProjectSection()
        {
            // Both reset buttons on the Project page therefore run the same full reset with the
            // same confirmation.
            ResetAllProjectSettings();
        }

        private void ResetAllProjectSettings()
        {
            RtlProjectService service = ProjectService;
            if (service == null || !service.IsProjectOpen)
                return;
            // No is the default answer, and the dialog is marked as a destructive confirmation.
            bool confirmed = RtlMessageBox.Show(this,
                SettingsResetCoordinator.BuildResetAllConfirmation(SettingsScope.Project),
                "Reset All Project Settings", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No, RtlDialogKind.DestructiveConfirmation)
                == MessageBoxResult.Yes;
            if (!confirmed)
                return;
            // Measured before the mutation clears the values, because afterwards both would read
            // as unchanged. With a null project, the lifted comparison gives false for
            // directoriesChanged.
            bool directoriesChanged = CurrentProject?.IncludeDirectories.Count > 0;
            bool rolesChanged = CurrentProject?.RtlFiles.Any(f => f.CompilationRole != null) == true;
            ApplyProjectMutation("Reset project settings", p =>
            {
                bool changed = false;
                if (p.TopModuleName != null || p.TopModuleFilePath != null)
                {
                    p.TopModuleName = null;
                    p.TopModuleFilePath = null;
                    changed = true;
                }
                if (p.IncludeDirectories.Count > 0)
                {
                    p.IncludeDirectories.Clear();
                    changed = true;
                }
                if (p.Notes != null)
                {
                    p.Notes = null;
                    changed = true;
                }
                // The two behaviour toggles revert to following the default:
                // null, not true.
                if (p.RefreshAfterChanges != null)
                {
                    p.RefreshAfterChanges = null;
                    changed = true;
                }
                if (p.UseWorkspaceCache != null)
                {
                    p.UseWorkspaceCache = null;
                    changed = true;
                }
                // Per-file overrides are cleared in every file record, but the file list and its
                // order are kept.
                foreach (RtlProjectFile file in p.RtlFiles)
                {
                    if (file.Language != null)
                    {
                        file.Language = null;
                        changed = true;
                    }
                    if (file.IsTestFile != null)
                    {
                        file.IsTestFile = null;
                        changed = true;
                    }
                    // The stored compatibility flag is cleared too.
                    if (file.IsSupportedFile)
                    {
                        file.IsSupportedFile = false;
                        changed = true;
                    }
                    if (file.CompilationRole != null)
                    {
                        file.CompilationRole = null;
                        changed = true;
                    }
                }
                // False when every value was already at its default, so resetting an untouched
                // project reports no change and writes nothing. The call keeps the default
                // rerender and affectsProjectModel.
                return changed;
            }, includeDirectoriesChanged: directoriesChanged, compilationUnitsChanged: rolesChanged);
        }
    }
}
