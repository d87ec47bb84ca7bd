using TalnoLor.Recovery;
using TalnoLor.Shutdown;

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
        crashed.Dispose(); // no MarkSessionClean: the run "crashed"

        var clean = new DocumentRecoveryService(root, new RealRecoveryFileSystem());
        clean.StartSession();
        clean.NotifyDirty(Guid.NewGuid(), null, "Untitled-1", isUntitled: true, () => "kept only while dirty");
        clean.MarkSessionClean();

        var next = new DocumentRecoveryService(root, new RealRecoveryFileSystem());
        next.StartSession();
        var entry = Assert.Single(next.LoadRecoverableDocuments());
        Assert.Equal(RecoveryDisposition.CrashCandidate, entry.Disposition);
        Assert.Equal(RecoveryEntryClassification.Valid, entry.Classification);
        Assert.Equal(OriginalFileStatus.Unchanged, entry.OriginalStatus);
        Assert.Equal(source, entry.Metadata!.OriginalPath);
        Assert.Equal("module top(input clk); endmodule", File.ReadAllText(entry.ContentPath));

        next.MarkRestored(entry.MetaPath);
        Assert.Empty(next.LoadRecoverableDocuments());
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
        File.AppendAllText(next.LoadRecoverableDocuments()[0].ContentPath, " tampered");
        var entry = Assert.Single(next.LoadRecoverableDocuments());
        Assert.Equal(RecoveryDisposition.Corrupt, entry.Disposition);
        Assert.Contains("checksum", entry.CorruptReason);
    }

    [Fact]
    public void ShutdownStopsWhenTheUserCancelsAndLeavesDiscardedWorkToRecovery()
    {
        var ran = new List<ShutdownStep>();
        ShutdownCallbacks Steps(ShutdownStepStatus documents) => new()
        {
            PersistDocuments = () => { ran.Add(ShutdownStep.Documents); return new(ShutdownStep.Documents, documents); },
            PersistProject = () => { ran.Add(ShutdownStep.Project); return new(ShutdownStep.Project, ShutdownStepStatus.NothingToDo); },
            PersistSessionState = () => { ran.Add(ShutdownStep.SessionState); return new(ShutdownStep.SessionState, ShutdownStepStatus.Saved); },
            PersistSettings = () => throw new IOException("settings.json is locked"),
            FinalizeRecovery = () => new(ShutdownStep.RecoveryFinalization, ShutdownStepStatus.NothingToDo),
        };

        var cancelled = new ShutdownCoordinator(Steps(ShutdownStepStatus.CanceledByUser), null).Execute();
        Assert.False(cancelled.ShouldClose);
        Assert.Equal([ShutdownStep.Documents], ran);

        var discarded = new ShutdownCoordinator(Steps(ShutdownStepStatus.Discarded), null).Execute();
        Assert.True(discarded.ShouldClose);
        Assert.True(discarded.HasFailures);
        Assert.False(discarded.MayMarkSessionClean);
        Assert.Contains("Settings: settings.json is locked", discarded.BuildFailureSummary());
    }
}
