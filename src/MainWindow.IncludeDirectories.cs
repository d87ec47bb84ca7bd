using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ICSharpCode.AvalonEdit.Highlighting;
using TalnoLor.Analysis;
using TalnoLor.ConsoleModel;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.Import;
using TalnoLor.Logging;
using TalnoLor.Project;
using TalnoLor.WorkspaceCache;

namespace TalnoLor
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Builds the project browser's include-search-path sub-node for one
        /// <see cref="TalnoLor.Project.ProjectIncludeDirectory"/> row. The label is
        /// as typed plus any marks/suffixes, so a broken entry is visible rather than
        /// silently hidden; the tooltip says whether the row cannot be used, resolves to an
        /// existing directory, or does not exist.
        /// </summary>
        private TreeViewItem BuildIncludeDirectoryTreeViewItem(
            TalnoLor.Project.ProjectIncludeDirectory directory)
        {
            // Marked, not hidden: the entry stays visible so the user can find it on disk
            // and fix it, but the mark and tooltip both say why it is not being searched.
            var label = $"{(directory.IsUsable && directory.Exists ? "" : "⚠ ")}{directory.DisplayLabel}{directory.StatusSuffix}";
            // A Problem takes precedence over existence. An unusable entry shows its stored text,
            // because it has no absolute path to show.
            var item = new TreeViewItem
            {
                Header = label,
                Tag = directory,
                ToolTip = directory.Problem != null
                    ? $"{directory.StoredPath}\nThis entry cannot be used: {directory.Problem}\nRight-click to edit or remove it."
                    : $"{directory.AbsolutePath}"
                      + (directory.Exists
                          ? "\nSearched when resolving `include: after the including file's own folder,"
                            + " in list order, before the project folder."
                          : "\nThis directory does not exist, so nothing in it can be found."
                            + " It is kept rather than dropped, because a broken include path is"
                            + " configuration to fix.")
            };
            // The colour precedence matches the tooltip: unusable is an error, missing is a
            // warning, and otherwise the text is muted. Resource references keep the colour in
            // step with theme changes.
            item.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
                !directory.IsUsable
                    ? "ThemeErrorTextBrush"
                    : (!directory.Exists ? "ThemeWarningStrongBrush" : "ThemeMutedTextBrush"));
            // Screen readers get the descriptive text rather than the header, which starts with a
            // glyph mark.
            System.Windows.Automation.AutomationProperties.SetName(item,
                directory.AccessibleDescription);
            return item;
        }

        private void ShowIncludeDirectoryContextMenu(TreeViewItem item,
            TalnoLor.Project.ProjectIncludeDirectory directory)
        {
            // The menu is built each time it opens, so the enabled states reflect the list as it
            // is now.
            var menu = new System.Windows.Controls.ContextMenu
            {
                PlacementTarget = item,
                Items =
                {
                    CreateMenuItem("_Edit...", () => ProjectIncludeCtx_Edit(directory)),
                    CreateMenuItem("_Remove",
                        () => ProjectIncludeCtx_Remove(directory)),
                }
            };
            // IndexOf gives -1 when the entry is no longer in the list. Then both move items are
            // disabled: Up needs index > 0, and Down needs index >= 0. With 3 entries, index 2
            // allows Up only and index 0 allows Down only.
            var index = ProjectService.Project!.IncludeDirectories.IndexOf(directory.StoredPath);
            var count = ProjectService.Project.IncludeDirectories.Count;
            menu.Items.Add(CreateMenuItem("Move _Up",
                () => ProjectIncludeCtx_Move(directory, -1), index > 0));
            menu.Items.Add(CreateMenuItem("Move _Down",
                () => ProjectIncludeCtx_Move(directory, +1), index >= 0 && index < count - 1));
            menu.Items.Add(CreateMenuSeparator());
            menu.Items.Add(CreateMenuItem("Add _Include Directory...",
                () => ProjectIncludeCtx_Add()));
            menu.Items.Add(CreateMenuItem("Open Folder _Location",
                () => ProjectIncludeCtx_OpenLocation(directory), directory.IsUsable && directory.Exists));
            // Opening sets the menu at PlacementTarget; no right-click event routing is involved.
            menu.IsOpen = true;
        }

        private void ProjectIncludeCtx_Add()
        {
            if (!ProjectService.IsProjectOpen) return;
            var projectDir = ProjectService.ProjectDirectory;
            if (projectDir == null) return;
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Select an include directory",
                InitialDirectory = projectDir
            };
            // ShowDialog returns bool?; only an explicit true means a folder was chosen.
            if (dlg.ShowDialog() != true) return;

            // Stored project-relative when the picked folder lies inside the project folder, so
            // the project stays portable. Typed-in paths take the same rule on the way in.
            var stored = TalnoLor.Project.ProjectIncludeDirectoryService.ToStoredPath(projectDir, dlg.FolderName);
            AddIncludeDirectory(stored);
        }

        private void ProjectIncludeCtx_Edit(
            TalnoLor.Project.ProjectIncludeDirectory directory)
        {
            if (!ProjectService.IsProjectOpen) return;
            var projectDir = ProjectService.ProjectDirectory;
            if (projectDir == null) return;
            var edited = ShowIncludeDirectoryDialog("Edit Include Directory",
                "Directory path (relative to the project folder, or a full path):",
                directory.StoredPath);
            if (edited == null) return;  // cancelled
            // Trimming before the comparison means adding only surrounding whitespace counts as no
            // change.
            edited = edited.Trim();
            if (string.Equals(edited, directory.StoredPath, StringComparison.Ordinal)) return;

            // Validate against the *other* entries, so saving an unchanged duplicate-free entry
            // is fine and a rename onto an existing entry is refused.
            var others = ProjectService.Project!.IncludeDirectories
                .Where(d => !string.Equals(d, directory.StoredPath, StringComparison.Ordinal))
                .ToList();
            var validationError =
                TalnoLor.Project.ProjectIncludeDirectoryService.ValidateForAdd(edited, projectDir,
                    others);
            if (validationError != null)
            {
                RtlMessageBox.Show(this, validationError, "Include Directory", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            // Normalising can turn a differently typed path into text equal to the current entry.
            // The second comparison below catches that, so no mutation is made that changes
            // nothing.
            edited = TalnoLor.Project.ProjectIncludeDirectoryService.NormalizeTyped(projectDir, edited);
            if (string.Equals(edited, directory.StoredPath, StringComparison.Ordinal)) return;

            var original = directory.StoredPath;
            var result = ProjectService.Mutate("Edit Include Directory", p =>
            {
                // The entry is looked up by its stored text inside the mutation, against the
                // project as it is now, rather than by the position it had when the menu opened.
                var position = p.IncludeDirectories.IndexOf(original);
                if (position < 0) return false;  // something else removed it meanwhile
                p.IncludeDirectories[position] = edited;
                return true;
            }, prompt: ProjectConflictPrompt);
            if (!ReportProjectMutation(result)) return;
            ApplyIncludeDirectoryChange($"Include directory changed to '{edited}'.");
        }

        private void ProjectIncludeCtx_Remove(
            TalnoLor.Project.ProjectIncludeDirectory directory)
        {
            if (!ProjectService.IsProjectOpen) return;
            // Non-destructive on disk (unlike deleting a design file), but it does change how the
            // project resolves designs, so it is confirmed rather than applied instantly.
            if (RtlMessageBox.Show(this,
                    $"Remove '{directory.StoredPath}' from the project's include search path?\n\nThe folder itself is not deleted.",
                    "Remove Include Directory", MessageBoxButton.OKCancel, MessageBoxImage.Question,
                    MessageBoxResult.Cancel) != MessageBoxResult.OK)
            {
                return;
            }
            var stored = directory.StoredPath;
            var result = ProjectService.Mutate("Remove Include Directory",
                p => p.IncludeDirectories.Remove(stored), prompt: ProjectConflictPrompt);
            if (!ReportProjectMutation(result)) return;
            ApplyIncludeDirectoryChange($"Include directory '{stored}' removed.");
        }

        /// <summary>
        /// Reorders one entry by <paramref name="delta"/> (-1 = up). Path resolution order is
        /// meaningful -- candidates run in list order -- so this *is* the control for "which
        /// matching include directory wins". The console line names the resulting position so
        /// the new resolution order is explicit rather than implied by a re-sort.
        /// </summary>
        private void ProjectIncludeCtx_Move(
            TalnoLor.Project.ProjectIncludeDirectory directory, int delta)
        {
            if (!ProjectService.IsProjectOpen) return;
            var stored = directory.StoredPath;
            // The index is taken inside the mutation from the current list, not from the menu's
            // earlier lookup, so a concurrent reorder does not move the wrong row.
            var result = ProjectService.Mutate("Move Include Directory",
                p => TalnoLor.Project.ProjectIncludeDirectoryService.Move(p.IncludeDirectories,
                    p.IncludeDirectories.IndexOf(stored), delta), prompt: ProjectConflictPrompt);
            if (!ReportProjectMutation(result)) return;
            // The position is 1-based for the console. An entry moved up from index 2 is now at
            // index 1, so the message says position 2.
            var position = ProjectService.Project!.IncludeDirectories.IndexOf(stored) + 1;
            ApplyIncludeDirectoryChange(
                $"Include directory '{stored}' moved {(delta < 0 ? "up" : "down")}; it is now searched at position {position}.");
        }

        private void ProjectIncludeCtx_OpenLocation(
            TalnoLor.Project.ProjectIncludeDirectory directory)
        {
            var path = directory.AbsolutePath;
            // An unusable entry may have no absolute path. The menu item is disabled for it, but
            // the null check keeps this method correct on its own.
            if (path == null) return;
            if (WindowsFileExplorerService.RevealInExplorer(path) != FileExplorerResult.Success)
            {
                ShowToolbarStatus("Could not open this location in File Explorer.", StatusWarningBrush());
            }
        }

        private void AddIncludeDirectory(string stored)
        {
            // Both callers return early when no project or project directory is open, so neither
            // value is null here.
            var projectDir = ProjectService.ProjectDirectory!;
            // A new entry is checked against the whole list. Edit checks against the other entries
            // instead, because the edited entry is already in the list.
            var problem = TalnoLor.Project.ProjectIncludeDirectoryService.ValidateForAdd(stored, projectDir,
                ProjectService.Project!.IncludeDirectories);
            if (problem != null)
            {
                RtlMessageBox.Show(this, problem, "Include Directory", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            var result = ProjectService.Mutate("Add Include Directory", p =>
            {
                p.IncludeDirectories.Add(stored);
                return true;
            }, prompt: ProjectConflictPrompt);
            if (!ReportProjectMutation(result)) return;
            ApplyIncludeDirectoryChange($"Include directory '{stored}' added.");
        }

        /// <summary>
        /// Shared tail for every successful include-directory change: invalidate the project
        /// index, say so in the console, and refresh the project panel.
        /// </summary>
        private void ApplyIncludeDirectoryChange(string message)
        {
            // The index is invalidated first, then the console line is written, then the panel is
            // redrawn.
            NotifyIncludeDirectoriesChanged();
            AddConsoleMessage(message, ConsoleMessageType.Info, ConsoleSource.Project, ConsoleCategory.General);
            RefreshProjectPanelUI();
        }

        /// <summary>
        /// The include search path is part of the project index's resolution inputs. Adding,
        /// editing, removing or reordering entries must therefore invalidate the project
        /// hierarchy, and re-run the live syntax check when it is enabled.
        /// </summary>
        internal void NotifyIncludeDirectoriesChanged()
        {
            InvalidateProjectHierarchy();
            if (_editorSettingsService.Current.EnableLiveSyntaxCheck)
            {
                ScheduleSyntaxCheck();
            }
        }

        /// <summary>A footer button of the window's small dialogs.</summary>
        private static Button DlgBtn(string text) => new()
        {
            Content = text,
            Style = (Style)Application.Current.FindResource("DialogFooterButton"),
        };

        /// <summary>
        /// Small single-line input dialog for editing one included directory path, with
        /// Enter to accept and Escape to cancel. Its input is not limited to identifiers, so a
        /// path containing separators, spaces or dots is accepted.
        /// </summary>
        private string? ShowIncludeDirectoryDialog(string title, string prompt, string initialText)
        {
            var tb = new TextBox { Text = initialText, Margin = new Thickness(0, Metrics.Space4, 0, Metrics.Space8), Height = FsmNodeHeight };
            var dialogButton = (Style)Application.Current.FindResource("DialogFooterButton");
            var okBtn = DlgBtn("OK");
            var cancelBtn = DlgBtn("Cancel");
            okBtn.Margin = new Thickness(0);

            // This stays null unless OK or Enter accepted. Cancel, Escape and closing from the
            // title bar all return null, which the caller treats as cancelled. Accepted text is
            // returned untrimmed.
            string? result = null;
            var dlg = new Window
            {
                Title = title,
                Width = 460,
                Height = 163,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ShowInTaskbar = false
            };
            dlg.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ThemeWindowBg");
            // The result is set before DialogResult because setting DialogResult closes the
            // window. The caller must see the text only when the user accepted.
            okBtn.Click += (_, _) => { result = tb.Text; dlg.DialogResult = true; };
            cancelBtn.Click += (_, _) => { dlg.DialogResult = false; };
            tb.KeyDown += (_, ke) =>
            {
                if (ke.Key == Key.Enter) { result = tb.Text; dlg.DialogResult = true; }
                else if (ke.Key == Key.Escape) { dlg.DialogResult = false; }
            };
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);
            var content = new StackPanel { Margin = (Thickness)Application.Current.FindResource("DialogOuterPadding") };
            var promptText = new TextBlock
            {
                Text = prompt,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, Metrics.Space4)
            };
            promptText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ThemeTextBrush");
            content.Children.Add(promptText);
            content.Children.Add(tb);
            content.Children.Add(btnPanel);
            dlg.Content = content;
            // Focus and select-all wait for Loaded so the box is ready; typing then replaces the
            // whole path.
            dlg.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
            // ShowDialog blocks until one of the handlers above sets DialogResult or the window is
            // closed.
            dlg.ShowDialog();
            return result;
        }

        private void NewProject_Click(object sender, RoutedEventArgs e)
        {
            // Unsaved changes are settled before the file dialog, so cancelling that prompt never
            // shows the dialog.
            if (!ConfirmCloseDirtyProjectIfNeeded())
            {
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = ProjectFilter,
                FileName = "MyProject.rtlstation",
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // The user may have typed any name in the box: a bare name, a wrongly-extensioned one, or
            // a directory with nothing after it. Resolve the one canonical name and save under it, so
            // the name on disk, the Recent list and the open-project dialog always agree.
            var filePath = RtlProjectFilePolicy.EnsureProjectFileExtension(dlg.FileName);
            // The name comes from the corrected path, not the typed file name, so it matches the
            // file on disk.
            var projectName = Path.GetFileNameWithoutExtension(filePath);
            try
            {
                // A running folder import is cancelled first so its work is not applied to the
                // replacement project.
                _folderImportCoordinator.Cancel();
                // The old id is captured before NewProject replaces it, so project-bound state is
                // reset for the project being closed.
                var closedProject = CurrentProjectId;
                ProjectService.NewProject(filePath, projectName);
                _appSettings.LastOpenedProjectFile = ProjectService.ProjectFilePath;
                // New project: its directory layout is unknown, so drop any cached index built for a
                // previous project folder.
                _projectAnalysisCache.Clear();
                ClearProjectSemanticIndexes();
                ResetProjectBoundState(closedProject);
                SetProjectPanelVisible(true);
                _projectRefresh.ResetForProjectChange();
                RefreshProjectPanelUI();
                UpdateProblemsPanel();
                ApplyErrorMarkersForActiveTab();
                AddConsoleMessage($"Created project '{projectName}'.", ConsoleMessageType.Info, ConsoleSource.Project, ConsoleCategory.Persistence);
            }
            catch (Exception ex)
            {
                AppLog.Logger.Error("Project", $"Could not create project '{dlg.FileName}'.", ex);
                RtlMessageBox.Show("Could not create project:\n" + ex.Message, "New Project",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenProject_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmCloseDirtyProjectIfNeeded())
            {
                return;
            }

            var dlg = new OpenFileDialog
            {
                Filter = ProjectFilter,
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            OpenProjectFromPath(dlg.FileName);
        }

        internal bool OpenProjectFromPath(string projectFilePath)
        {
            _folderImportCoordinator.Cancel();
            // The old id is captured before opening, for the same reason as in NewProject_Click.
            // On failure the id is not used, and nothing is reset.
            var closedProject = CurrentProjectId;
            var result = ProjectService.OpenProjectChecked(projectFilePath, out var migration);
            if (!result.Succeeded)
            {
                AppLog.Logger.Error("Project", $"Could not open project '{projectFilePath}' ({result.Status}).", result.Exception);
                RtlMessageBox.Show("Could not open project:\n" + result.UserMessage, "Open Project",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // A path migration is reported only after the open has succeeded.
            ReportProjectPathMigration(migration);

            // The service's path is recorded rather than the argument, so the recorded path
            // matches what the service opened.
            _appSettings.LastOpenedProjectFile = ProjectService.ProjectFilePath;
            if (ProjectService.ProjectFilePath is { } openedFile)
            {
                SettingsService.AddRecentProject(_appSettings, openedFile);
                MarkSettingsExplicitlyChanged();
            }

            _projectAnalysisCache.Clear();
            ClearProjectSemanticIndexes();
            ResetProjectBoundState(closedProject);
            SetProjectPanelVisible(true);
            _projectRefresh.ResetForProjectChange();
            RefreshProjectPanelUI();
            UpdateProblemsPanel();
            ApplyErrorMarkersForActiveTab();
            AddConsoleMessage($"Opened project '{ProjectService.ProjectDisplayName}'.", ConsoleMessageType.Info, ConsoleSource.Project, ConsoleCategory.Persistence);
            return true;
        }

        /// <summary>
        /// Opens a project for entry points that do not own a project choice. Reopening the
        /// project that is already open does nothing; replacing an open project asks first.
        /// </summary>
        internal bool OpenProjectWithReplacementCheck(string projectFilePath)
        {
            // Choosing the file that is already open counts as success and neither reloads it nor
            // prompts.
            if (ProjectService.ProjectFilePath is { } currentProjectFile
                && RtlProjectFilePolicy.AreSameFile(currentProjectFile, projectFilePath))
            {
                return true;
            }

            // The replace confirmation appears only when a project is open. The unsaved-changes
            // check below is a separate step, so the user may see two prompts.
            if (ProjectService.IsProjectOpen
                && RtlMessageBox.Show(this,
                    $"Close the current project '{ProjectService.ProjectDisplayName}' and open "
                    + $"'{RtlProjectNaming.DisplayName(projectFilePath, null)}'?\n\n"
                    + "Open editor tabs are not affected.",
                    "Open Project",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.Cancel,
                    RtlDialogKind.Confirmation) != MessageBoxResult.OK)
            {
                return false;
            }

            // The short-circuit means the open is never attempted if the user cancels the
            // unsaved-changes prompt.
            return ConfirmCloseDirtyProjectIfNeeded() && OpenProjectFromPath(projectFilePath);
        }

        private void SaveProject_Click(object sender, RoutedEventArgs e)
        {
            if (!ProjectService.IsProjectOpen)
            {
                RtlMessageBox.Show("No project is currently open.", "Save Project",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var saveResult = ProjectService.SaveProject();
            // The dirty markers are updated whether or not the save succeeded, before any error is
            // reported.
            UpdateProjectDirtyIndicators();
            if (!ReportProjectMutation(saveResult))
            {
                return;
            }

            AddConsoleMessage($"Saved project '{ProjectService.ProjectDisplayName}'.", ConsoleMessageType.Info, ConsoleSource.Project, ConsoleCategory.Persistence);
        }

        private void SaveProjectAs_Click(object sender, RoutedEventArgs e)
        {
            if (!ProjectService.IsProjectOpen)
            {
                RtlMessageBox.Show("No project is currently open.", "Save Project As",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // GetFileName returns null only for a null path; the default name covers a project
            // with no file yet.
            var currentFileName = Path.GetFileName(ProjectService.ProjectFilePath) ?? "MyProject.rtlstation";
            var dlg = new SaveFileDialog
            {
                Filter = ProjectFilter,
                FileName = currentFileName,
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // Normalise whatever the user typed into the one canonical project file name, so "Save As"
            // can never leave the project recorded under a name the app will not open it by.
            var saveAsPath = RtlProjectFilePolicy.EnsureProjectFileExtension(dlg.FileName);

            var saveAsResult = ProjectService.SaveProjectAs(saveAsPath);
            if (saveAsResult.Succeeded)
            {
                // Re-bind the workspace cache to the new project file path.
                _workspaceCache = string.IsNullOrEmpty(ProjectService.ProjectFilePath)
                    ? null
                    : new WorkspaceCacheStore(ProjectService.ProjectFilePath);
                OpenAnalysisSnapshotRepository();
                _projectRefresh.ResetForProjectChange();
                RefreshProjectPanelUI();
            }
            else
            {
                // On failure the project stays bound to its old file, so only the dirty markers
                // need updating.
                UpdateProjectDirtyIndicators();
            }
            // A failed Save As returns here, before the last-opened setting is overwritten with a
            // path that was never written.
            if (!ReportProjectMutation(saveAsResult))
            {
                return;
            }

            _appSettings.LastOpenedProjectFile = ProjectService.ProjectFilePath;
            AddConsoleMessage($"Saved project as '{Path.GetFileName(saveAsPath)}'.", ConsoleMessageType.Info, ConsoleSource.Project, ConsoleCategory.Persistence);
        }

        private void CloseProject_Click(object sender, RoutedEventArgs e)
        {
            if (!ProjectService.IsProjectOpen)
            {
                return;
            }

            // An unsaved project must not be discarded quietly.
            if (!ConfirmCloseDirtyProjectIfNeeded())
            {
                return;
            }

            // Cancel the project analysis run before forgetting it, so no queued work for the
            // closed project fires into a later one.
            _analysisCoordinator.CancelProjectRequest();
            _analysisCoordinator.ForgetTarget(AnalysisScope.ActiveProject, Guid.Empty);

            _folderImportCoordinator.Cancel();
            // Erase the selected-object inspector's state *before* CurrentProjectId is replaced.
            ClearInspectorForProject(CurrentProjectId);
            // The id is captured after the inspector is cleared but before CloseProject replaces
            // it.
            var closedProject = CurrentProjectId;
            ProjectService.CloseProject();
            _appSettings.LastOpenedProjectFile = null;
            _projectCheckDiagnostics.Clear();
            _projectDiagnosticsGeneration++;
            _projectCheckStructureByFile.Clear();
            ClearProjectSemanticIndexes();
            _projectAnalysisCache.Clear();
            SetProjectPanelVisible(false);
            CancelProjectRefreshWork();
            ResetProjectBoundState(closedProject);
            _projectRefresh.ResetForProjectChange();
            RefreshProjectPanelUI();
            UpdateProblemsPanel();
            ApplyErrorMarkersForActiveTab();
            TriggerStructureParse();
            AddConsoleMessage("Project closed.", ConsoleMessageType.Info, ConsoleSource.Project, ConsoleCategory.Persistence);
        }

        internal void UpdateProjectWarningIndicator(RtlProjectWarningSummary summary)
        {
            // The summary is stored even without warnings, so the indicator's click handler always
            // sees the latest state.
            _lastProjectWarningSummary = summary;
            ProjectWarningIndicator.Visibility = summary.HasWarnings
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        private void ProjectWarningIndicator_Click(object sender, RoutedEventArgs e)
        {
            // The console opens on every click, even when there is nothing new to add.
            SetPanelButtonActive(PanelBtnConsole);
            OpenRightPanel("Console", true);

            if (!_lastProjectWarningSummary.HasWarnings)
            {
                return;
            }

            var lines = RtlProjectWarningConsoleFormatter.Format(_lastProjectWarningSummary);
            var signature = string.Join("\n", lines);
            if (signature == _lastConsoleWarningSignature)
            {
                // The same block is already on screen; adding it again would only push real output
                // down behind repeats.
                return;
            }

            // One logical message, so the whole block lands on the same console element.
            AddConsoleBlock(lines);
            // The signature is recorded only after the block is added, so the same set is shown
            // once.
            _lastConsoleWarningSignature = signature;
        }

        private void ReportStaleModulePreferences(RtlProjectModuleIndex? index)
        {
            var problems = index?.ModulePreferenceProblems;
            if (problems == null || problems.Count == 0)
            {
                // Clearing the signature when the problems disappear means the same set is
                // reported again if it comes back.
                _lastModulePreferenceWarning = string.Empty;
                return;
            }

            // One console line per problem, re-emitted only when the set changes.
            var signature = string.Join("\n", problems.Select(p => p.Describe()));
            if (signature == _lastModulePreferenceWarning)
            {
                return;
            }

            _lastModulePreferenceWarning = signature;
            foreach (var problem in problems)
            {
                AddConsoleMessage(problem.Describe(), ConsoleMessageType.Warning,
                    ConsoleSource.Project, ConsoleCategory.Validation);
            }
        }

        private void ReportUninstantiatedIpComponents(RtlProjectModuleIndex? index)
        {
            var declared = index?.UninstantiatedIpComponents;
            if (declared == null || declared.Count == 0)
            {
                // Reset for the same reason: an identical set that reappears later is reported
                // again.
                _lastIpComponentWarning = string.Empty;
                return;
            }

            // The signature depends on the order of the set, so the same modules in a different
            // order are reported again.
            var signature = string.Join("\n", declared);
            if (signature == _lastIpComponentWarning)
            {
                return;
            }

            _lastIpComponentWarning = signature;
            foreach (var module in declared)
            {
                AddConsoleMessage(
                    $"'{module}' is marked as an IP component, but no project file instantiates it "
                    + "and no project file declares it. The designation is kept and will apply if "
                    + "the module is instantiated later.",
                    ConsoleMessageType.Info, ConsoleSource.Project, ConsoleCategory.Validation);
            }
        }

        /// <summary>
        /// Chooses between the requested full tree rebuild and a marked refresh necessity.
        /// A requested rebuild stays marked after a deferred decision, so the next pass
        /// performs it once.
        /// </summary>
        private void RebuildProjectHierarchyTreeOrDefer()
        {
            // With no project open the tree is rebuilt directly; a lifecycle boundary starts with a
            // placeholder; any other rebuild requests an ordinary refresh.
            var mustRebuild = _projectRefresh.MustRebuildNext;
            // mustRebuild is read before ShouldRebuild runs, so the branch below uses the value
            // the decision was made from.
            if (_projectRefresh.ShouldRebuild(ProjectService.IsProjectOpen, EffectiveRefreshAfterChanges))
            {
                if (!ProjectService.IsProjectOpen)
                {
                    RebuildProjectHierarchyTree();
                }
                else if (mustRebuild)
                {
                    BeginLifecycleRefresh();
                }
                else
                {
                    RequestProjectRefresh();
                }

                return;
            }

            DeferProjectRefresh();
        }

        /// <summary>
        /// A lifecycle boundary (open / new / close): show a placeholder first so the previous
        /// project's files and folders do not linger over a different project, then refresh.
        /// When the workspace cache is in use and bound, the pass is queued Warm.
        /// </summary>
        private void BeginLifecycleRefresh()
        {
            ShowRefreshingPlaceholder();
            // The Warm pass is chosen only when the cache is enabled and bound. Otherwise any
            // pending pass is left as it was.
            if (EffectiveUseWorkspaceCache && _workspaceCache != null)
            {
                _pendingRefreshPass = ProjectRefreshPass.Warm;
            }
            RequestProjectRefresh();
        }

        /// <summary>
        /// Stores a pending refresh and updates the refresh indicator; no refresh pass runs.
        /// Idempotent assignment: multiple defers in one batch collapse into one state
        /// transition.
        /// </summary>
        private void DeferProjectRefresh()
        {
            _projectRefresh.MarkRefreshRequired();
            UpdateProjectRefreshIndicator();
            // Tree redraw stays Dispatcher-queued so it runs after the caller finishes the current
            // state transition.
            RequestProjectTreeRender();
        }

        /// <summary>
        /// Effective refresh-after-changes flag. Project override wins; null defers to the
        /// user's global setting.
        /// </summary>
        internal bool EffectiveRefreshAfterChanges =>
            ProjectService.Project?.RefreshAfterChanges ?? _appSettings.RefreshProjectAfterChanges;

        /// <summary>
        /// Clears the active project's workspace cache and refreshes the tree so "rebuild knowledge"
        /// is reachable from a context menu. No-op if no cache is bound.
        /// </summary>
        internal void ClearWorkspaceCache()
        {
            var store = _workspaceCache;
            if (store == null)
            {
                return;
            }

            store.Clear();
            AppLog.Logger.Information("WorkspaceCache", $"Workspace cache cleared for '{store.ProjectFilePath}'.");
            ShowToolbarStatus("Workspace cache cleared. Rebuilding the project index from the files.");
            InvalidateProjectHierarchy();
            RefreshProjectPanelUI();
        }

        /// <summary>
        /// Brings <paramref name="filePath"/> to the normalised form the project index uses; false for
        /// no path, a path that cannot be normalised, or a file that is not analysable HDL source.
        /// </summary>
        private static bool TryResolveVerificationFilePath(ref string? filePath)
        {
            // Null, empty and whitespace-only paths are rejected before normalisation is
            // attempted.
            if (string.IsNullOrWhiteSpace(filePath)) return false;
            // Only these exception types count as "cannot be normalised"; any other exception
            // propagates.
            try { filePath = RtlProjectModuleIndexBuilder.NormalizePath(filePath); }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { return false; }
            return RtlProjectFilePolicy.IsAnalyzableHdlSource(filePath);
        }

        /// <summary>
        /// File paths in verification order: the active tab first, then the other open tabs,
        /// then the project's RTL files that the active design uses. Each path appears once.
        /// </summary>
        private List<string> BuildVerificationPriority()
        {
            var order = new List<string>();
            // Duplicates are compared case-insensitively on the normalised path, and the first
            // occurrence keeps its place. An active tab that is also in the open-tab list appears
            // once, first.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string? filePath)
            {
                // Normalisation happens before the duplicate check, so two spellings of the same
                // file collapse to one entry.
                if (TryResolveVerificationFilePath(ref filePath) && seen.Add(filePath!))
                    order.Add(filePath!);
            }
            Add(_activeTab?.FilePath);
            foreach (var tab in _openTabs) Add(tab.FilePath);

            // Project files the active design does not use are left out. Without a module index
            // no project files are added.
            var index = _scopeModuleIndex;
            var project = ProjectService.Project;
            var projectDir = ProjectService.ProjectDirectory;
            if (index != null && project != null && projectDir != null)
            {
                try
                {
                    var analysis = RtlActiveDesignAnalyzer.Classify(project, projectDir, index);
                    var inactive = new HashSet<string>(
                        analysis.InactiveFiles.Select(f => f.FilePath),
                        StringComparer.OrdinalIgnoreCase);
                    foreach (var file in project.RtlFiles)
                    {
                        var full = RtlProjectModuleIndexBuilder.NormalizePath(
                            RtlProjectFileStore.ResolvePath(projectDir, file.FilePath));
                        if (!inactive.Contains(full))
                            Add(full);
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or IOException) { }
            }
            return order;
        }

        internal void OnProjectContentChanged()
        {
            if (!ProjectService.IsProjectOpen) return;
            // With refresh-after-changes on, the refresh is queued; otherwise it is deferred.
            if (EffectiveRefreshAfterChanges)
            {
                QueueProjectRefresh();
            }
            else
            {
                DeferProjectRefresh();
            }
        }

        private void QueueProjectRefresh()
        {
            // Refreshes are coalesced: while one is queued, further content changes add nothing.
            if (_projectPanelRefreshQueued) { return; }
            _projectPanelRefreshQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before the refresh is requested, so a change made during the
                // refresh queues a new one.
                _projectPanelRefreshQueued = false;
                // The project may have been closed between queueing and the Background-priority
                // callback.
                if (ProjectService.IsProjectOpen) { RequestProjectRefresh(); }
            }));
        }

        /// <summary>
        /// Requests one asynchronous project refresh. A request during an active run cancels
        /// the running work and asks for one follow-up pass.
        /// </summary>
        private void RequestProjectRefresh()
        {
            // A running refresh is cancelled rather than awaited. The rerun flag asks for exactly
            // one follow-up pass however many requests arrive meanwhile, and no new pass starts
            // here.
            if (_projectRefresh.IsRefreshing)
            {
                CancelProjectRefreshWork();
                _projectRefreshRerunRequested = true;
                return;
            }

            StartProjectRefresh();
        }

        /// <summary>Whether a project refresh is currently running.</summary>
        internal bool ProjectRefreshInProgress => _projectRefresh.IsRefreshing;

    }
}
