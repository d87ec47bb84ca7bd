/*
 * Shows a proposed code action as a read-only dialog. It lists the title, the file name, a change
 * count, an optional explanation and one before/after row per changed region. The Apply and Cancel
 * handlers set both ApplyRequested and DialogResult, so the caller can read ApplyRequested once
 * the dialog has closed.
 */
using System.Globalization;
using System.Windows;
using TalnoLor.CodeActions;

namespace TalnoLor;

public partial class QuickFixPreviewWindow : Window
{
    /// <summary>
    /// Stays false unless Apply is clicked, including when the window is closed from its title bar.
    /// </summary>
    public bool ApplyRequested { get; private set; }

    internal QuickFixPreviewWindow(CodeActionPreview preview)
    {
        InitializeComponent();
        TitleText.Text = preview.Title;
        var fileName = SafeFileName(preview.FilePath);
        var changeCount = preview.Regions.Count;
        // Picks the singular or plural form: 1 gives "1 change", and 0 or 3 give "0 changes" or "3
        // changes", formatted with invariant culture.
        var changeText = changeCount == 1
            ? "1 change"
            : string.Create(CultureInfo.InvariantCulture, $"{changeCount} changes");
        SubtitleText.Text = $"{fileName}    -    {changeText}";
        ExplanationText.Text = preview.Explanation ?? string.Empty;
        // A null, empty or whitespace explanation collapses the block so it takes no space.
        ExplanationText.Visibility = string.IsNullOrWhiteSpace(preview.Explanation)
            ? Visibility.Collapsed
            : Visibility.Visible;
        RegionList.ItemsSource = preview.Regions
            .Select((region, index) => new RegionRow(
                Heading: string.Create(CultureInfo.InvariantCulture, $"Line {region.FirstLine}"),
                BeforeText: region.BeforeText,
                AfterText: region.AfterText,
                BeforeAccessibleName: string.Create(CultureInfo.InvariantCulture, $"Current source at line {region.FirstLine}, read only"),
                AfterAccessibleName: string.Create(CultureInfo.InvariantCulture, $"Proposed source at line {region.FirstLine}, read only")))
            .ToList();
        System.Windows.Automation.AutomationProperties.SetName(
            this, "Quick fix preview: " + preview.Title);
        System.Windows.Automation.AutomationProperties.SetHelpText(
            this,
            "Read-only preview of a proposed change to " + fileName
            + ". Nothing is modified until Apply Fix is chosen.");
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyRequested = true;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyRequested = false;
        DialogResult = false;
    }

    /// <summary>
    /// A null or empty path reads as "this file", so the subtitle and help text still form a
    /// sentence.
    /// </summary>
    private static string SafeFileName(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "this file";
        }
        try
        {
            return System.IO.Path.GetFileName(path);
        }
        catch (ArgumentException)
        {
            // If GetFileName rejects the path with ArgumentException, the raw path is shown
            // instead.
            return path;
        }
    }

    /// <summary>
    /// Immutable item for RegionList, and each text has its own spoken name that includes the line
    /// number.
    /// </summary>
    internal sealed record RegionRow(
        string Heading,
        string BeforeText,
        string AfterText,
        string BeforeAccessibleName,
        string AfterAccessibleName);
}
