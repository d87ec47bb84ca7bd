/*
 * Tests for crash recovery, shutdown ordering, cache clearing and storage upkeep. Most recovery
 * tests share one temporary root between several DocumentRecoveryService instances. An instance
 * that captures snapshots and is disposed without MarkSessionClean plays a crashed run. A later
 * instance over the same root then loads what the crashed run left behind. The tests that touch
 * disk each create their own temporary directory, so they share no files.
 */
using TalnoLor.Recovery;
using TalnoLor.Shutdown;
using TalnoLor.Storage;
using TalnoLor.WorkspaceCache;

namespace TalnoLor.Tests;

public class RecoveryTests
{
    [Fact]
    public void UnsavedBufferOfACrashedSessionIsOfferedAndRestored()
    {
        string root = Directory.CreateTempSubdirectory("rtl-recovery").FullName;
        string source = Path.Combine(root, "top.v");
        File.WriteAllText(source, "module top; endmodule");
        var id = Guid.NewGuid();

        var crashed = new DocumentRecoveryService(root, new RealRecoveryFileSystem());
        crashed.StartSession();
        crashed.NotifyDirty(id, source, "top.v", isUntitled: false, () => "module top(input clk); endmodule");
        Assert.True(crashed.CaptureNow(id));
        // Skipping MarkSessionClean here is what leaves this snapshot behind as a crash candidate
        // for the next session.
        crashed.Dispose(); // no MarkSessionClean: the run "crashed"

        var clean = new DocumentRecoveryService(root, new RealRecoveryFileSystem());
        clean.StartSession();
        // This session marks itself clean, so its untitled buffer must not be offered later. That
        // is why the next session expects exactly one entry.
        clean.NotifyDirty(Guid.NewGuid(), null, "Untitled-1", isUntitled: true, () => "kept only while dirty");
        clean.MarkSessionClean();

        var next = new DocumentRecoveryService(root, new RealRecoveryFileSystem());
        next.StartSession();
        var entry = Assert.Single(next.LoadRecoverableDocuments());
        Assert.Equal(RecoveryDisposition.CrashCandidate, entry.Disposition);
        Assert.Equal(RecoveryEntryClassification.Valid, entry.Classification);
        // The file top.v was not written after the snapshot, so the original still matches what
        // the snapshot was based on.
        Assert.Equal(OriginalFileStatus.Unchanged, entry.OriginalStatus);
        Assert.Equal(source, entry.Metadata!.OriginalPath);
        Assert.Equal("module top(input clk); endmodule", File.ReadAllText(entry.ContentPath));

        // After MarkRestored the same entry must no longer be loaded, as the empty result below
        // shows.
        next.MarkRestored(entry.MetaPath);
        Assert.Empty(next.LoadRecoverableDocuments());
    }

    [Fact]
    public void AnEditMadeWhileASnapshotIsWrittenIsStillSnapshotted()
    {
        string root = Directory.CreateTempSubdirectory("rtl-recovery").FullName;
        var id = Guid.NewGuid();
        var crashed = new DocumentRecoveryService(root, new RealRecoveryFileSystem());
        crashed.StartSession();
        string text = "module top; endmodule";
        Func<string> capture = null!;
        // While CaptureNow is writing, the delegate changes the text and calls NotifyDirty again.
        // This mimics typing during a snapshot while still returning the older text it saw.
        capture = () =>
        {
            string seen = text;
            text = "module top(input clk); endmodule";
            crashed.NotifyDirty(id, null, "Untitled-1", true, capture); // the user types while the snapshot is written
            return seen;
        };
        crashed.NotifyDirty(id, null, "Untitled-1", true, capture);
        Assert.True(crashed.CaptureNow(id));

        // The edit made during the first capture has to leave the document pending.
        // CaptureAllForCrash is therefore expected to attempt one document, and its snapshot holds
        // the newer text checked below.
        Assert.Equal(1, crashed.CaptureAllForCrash(TimeSpan.FromSeconds(5)).Attempted);
        crashed.Dispose();

        var next = new DocumentRecoveryService(root, new RealRecoveryFileSystem());
        next.StartSession();
        Assert.Equal("module top(input clk); endmodule", File.ReadAllText(Assert.Single(next.LoadRecoverableDocuments()).ContentPath));
    }

    [Fact]
    public void ATamperedSnapshotIsReportedCorrupt()
    {
        string root = Directory.CreateTempSubdirectory("rtl-recovery").FullName;
        var id = Guid.NewGuid();
        var crashed = new DocumentRecoveryService(root, new RealRecoveryFileSystem());
        crashed.StartSession();
        crashed.NotifyDirty(id, null, "Untitled-1", true, () => "always @(posedge clk)");
        Assert.True(crashed.CaptureNow(id));

        var next = new DocumentRecoveryService(root, new RealRecoveryFileSystem());
        next.StartSession();
        // Appending to the snapshot content after it was written makes it disagree with its
        // recorded checksum. Loading again should then flag the entry as corrupt instead of
        // offering it.
        File.AppendAllText(next.LoadRecoverableDocuments()[0].ContentPath, " tampered");
        var entry = Assert.Single(next.LoadRecoverableDocuments());
        Assert.Equal(RecoveryDisposition.Corrupt, entry.Disposition);
        Assert.Contains("checksum", entry.CorruptReason);
    }

    [Fact]
    public void ShutdownStopsWhenTheUserCancelsAndLeavesDiscardedWorkToRecovery()
    {
        var ran = new List<ShutdownStep>();
        // Each step except settings and recovery finalization records itself in ran. The settings
        // step throws, so a failing step can be seen in the result.
        ShutdownCallbacks Steps(ShutdownStepStatus documents) => new()
        {
            PersistDocuments = () => { ran.Add(ShutdownStep.Documents); return new(ShutdownStep.Documents, documents); },
            PersistProject = () => { ran.Add(ShutdownStep.Project); return new(ShutdownStep.Project, ShutdownStepStatus.NothingToDo); },
            PersistSessionState = () => { ran.Add(ShutdownStep.SessionState); return new(ShutdownStep.SessionState, ShutdownStepStatus.Saved); },
            PersistSettings = () => throw new IOException("settings.json is locked"),
            FinalizeRecovery = () => new(ShutdownStep.RecoveryFinalization, ShutdownStepStatus.NothingToDo),
        };

        // When the documents step reports CanceledByUser, shutdown is expected to stop at once:
        // the window stays open and no later step runs.
        var cancelled = new ShutdownCoordinator(Steps(ShutdownStepStatus.CanceledByUser), null).Execute();
        Assert.False(cancelled.ShouldClose);
        Assert.Equal([ShutdownStep.Documents], ran);

        // Discarded documents let shutdown carry on. The settings exception is then reported as a
        // failure, and the session may not be marked clean, so the discarded work stays
        // recoverable.
        var discarded = new ShutdownCoordinator(Steps(ShutdownStepStatus.Discarded), null).Execute();
        Assert.True(discarded.ShouldClose);
        Assert.True(discarded.HasFailures);
        Assert.False(discarded.MayMarkSessionClean);
        Assert.Contains("Settings: settings.json is locked", discarded.BuildFailureSummary());
    }

    [Fact]
    public void ClearingTheRebuildableCacheDeletesOnlyTheIndex()
    {
        string project = Path.Combine(Directory.CreateTempSubdirectory("rtl-cache").FullName, "demo.rtlstation");
        var store = new WorkspaceCacheStore(project);
        Directory.CreateDirectory(store.RecordsDirectory);
        File.WriteAllText(Path.Combine(store.RecordsDirectory, "a.json"), "{}");
        File.WriteAllText(store.ManifestPath, "{}");
        string foreign = Path.Combine(store.Directory, "notes.txt");
        File.WriteAllText(foreign, "kept");
        try
        {
            // Clear is expected to remove only the records directory and the manifest. The
            // unrelated notes.txt in the same directory must survive.
            store.Clear();

            Assert.False(Directory.Exists(store.RecordsDirectory));
            Assert.False(File.Exists(store.ManifestPath));
            Assert.False(store.HasManifest);
            Assert.Equal(0, store.RecordFileCount);
            Assert.True(File.Exists(foreign));
        }
        finally
        {
            // Removes the whole cache directory, including the file that Clear kept.
            Directory.Delete(store.Directory, recursive: true);
        }
    }

    [Fact]
    public void StorageUpkeepRemovesExpiredLeftoversAndKeepsTheRest()
    {
        string root = Directory.CreateTempSubdirectory("rtl-storage").FullName;
        string settings = Path.Combine(root, "settings.json");
        File.WriteAllText(settings, "{}");
        string staleTemp = Path.Combine(root, "settings.tmp.0123.json");
        string freshTemp = Path.Combine(root, "settings.tmp.4567.json");
        File.WriteAllText(staleTemp, "{");
        File.WriteAllText(freshTemp, "{");
        // The stale temp file is backdated three hours, while the fresh one keeps its current
        // write time. Upkeep should remove only the stale one, so TotalRemoved is 1.
        File.SetLastWriteTimeUtc(staleTemp, DateTime.UtcNow.AddHours(-3));
        string recovery = Path.Combine(root, "Recovery");
        var crashed = new DocumentRecoveryService(recovery, new RealRecoveryFileSystem());
        crashed.StartSession();
        var id = Guid.NewGuid();
        crashed.NotifyDirty(id, null, "Untitled-1", true, () => "unsaved");
        crashed.CaptureNow(id);

        // With RecoveryEnabled false and no current session, the crashed recovery entry must still
        // be loadable after upkeep, as the last assertion checks.
        var report = StorageMaintenance.Run(new StorageMaintenanceOptions(root, settings, recovery,
            Path.Combine(root, "Logs"), Path.Combine(root, "Cache"), null, RecoveryEnabled: false, CurrentRecoverySession: null));

        Assert.False(File.Exists(staleTemp));
        Assert.True(File.Exists(freshTemp));
        Assert.True(File.Exists(settings));
        Assert.Equal(1, report.TotalRemoved);
        Assert.Single(new DocumentRecoveryService(recovery, new RealRecoveryFileSystem()).LoadRecoverableDocuments());
    }

    [Fact]
    public void TheOldestEntriesBeyondTheCountBudgetAreRemovedAtStart()
    {
        string root = Directory.CreateTempSubdirectory("rtl-recovery").FullName;
        var crashed = new DocumentRecoveryService(root, new RealRecoveryFileSystem());
        crashed.StartSession();
        foreach (string text in new[] { "oldest", "middle", "newest" })
        {
            var id = Guid.NewGuid();
            crashed.NotifyDirty(id, null, text, true, () => text);
            crashed.CaptureNow(id);
            // The pause gives the three snapshots distinct times, so "oldest" is reliably the
            // oldest.
            Thread.Sleep(20);
        }

        var next = new DocumentRecoveryService(root, new RealRecoveryFileSystem());
        // Limits are applied before StartSession, so pruning at start uses a budget of two. Of the
        // three entries only "oldest" is dropped, and the rest load newest first.
        next.ApplyLimits(new RecoveryLimits { MaxEntryCount = 2 });
        next.StartSession();

        Assert.Equal(["newest", "middle"], next.LoadRecoverableDocuments().Select(e => e.Metadata!.DisplayName));
    }
}
