/*
 * Exercises file-level workflows against real temporary folders: command-line and drag-and-drop
 * classification, rename validation, deleting documents with unsaved changes, atomic saves with
 * encoding round trips and failure classification, detection of disk changes, and save-all
 * reporting. Lambdas stand in for anything that would prompt the user, and `LockedOnReplace` fails
 * the final replace step. This lets each coordinator reach its failure branches deterministically.
 */
using TalnoLor.Files;
using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.Tests;

public class FilesTests
{
    [Fact]
    public void CommandLineOpensTheFirstArgumentAndCountsTheRest()
    {
        string dir = Directory.CreateTempSubdirectory("rtl-files").FullName;
        string source = Path.Combine(dir, "top.sv");
        string image = Path.Combine(dir, "notes.docx");
        File.WriteAllText(source, "module top; endmodule");
        File.WriteAllText(image, "x");

        // The empty first entry is passed over. The source file opens, and only the folder after
        // it is counted as ignored.
        var file = StartupOpenRequest.Parse(["", source, dir]);
        Assert.Equal(StartupOpenKind.EditorFile, file.Kind);
        Assert.Equal(1, file.IgnoredArgumentCount);
        Assert.Equal(StartupOpenKind.Project, StartupOpenRequest.Parse([dir]).Kind);
        Assert.Equal(StartupOpenKind.None, StartupOpenRequest.Parse([]).Kind);
        // A ".docx" file is unsupported, with the extension named in the reason. A ".v" path that
        // does not exist is unsupported too.
        var unsupported = StartupOpenRequest.Parse([image]);
        Assert.Equal(StartupOpenKind.Unsupported, unsupported.Kind);
        Assert.Contains(".docx", unsupported.Reason);
        Assert.Equal(StartupOpenKind.Unsupported, StartupOpenRequest.Parse([Path.Combine(dir, "gone.v")]).Kind);
    }

    [Fact]
    public void DroppedFilesOpenTheSupportedOnesAndRejectAMixWithAFolder()
    {
        string dir = Directory.CreateTempSubdirectory("rtl-drop").FullName;
        string a = Path.Combine(dir, "a.v"), b = Path.Combine(dir, "b.exe");
        File.WriteAllText(a, "");
        File.WriteAllText(b, "");

        // Supported and unsupported files together open the supported one and list the other as
        // skipped. A file dropped together with a folder is rejected as a whole, and a drop
        // containing only unsupported files is not acceptable.
        var files = DroppedItemRequest.Classify([a, b]);
        Assert.Equal(DropActionKind.OpenFiles, files.Action);
        Assert.Equal([a], files.Files);
        Assert.Equal([b], files.SkippedFiles);
        Assert.Equal(DropActionKind.Rejected, DroppedItemRequest.Classify([a, dir]).Action);
        Assert.Equal(DropActionKind.OpenFolder, DroppedItemRequest.Classify([dir]).Action);
        Assert.False(DroppedItemRequest.Classify([b]).IsAcceptable);
    }

    [Fact]
    public void RenameNamesFollowTheWindowsRules()
    {
        // Surrounding spaces are accepted. "<" is rejected as an invalid character, and "con" is a
        // reserved device name even with an extension. A trailing dot is refused even when dots
        // are allowed, and a name starting with a dot passes only with `allowDot`.
        Assert.True(FileNameValidator.Validate(" alu.sv ", allowDot: false).IsValid);
        Assert.Equal(NameRejection.InvalidCharacters, FileNameValidator.Validate("a<b.v", false).Rejection);
        Assert.Equal(NameRejection.ReservedDeviceName, FileNameValidator.Validate("con.v", false).Rejection);
        Assert.Equal(NameRejection.TrailingDotOrSpace, FileNameValidator.Validate("top.", true).Rejection);
        Assert.False(FileNameValidator.Validate(".v", allowDot: false).IsValid);
        Assert.True(FileNameValidator.Validate(".git", allowDot: true).IsValid);
        // A case-only change requires the names to differ, and to differ only in letter case.
        Assert.True(FileNameValidator.IsCaseOnlyChange("Top.v", "top.v"));
        Assert.False(FileNameValidator.IsCaseOnlyChange("top.v", "top.v"));
    }

    [Fact]
    public void DeletingAFileWithUnsavedChangesWaitsForTheRecoveryCopyOrTheSave()
    {
        string dir = Directory.CreateTempSubdirectory("rtl-delete").FullName;
        string file = Path.Combine(dir, "top.v");
        File.WriteAllText(file, "module top; endmodule");
        var dirty = new DirtyDocumentRef { DocumentId = Guid.NewGuid(), DisplayName = "top.v", FilePath = file };
        // A file inside the folder being deleted is affected by the deletion.
        Assert.True(FileDeleteScope.IsAffected(file, dir, isFile: false));
        var closed = new List<Guid>();
        // Each coordinator gets the same callbacks apart from three choices: the prompt's answer,
        // whether saving succeeds, and whether capturing a recovery copy succeeds. Deletion really
        // removes the file, and closing records the document id.
        FileDeletionCallbacks Callbacks(DirtyDeleteDecision decision, bool saves, bool captures) => new()
        {
            Prompt = _ => decision,
            SaveDocument = _ => saves,
            CaptureRecovery = _ => captures,
            RetainRecovery = _ => { },
            ReleaseRecovery = _ => { },
            DeleteFromDisk = () => { File.Delete(file); return true; },
            CloseDocument = d => closed.Add(d.DocumentId),
        };

        // Deleting without saving needs a recovery copy first, so a failed capture aborts. Saving
        // before deleting aborts when the save fails. Neither case removes the file or closes the
        // document.
        Assert.Equal(FileDeletionOutcome.AbortedRecoveryUnavailable,
            new FileDeletionCoordinator(Callbacks(DirtyDeleteDecision.DeleteWithoutSaving, true, false), null).Execute([dirty]));
        Assert.Equal(FileDeletionOutcome.AbortedSaveFailed,
            new FileDeletionCoordinator(Callbacks(DirtyDeleteDecision.SaveAndDelete, false, true), null).Execute([dirty]));
        Assert.True(File.Exists(file));
        Assert.Empty(closed);

        // Once both the save and the capture succeed, the file is deleted and the document is
        // closed exactly once.
        Assert.Equal(FileDeletionOutcome.Deleted,
            new FileDeletionCoordinator(Callbacks(DirtyDeleteDecision.SaveAndDelete, true, true), null).Execute([dirty]));
        Assert.False(File.Exists(file));
        Assert.Equal([dirty.DocumentId], closed);
    }

    /// <summary>
    /// Every operation goes to the real file system except `Replace`. That call throws an
    /// `IOException` whose HResult the test below expects to be classified as `FileLocked`.
    /// </summary>
    private sealed class LockedOnReplace : IEditorFileSystem
    {
        private readonly RealEditorFileSystem _disk = new();
        public bool FileExists(string path) => _disk.FileExists(path);
        public byte[] ReadAllBytes(string path) => _disk.ReadAllBytes(path);
        public void WriteAllBytesWithFlush(string path, byte[] bytes) => _disk.WriteAllBytesWithFlush(path, bytes);
        public void Replace(string s, string d, string b) => throw new IOException("in use", unchecked((int)0x80070020));
        public void Move(string s, string d) => _disk.Move(s, d);
        public void Delete(string path) => _disk.Delete(path);
        public FileStamp GetStamp(string path) => _disk.GetStamp(path);
    }

    [Fact]
    public void SavesKeepTheEncodingAndAFailedSaveIsClassifiedAndLeavesTheFileIntact()
    {
        string dir = Directory.CreateTempSubdirectory("rtl-save").FullName;
        string path = Path.Combine(dir, "top.sv");
        var utf16 = new SourceTextEncoding(HdlSourceEncodingKind.Utf16Le);

        // Saving and reloading in UTF-16 LE keeps the text, encoding and CRLF style, and the file
        // is judged safe to round-trip.
        var saved = new AtomicSourceFileWriter().Save(path, "module top;\r\nendmodule", utf16);
        Assert.True(saved.Succeeded);
        var loaded = SourceFileService.Load(path);
        Assert.Equal("module top;\r\nendmodule", loaded.Text);
        Assert.Equal(utf16, loaded.Encoding);
        Assert.Equal(NewlineStyle.CrLf, loaded.Newline);
        Assert.True(loaded.IsSafeToRoundTrip);
        var baseline = DocumentDiskBaseline.Capture(path);
        byte[] before = File.ReadAllBytes(path);

        // The writer fails at the `Replace` stage, which is classified as a retryable lock. The
        // original bytes are unchanged, and the folder holds only the original file. The disk
        // baseline also compares as `Unchanged`.
        var failed = new AtomicSourceFileWriter(new LockedOnReplace()).Save(path, "changed", utf16);
        var failure = SaveFailureClassifier.Classify(failed.Exception, failed.FailedStage, path);
        Assert.False(failed.Succeeded);
        Assert.Equal(SourceSaveStage.Replace, failed.FailedStage);
        Assert.Equal(SaveFailureCategory.FileLocked, failure.Category);
        Assert.True(failure.CanRetry);
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.Single(Directory.GetFiles(dir)); // the temporary copy is gone
        Assert.Equal(DiskComparison.Unchanged, baseline.CompareWith(DocumentDiskBaseline.Capture(path)));

        // Saving into a folder that does not exist is classified as `MissingDirectory`.
        var missingFolder = new AtomicSourceFileWriter().Save(Path.Combine(dir, "gone", "a.v"), "x", SourceTextEncoding.Default);
        Assert.Equal(SaveFailureCategory.MissingDirectory,
            SaveFailureClassifier.Classify(missingFolder.Exception, missingFolder.FailedStage, "a.v").Category);
    }

    [Fact]
    public void AFileChangedOrDeletedOnDiskIsAConflict()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("rtl-disk").FullName, "a.v");
        File.WriteAllText(path, "module a; endmodule");
        var baseline = DocumentDiskBaseline.Capture(path);

        File.AppendAllText(path, "// edited elsewhere");
        // Appending changes the file's size, and its write time is moved five seconds past the
        // baseline. Either difference makes the new capture compare as `Changed`.
        File.SetLastWriteTimeUtc(path, baseline.LastWriteTimeUtc.AddSeconds(5));
        var changed = DocumentDiskBaseline.Capture(path);
        Assert.Equal(DiskComparison.Changed, baseline.CompareWith(changed));
        // A file changed elsewhere offers `Reload`. A file that is missing does not offer it.
        var conflict = SaveFailureClassifier.ExternalConflict(path, baseline.DescribeChange(changed), DiskComparison.Changed);
        Assert.Equal(SaveFailureCategory.FileReplacedExternally, conflict.Category);
        Assert.True(conflict.Actions.HasFlag(SaveRecoveryActions.Reload));

        File.Delete(path);
        Assert.Equal(DiskComparison.Missing, baseline.CompareWith(DocumentDiskBaseline.Capture(path)));
        Assert.False(SaveFailureClassifier.ExternalConflict(path, "", DiskComparison.Missing).Actions.HasFlag(SaveRecoveryActions.Reload));
    }

    [Fact]
    public void SaveAllReportsWhatWasSavedAndWhatStillHasChanges()
    {
        var a = new SaveAllCandidate(Guid.NewGuid(), "a.v", "/w/a.v");
        var b = new SaveAllCandidate(Guid.NewGuid(), "b.v", "/w/b.v");
        var untitled = new SaveAllCandidate(Guid.NewGuid(), "Untitled-1", null);
        // Document `a` saves successfully and the untitled document is cancelled. Document `b`
        // throws, and the coordinator must catch that and classify it instead of stopping.
        var coordinator = new SaveAllCoordinator(c => c.DocumentId == a.DocumentId
            ? DocumentSaveOutcome.Success(c.DocumentId, c.DisplayName, c.FilePath!, renamed: false)
            : c.IsUntitled
                ? DocumentSaveOutcome.Cancelled(c.DocumentId, c.DisplayName, null)
                : throw new UnauthorizedAccessException("denied"));

        var result = coordinator.SaveAll([a, b, untitled]);

        // One saved and two still dirty gives `PartiallySaved`, which does not let closing
        // continue. The summary lists saved files with their paths, and an empty list reports
        // `NothingToSave`.
        Assert.Equal(SaveAllStatus.PartiallySaved, result.Status);
        Assert.False(result.MayContinueClosing);
        Assert.Equal(["b.v", "Untitled-1"], result.StillDirty.Select(o => o.DisplayName));
        Assert.Equal(SaveFailureCategory.UnauthorizedAccess, result.Failed.Single().Failure!.Category);
        Assert.StartsWith("Saved 1 file(s):\n  a.v (/w/a.v)\n\n2 file(s) still have unsaved changes:", result.BuildSummary());
        Assert.Equal(SaveAllStatus.NothingToSave, coordinator.SaveAll([]).Status);
    }
}
