/*
 * Lists recovery entries, with valid ones newest first and unreadable ones after them, and counts
 * the unreadable ones in a warning bar. Restore goes through the owner window, Discard asks for
 * confirmation and then goes through the recovery service, and Inspect reads the stored content
 * into a separate preview window. Each successful restore or discard removes its row and adds to a
 * counter that Outcome exposes. RecoveryEntryRow turns an entry into display strings and falls
 * back to fixed text for corrupt entries, whose Metadata is not used.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using TalnoLor.Recovery;

namespace TalnoLor;

/// <summary>
/// Modal dialog listing recovery entries. Owns its own list model; MainWindow
/// only opens it and reads back how many entries were restored/discarded.
/// </summary>
public partial class RecoveryDialog : Window
{
    private readonly MainWindow _owner;
    private readonly DocumentRecoveryService _recoveryService;
    private readonly string _recoveryFolder;
    private int _restoredCount;
    private int _discardedCount;
    /// <summary>
    /// Being observable, removing a row here updates the bound list at once.
    /// </summary>
    private readonly ObservableCollection<RecoveryEntryRow> _rows = new();

    internal RecoveryDialog(
        IReadOnlyList<RecoveryEntry> entries,
        MainWindow owner,
        DocumentRecoveryService recoveryService,
        string recoveryFolder)
    {
        InitializeComponent();
        _owner = owner;
        _recoveryService = recoveryService;
        _recoveryFolder = recoveryFolder;
        Owner = owner;

        // Metadata is assumed present for Valid entries, and entries classified neither Valid nor
        // Corrupt are not listed.
        foreach (RecoveryEntry entry in entries
            .Where(e => e.Classification == RecoveryEntryClassification.Valid)
            .OrderByDescending(e => e.Metadata!.SnapshotUtc)
            .Concat(entries.Where(e => e.Classification == RecoveryEntryClassification.Corrupt)))
        {
            _rows.Add(new RecoveryEntryRow(entry));
        }

        EntriesList.ItemsSource = _rows;

        // The count comes from the input entries, so it matches the rows shown when the dialog
        // opens.
        int corruptCount = entries.Count(e => e.Classification == RecoveryEntryClassification.Corrupt);
        if (corruptCount > 0)
        {
            CorruptWarningText.Text =
                $"{corruptCount} recovery {(corruptCount == 1 ? "entry" : "entries")} could not be read "
                + $"and will be cleaned up automatically. Your other recovery entries are unaffected.";
            CorruptWarningBar.Visibility = Visibility.Visible;
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its row in Tag, and a click without one is ignored.
        if ((sender as System.Windows.Controls.Button)?.Tag is not RecoveryEntryRow row) return;
        // Only a successful restore is counted and removed, and on failure the row stays so it can
        // be retried or discarded.
        if (_owner.RestoreRecoveryEntry(row.Entry))
        {
            _restoredCount++;
            _rows.Remove(row);
        }
    }

    private void Inspect_Click(object sender, RoutedEventArgs e)
    {
        // Metadata is required because the preview shows its OriginalPath.
        if ((sender as System.Windows.Controls.Button)?.Tag is not RecoveryEntryRow row || row.Entry.Metadata is null) return;
        string content;
        try
        {
            // Any read failure is reported in a message box, and no preview opens.
            content = Files.BoundedTextFileReader.ReadAllText(row.Entry.ContentPath);
        }
        catch (Exception ex)
        {
            RtlMessageBox.Show(this, $"Could not read recovered content:\n{ex.Message}", "Inspect Recovery",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Owned by this dialog so the preview stays above it.
        var preview = new RecoveryPreviewWindow(row.Name, row.Entry.Metadata.OriginalPath, row.TimestampText, content)
        {
            Owner = this,
        };
        preview.ShowDialog();
    }

    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.Controls.Button)?.Tag is not RecoveryEntryRow row) return;
        // Any answer other than Yes, including closing the box, cancels the discard.
        if (RtlMessageBox.Show(
                this,
                $"Discard the recovered content for '{row.Name}'? This cannot be undone.",
                "Discard Recovery",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                RtlDialogKind.DestructiveConfirmation) != MessageBoxResult.Yes)
            return;

        if (!_recoveryService.DiscardRecoveryExplicitly(row.Entry.MetaPath))
        {
            // Non-fatal: the recovery is marked discarded so it will not
            // appear on the next launch; the locked-down files could not be
            // removed right now and will be cleaned up on a later run.
            RtlMessageBox.Show(this,
                $"The recovery data for '{row.Name}' was marked as discarded, but its files could not " +
                $"be deleted right now. {AppInfo.ProductName} will not offer it again, and will clean it up later.",
                "Discard Recovery", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The entry is counted and removed even when its files could not be deleted, which matches
        // the message that it won't be offered again.
        _discardedCount++;
        _rows.Remove(row);
    }

    /// <summary>How many entries this dialog restored vs. discarded during the session.</summary>
    internal (int Restored, int Discarded) Outcome => (_restoredCount, _discardedCount);

    private void OpenRecoveryFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Creation errors are ignored, and the reveal result alone decides whether an error is
        // shown.
        try { Directory.CreateDirectory(_recoveryFolder); } catch { }
        var result = WindowsFileExplorerService.RevealInExplorer(_recoveryFolder);
        if (result != FileExplorerResult.Success)
        {
            RtlMessageBox.Show(this, $"Could not open the recovery folder:\n{_recoveryFolder}",
                "Open Recovery Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes the dialog with a true result, and the caller then reads Outcome.
        DialogResult = true;
    }
}

/// <summary>View model row for the recovery dialog list.</summary>
internal sealed class RecoveryEntryRow
{
    public RecoveryEntry Entry { get; }

    public RecoveryEntryRow(RecoveryEntry entry)
    {
        Entry = entry;
    }

    /// <summary>
    /// CanRestore and CanInspect are simply the inverse of this flag, so corrupt rows can only be
    /// discarded.
    /// </summary>
    public bool IsCorrupt => Entry.Classification == RecoveryEntryClassification.Corrupt;
    public bool CanRestore => !IsCorrupt;
    public bool CanInspect => !IsCorrupt;

    /// <summary>
    /// Corrupt entries are named from the meta file, so "x.json" shows as "Unreadable entry (x)".
    /// Untitled entries and entries without a display name show "Untitled".
    /// </summary>
    public string Name =>
        IsCorrupt
            ? "Unreadable entry (" + Path.GetFileNameWithoutExtension(Entry.MetaPath) + ")"
            : Entry.Metadata!.IsUntitled || string.IsNullOrEmpty(Entry.Metadata!.DisplayName)
                ? "Untitled"
                : Entry.Metadata!.DisplayName;

    public string OriginalPathText =>
        IsCorrupt
            ? (Entry.CorruptReason ?? "Could not be read")
            : Entry.Metadata!.IsUntitled
                ? "(untitled - no source file)"
                : (Entry.Metadata!.OriginalPath ?? "(unknown)");

    /// <summary>
    /// The UTC snapshot is converted to local time and formatted as a current-culture short date
    /// and time.
    /// </summary>
    public string TimestampText =>
        IsCorrupt || Entry.Metadata is null ? "" : Entry.Metadata.SnapshotUtc.ToLocalTime().ToString("g");

    public string SizeText =>
        IsCorrupt || Entry.Metadata is null ? "" : FormatSize(Entry.Metadata.ContentLength);

    /// <summary>
    /// Status values not listed here produce an empty string.
    /// </summary>
    public string OriginalStatusText =>
        IsCorrupt
            ? "Unreadable"
            : Entry.OriginalStatus switch
        {
            OriginalFileStatus.Unchanged => "Original file unchanged",
            OriginalFileStatus.Changed => "Original file changed since snapshot",
            OriginalFileStatus.Missing => "Original file missing",
            OriginalFileStatus.Unknown => "Original file status unknown",
            OriginalFileStatus.NotApplicable => "Untitled document",
            _ => "",
        };

    public string AppVersionText => IsCorrupt || Entry.Metadata is null ? "?" : Entry.Metadata.ApplicationVersion;

    /// <summary>
    /// Steps of 1024, with "0.#" dropping a trailing zero: 1023 gives "1023 B", 1536 gives "1.5 KB"
    /// and 1048576 gives "1 MB". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / (1024.0 * 1024.0):0.#} MB";
    }
}
