/*
 * Shows recovered text read-only, under its name and a subtitle with the original path or
 * "Untitled document" plus the snapshot time. The same subtitle is reused in the spoken help text,
 * and Close simply closes the window.
 */
using System.Windows;

namespace TalnoLor;

public partial class RecoveryPreviewWindow : Window
{
    public RecoveryPreviewWindow(string name, string? originalPath, string timestampText, string content)
    {
        InitializeComponent();
        TitleText.Text = name;
        // A null original path means the document was never saved, so no path is shown.
        var subtitle = originalPath is not null
            ? $"Original path: {originalPath}    ·    Snapshot: {timestampText}"
            : $"Untitled document    ·    Snapshot: {timestampText}";
        SubtitleText.Text = subtitle;
        PreviewText.Text = content;
        System.Windows.Automation.AutomationProperties.SetName(
            PreviewText,
            $"Recovery preview (read-only): {name}");
        System.Windows.Automation.AutomationProperties.SetHelpText(
            PreviewText,
            $"{subtitle}. Read-only preview - this does not modify any open tab or recovery data.");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
