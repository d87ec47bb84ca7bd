using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using TalnoLor.Refactoring;

namespace TalnoLor
{
    // The modal rename dialog. It shows the analysed symbol and lets the user type
    // the new name. It previews every occurrence the rename will change, and it hands
    // the confirmed plan back to the caller.
    public partial class RenameSymbolWindow : Window
    {
        private readonly RenameAnalysis _analysis;

        internal RenamePlan ConfirmedPlan { get; private set; }
        internal RenameSite NavigateTo { get; private set; }
        internal RenameBlocker NavigateToBlocker { get; private set; }

        internal RenameSymbolWindow(RenameAnalysis analysis, string proposedName = null)
        {
            _analysis = analysis;
            InitializeComponent();

            RenameTarget target = analysis.Target;

            // Prefer the caller-supplied label; an empty label falls back to the enum member name
            // in lower case.
            string kind = target.KindLabel.Length > 0
                ? target.KindLabel.ToLowerInvariant() : target.Kind.ToString().ToLowerInvariant();
            TitleText.Text = $"Rename {kind} '{target.Name}'";
            // With no scope path the subtitle is just the file and line, with no leading
            // separator.
            SubtitleText.Text = target.ScopePath.Length > 0
                ? $"{target.ScopePath}  -  {SafeFileName(target.DeclaringFile)}, line {target.DeclarationLine}"
                : $"{SafeFileName(target.DeclaringFile)}, line {target.DeclarationLine}";
            ScopeText.Text = analysis.ScopeDescription;
            NotesText.Text = string.Join(" ", analysis.Notes);
            NotesText.Visibility = analysis.Notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Start from the current name; it is selected on load so typing replaces it.
            NewNameBox.Text = proposedName ?? target.Name.TrimStart('\\');
            // Focus and selection wait for Loaded so they apply once the window is shown.
            Loaded += (_, _) =>
            {
                NewNameBox.Focus();
                NewNameBox.SelectAll();
            };

            // Paints the preview, validation and Apply state for the starting name before any
            // typing happens.
            Refresh();

            AutomationProperties.SetName(this, "Rename symbol: " + target.Name);
            AutomationProperties.SetHelpText(this, "Preview of every occurrence the rename will change. Nothing is modified until Apply Rename is chosen.");
        }

        // Re-run the planner and repaint everything from its answer. Cheap: the
        // set of sites is already known, so typing never re-runs the analyzer.
        private void Refresh()
        {
            string newName = NewNameBox.Text.Trim();
            RenamePlan plan = RenameSymbolPlanner.Plan(_analysis, newName);

            // A name-validation message takes precedence over blockers. When the analysis is
            // blocked, only the first blocker's reason is shown.
            string validation = !plan.Verdict.IsValid ? plan.Verdict.Message
                : _analysis.IsBlocked ? _analysis.Blockers[0].Reason : null;
            ValidationText.Text = validation ?? "";
            ValidationText.Visibility = validation == null ? Visibility.Collapsed : Visibility.Visible;

            SummaryText.Text = RenamePreviewRows.Summary(_analysis);
            PreviewList.ItemsSource = RenamePreviewRows.Build(_analysis, newName);
            // The Enter handler in the name box reads this same flag, so Enter and the button
            // agree.
            ApplyButton.IsEnabled = plan.IsApplicable;
        }

        private void NewNameBox_TextChanged(object sender, TextChangedEventArgs e) => Refresh();

        private void NewNameBox_KeyDown(object sender, KeyEventArgs e)
        {
            // When Apply is disabled, Enter is left unhandled and the dialog stays open.
            if (e.Key == Key.Enter && ApplyButton.IsEnabled)
            {
                e.Handled = true;
                Confirm();
            }
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e) => Confirm();

        private void Confirm()
        {
            // Re-plans from the current text instead of trusting the button state. An inapplicable
            // plan repaints the dialog rather than closing it, so ConfirmedPlan is only ever set
            // to an applicable plan.
            RenamePlan plan = RenameSymbolPlanner.Plan(_analysis, NewNameBox.Text.Trim());
            if (!plan.IsApplicable)
            {
                Refresh();
                return;
            }
            ConfirmedPlan = plan;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cleared so a caller reading ConfirmedPlan after a false result sees null.
            ConfirmedPlan = null;
            DialogResult = false;
        }

        // Double-clicking a preview row (or pressing Enter on it) closes the dialog
        // and hands that line back so the caller can move the cursor there.
        private void PreviewList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => NavigateToSelectedRow();

        private void PreviewList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (NavigateToSelectedRow()) e.Handled = true;
        }

        private bool NavigateToSelectedRow()
        {
            switch (PreviewList.SelectedItem)
            {
                case RenamePreviewSiteRow site:
                    NavigateTo = site.Site;
                    break;
                // A blocker row without a location is not navigable; returning false keeps the
                // dialog open and leaves Enter unhandled.
                case RenamePreviewBlockerRow blocker when blocker.HasLocation:
                    NavigateToBlocker = blocker.Blocker;
                    break;
                default:
                    return false;
            }
            // Navigating is not confirming: the dialog closes with false and no plan, and only
            // NavigateTo or NavigateToBlocker is set.
            ConfirmedPlan = null;
            DialogResult = false;
            return true;
        }

        private static string SafeFileName(string path)
        {
            if (string.IsNullOrEmpty(path)) return "this file";
            try { return System.IO.Path.GetFileName(path); }
            catch (ArgumentException) { return path; }
        }
    }
}
