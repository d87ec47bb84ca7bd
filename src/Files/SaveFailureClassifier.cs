/*
 * Maps a failed save to a SaveFailureInfo. Categorize picks a category from the exception type,
 * its HResult and the save stage, and probes the disk for read-only state when access was denied.
 * Classify then derives the offered recovery actions, the title and the message from that
 * category. ExternalConflict builds the same kind of result for a file changed or removed on disk,
 * choosing its actions by the disk comparison instead of by an exception.
 */
using System.Text;

namespace TalnoLor.Files;

/// <summary>Turns the exception a save stopped on, or an external change, into a <see cref="SaveFailureInfo"/>.</summary>
internal static class SaveFailureClassifier
{
    /// <summary>
    /// These are compared against IOException.HResult to tell a locked file or a full disk apart
    /// from other I/O errors.
    /// </summary>
    private const int ErrorSharingViolation = unchecked((int)0x80070020);
    private const int ErrorLockViolation = unchecked((int)0x80070021);
    private const int ErrorDiskFull = unchecked((int)0x80070070);
    private const int ErrorHandleDiskFull = unchecked((int)0x80070027);
    private const int PosixNoSpace = 28;

    /// <summary>Classifies the exception that stopped a save of <paramref name="path"/> at <paramref name="stage"/>.</summary>
    public static SaveFailureInfo Classify(Exception? exception, SourceSaveStage stage, string path)
    {
        SaveFailureCategory category = Categorize(exception, stage, path);
        var actions = SaveRecoveryActions.SaveAs | SaveRecoveryActions.Cancel;
        // Retry is added for these categories only; InvalidPath, PathTooLong, MissingDirectory,
        // EncodingFailure, ReadOnlyDirectory and FileDeletedExternally keep just Save As and
        // Cancel.
        if (category is SaveFailureCategory.FileLocked or SaveFailureCategory.DiskFull or SaveFailureCategory.IoFailure
            or SaveFailureCategory.UnauthorizedAccess or SaveFailureCategory.ReadOnlyFile or SaveFailureCategory.Unknown)
            actions |= SaveRecoveryActions.Retry;
        // A canceled save offers Cancel alone, replacing the set built above.
        if (category == SaveFailureCategory.Canceled)
            actions = SaveRecoveryActions.Cancel;

        string name = SafeFileName(path);
        string message = Describe(category, name);
        // Example: an IOException with the sharing-violation HResult at the Write stage for
        // src/top.sv gives FileLocked, with Save As, Cancel and Retry, the title "Could not save
        // top.sv", and the locked-file sentence followed by the sentence about writing the
        // temporary copy.
        if (stage != SourceSaveStage.None && category != SaveFailureCategory.Canceled)
            message += $" The save stopped while {StageText(stage)}; the file on disk was not replaced.";
        return new SaveFailureInfo(category, path, $"Could not save {name}", message, actions, stage, exception);
    }

    /// <summary>The conflict of a file changed or removed on disk since it was read.</summary>
    public static SaveFailureInfo ExternalConflict(string path, string changedDescription, DiskComparison comparison)
    {
        bool missing = comparison == DiskComparison.Missing;
        var actions = SaveRecoveryActions.Overwrite | SaveRecoveryActions.SaveAs | SaveRecoveryActions.Cancel;
        // Review and Reload are offered only when the file still exists on disk.
        if (!missing)
            actions |= SaveRecoveryActions.Review | SaveRecoveryActions.Reload;
        string name = SafeFileName(path);
        return new SaveFailureInfo(
            missing ? SaveFailureCategory.FileDeletedExternally : SaveFailureCategory.FileReplacedExternally,
            path,
            missing ? $"{name} was removed on disk" : $"{name} changed on disk",
            changedDescription + (missing
                ? " Saving writes the file again from this editor."
                : " Saving replaces that version with the text in this editor."),
            actions);
    }

    private static SaveFailureCategory Categorize(Exception? exception, SourceSaveStage stage, string path)
    {
        // Case order matters: FileNotFoundException, DirectoryNotFoundException and
        // PathTooLongException derive from IOException, and EncoderFallbackException derives from
        // ArgumentException, so each must come before its base case to be reached; a null
        // exception is Unknown.
        switch (exception)
        {
            case null:
                return SaveFailureCategory.Unknown;
            case OperationCanceledException:
                return SaveFailureCategory.Canceled;
            case EncoderFallbackException:
                return SaveFailureCategory.EncodingFailure;
            case PathTooLongException:
                return SaveFailureCategory.PathTooLong;
            case DirectoryNotFoundException:
                return SaveFailureCategory.MissingDirectory;
            // At other stages a missing file falls through to the IOException case and is classed
            // as locked, disk full or a general I/O failure by its HResult.
            case FileNotFoundException when stage is SourceSaveStage.Replace or SourceSaveStage.Move:
                return SaveFailureCategory.FileDeletedExternally;
            case ArgumentException or NotSupportedException:
                return SaveFailureCategory.InvalidPath;
            case UnauthorizedAccessException:
                // Access denied is refined by probing the disk: the file's read-only attribute
                // first, then its folder's; if neither is set, it is plain UnauthorizedAccess.
                if (IsReadOnlyFile(path))
                    return SaveFailureCategory.ReadOnlyFile;
                return IsReadOnlyDirectory(path) ? SaveFailureCategory.ReadOnlyDirectory : SaveFailureCategory.UnauthorizedAccess;
            case IOException io:
                if (io.HResult is ErrorSharingViolation or ErrorLockViolation)
                    return SaveFailureCategory.FileLocked;
                if (io.HResult is ErrorDiskFull or ErrorHandleDiskFull or PosixNoSpace)
                    return SaveFailureCategory.DiskFull;
                return SaveFailureCategory.IoFailure;
            default:
                return SaveFailureCategory.Unknown;
        }
    }

    private static bool IsReadOnlyFile(string path)
    {
        // A failure of the probe itself reads as not read-only, so the caller falls back to the
        // broader category instead of throwing while reporting a failure.
        try { return File.Exists(path) && new FileInfo(path).IsReadOnly; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    private static bool IsReadOnlyDirectory(string path)
    {
        try
        {
            // A root path has no parent, so GetDirectoryName returns null and the folder counts as
            // not read-only.
            string? directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            return directory != null && Directory.Exists(directory)
                && new DirectoryInfo(directory).Attributes.HasFlag(FileAttributes.ReadOnly);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    private static string SafeFileName(string path)
    {
        // A path ending in a separator has an empty file name, so the whole path is shown instead.
        try { return System.IO.Path.GetFileName(path) is { Length: > 0 } name ? name : path; }
        catch (ArgumentException) { return path; }
    }

    private static string StageText(SourceSaveStage stage) => stage switch
    {
        SourceSaveStage.Encode => "encoding the text",
        SourceSaveStage.Write => "writing the temporary copy",
        SourceSaveStage.Replace => "replacing the file with the new copy",
        SourceSaveStage.Move => "moving the new copy into place",
        _ => "saving",
    };

    private static string Describe(SaveFailureCategory category, string name) => category switch
    {
        SaveFailureCategory.ReadOnlyFile => $"{name} is read-only.",
        SaveFailureCategory.ReadOnlyDirectory => $"The folder of {name} is read-only.",
        SaveFailureCategory.UnauthorizedAccess => $"You do not have permission to write {name}.",
        SaveFailureCategory.FileLocked => $"{name} is open in another program that does not allow writing.",
        SaveFailureCategory.InvalidPath => $"'{name}' is not a valid file path.",
        SaveFailureCategory.MissingDirectory => $"The folder for {name} no longer exists.",
        SaveFailureCategory.PathTooLong => $"The path of {name} is too long.",
        SaveFailureCategory.DiskFull => $"There is not enough disk space to save {name}.",
        SaveFailureCategory.IoFailure => $"The disk reported an error while saving {name}.",
        SaveFailureCategory.FileDeletedExternally => $"{name} was removed on disk while it was being saved.",
        SaveFailureCategory.FileReplacedExternally => $"{name} was replaced on disk while it was being saved.",
        SaveFailureCategory.EncodingFailure => $"The text of {name} cannot be written in its encoding.",
        SaveFailureCategory.Canceled => "The save was canceled.",
        _ => $"{name} could not be saved.",
    };
}
