/*
 * Tests the SQLite snapshot store directly: publishing inside a transaction, replacing the current
 * generation, reading rows back, and quarantining a file that is not a database. A second test
 * runs a real project check, publishes it through AnalysisSnapshotRepository, loads it back, and
 * detects which files changed since it was published.
 */
using TalnoLor.AppServices;
using TalnoLor.Snapshots;

namespace TalnoLor.Tests;

public class SnapshotTests
{
    /// <summary>
    /// Identities built here differ only in the top module name.
    /// </summary>
    private static SnapshotIdentity Identity(string top) => new("p1", SnapshotScope.Project, "", top, "/w/top.v",
        "policy", "", "", "", "", "top.v", "engine-1");

    /// <summary>
    /// Inside one immediate transaction, this inserts a snapshot with one file, one diagnostic and
    /// one document blob, finishes it and makes it current. With commit false the whole transaction
    /// rolls back, but the id is still returned.
    /// </summary>
    private static long Publish(SqliteSnapshotStore store, SnapshotIdentity identity, string diagnostic, bool commit = true)
    {
        using var tx = store.BeginImmediate();
        long id = store.InsertSnapshot(tx, SnapshotScope.Project, "", "1.0.74", identity, 7, 3, 1, 1);
        using (var files = store.FileInserter(tx)) files.Insert(id, "/w/top.v", "abc", RtlLanguage.Verilog.ToString());
        using (var diagnostics = store.DiagnosticInserter(tx)) diagnostics.Insert(id, 0, 2, "/w/top.v", 4, 1, "R1", diagnostic);
        using (var documents = store.DocumentInserter(tx)) documents.Insert(id, "/w/top.v", SnapshotSchema.DocumentStructure, new byte[] { 1, 2 });
        store.FinishSnapshot(tx, id, 1, 1);
        store.MakeCurrent(tx, id, SnapshotScope.Project, "");
        if (commit) tx.Commit(); else tx.Rollback();
        return id;
    }

    [Fact]
    public void APublishedSnapshotLoadsBackAndReplacesTheOldGeneration()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("rtl-snap").FullName, "analysis.sqlite");
        var store = new SqliteSnapshotStore(path);
        store.OpenOrCreate(out string? quarantined);
        Assert.Null(quarantined);

        // Two committed publishes for top are followed by one rolled back, so the second stays
        // current.
        long first = Publish(store, Identity("top"), "{\"m\":\"first\"}");
        long second = Publish(store, Identity("top"), "{\"m\":\"second\"}");
        Publish(store, Identity("other"), "{\"m\":\"superseded\"}", commit: false);

        var current = store.ReadCurrent(SnapshotScope.Project, "")!;
        Assert.Equal(second, current.Id);
        Assert.Equal(Identity("top").Hash, current.IdentityHash);
        // The hierarchy stamp of 7 passed to InsertSnapshot comes back, along with a count of one
        // for diagnostics and one for files.
        Assert.Equal((1, 1, 7L), (current.DiagnosticCount, current.FileCount, current.HierarchyStamp));
        Assert.Equal(["{\"m\":\"second\"}"], store.ReadDiagnosticPage(second, 0, 10));
        Assert.Equal(RtlLanguage.Verilog, store.ReadFiles(second).Single().Language);
        Assert.Equal(new byte[] { 1, 2 }, store.ReadDocument(second, "/w/top.v", SnapshotSchema.DocumentStructure));
        // Once the second snapshot becomes current, the first one has no diagnostics left.
        Assert.Equal(0, store.CountDiagnostics(first));
        store.Close();

        // Overwriting the database with text makes the reopen move it to path + ".bad" and start
        // an empty store.
        File.WriteAllText(path, "this is not a database file at all, just text");
        var reopened = new SqliteSnapshotStore(path);
        reopened.OpenOrCreate(out quarantined);
        Assert.Equal(path + ".bad", quarantined);
        Assert.Null(reopened.ReadCurrent(SnapshotScope.Project, ""));
        reopened.Close();
    }

    [Fact]
    public void AProjectCheckPublishedLoadsBackWithItsDiagnosticsAndNamesTheFilesChangedSince()
    {
        string root = Directory.CreateTempSubdirectory("rtl-snap-project").FullName;
        // Snapshots for this session go under the temp root.
        SnapshotLocation.OverrideRootForSession(Path.Combine(root, "snapshots"));
        string dir = Path.Combine(root, "proj");
        Directory.CreateDirectory(dir);
        string top = Path.Combine(dir, "top.v"), sub = Path.Combine(dir, "sub.v");
        // top instantiates sub and also the undefined missing_block, so the check yields a
        // diagnostic that names it.
        File.WriteAllText(top, "module top(input clk, output [3:0] q);\n  sub u_sub(.clk(clk), .q(q));\n  missing_block u_missing(.clk(clk));\nendmodule\n");
        File.WriteAllText(sub, "module sub(input clk, output reg [3:0] q);\n  always @(posedge clk) q <= q + 1'b1;\nendmodule\n");
        string projectFile = Path.Combine(dir, "demo.rtlstation");
        var service = new RtlProjectService(null);
        service.NewProject(projectFile, "demo");
        Assert.True(service.AddFilesAndSave([top, sub], "Add files").Mutation.Succeeded);
        Assert.True(service.SetTopModuleAndSave(top, "top").Succeeded);
        RtlProjectCheckResult check = RtlProjectAnalysisService.CheckProject(service.Project!, service.ProjectDirectory!,
            symbolIndexRequest: new RtlSymbolIndexRequest("demo", 1));

        SnapshotIdentity identity = new("demo", SnapshotScope.Project, "", "top", top, "policy", "", "", "", "", "top.v|sub.v",
            AnalysisSnapshotRepository.EngineCompatibility());
        ProjectSnapshotPayload payload = SnapshotPayloadBuilder.FromCheck(identity, check, 1, 1,
            RtlProjectModuleIndexBuilder.ComputeCurrentFileFingerprint, service.Project!, service.ProjectDirectory!);
        using var repository = new AnalysisSnapshotRepository(projectFile);
        // The same payload publishes when the callback returns true and reports Superseded when it
        // returns false.
        Assert.Equal(SnapshotPublishOutcome.Published, repository.PublishProject(payload, () => true));
        Assert.Equal(SnapshotPublishOutcome.Superseded, repository.PublishProject(payload, () => false));

        // Loading the header recomputes each file's fingerprint, and right after publishing
        // neither file is stale.
        RestoredSnapshotHeader header = repository.TryLoadProjectHeader(identity, RtlProjectModuleIndexBuilder.ComputeCurrentFileFingerprint)!;
        Assert.Equal(1L, header.Descriptor.HierarchyStamp);
        Assert.Equal(2, header.Files.Count);
        Assert.Empty(header.StaleFiles);
        Assert.Contains(repository.ReadAllDiagnostics(header.Descriptor.Id), d => d.Message.Contains("'missing_block'", StringComparison.Ordinal));

        long id = header.Descriptor.Id;
        // Per-file semantics are read back from the snapshot, and the analyzed length matches the
        // current length of top.v.
        var provider = new SnapshotIndexProvider(repository, id, repository.SemanticsPaths(id));
        string topKey = RtlProjectModuleIndexBuilder.NormalizePath(top);
        Assert.True(provider.TryGetFileSemantics(topKey, out RtlProjectFileSemantics semantics));
        Assert.Equal(File.ReadAllText(top).Length, semantics.AnalyzedTextLength);

        // Appending to sub.v changes its fingerprint, so the next header load lists it as stale.
        File.AppendAllText(sub, "// edited\n");
        header = repository.TryLoadProjectHeader(identity, RtlProjectModuleIndexBuilder.ComputeCurrentFileFingerprint)!;
        Assert.Equal([Path.GetFileName(sub)], header.StaleFiles.Select(Path.GetFileName));
        // An identity with a different top module loads nothing.
        Assert.Null(repository.TryLoadProjectHeader(identity with { TopModuleName = "sub" }, RtlProjectModuleIndexBuilder.ComputeCurrentFileFingerprint));
    }
}
