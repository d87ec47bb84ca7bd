/*
 * Exercises the rename refactoring against a fake editor whose open buffers live in memory while
 * closed files sit in a temp folder on disk. PlanOf builds a plan the way the planner would, with
 * one site per whole-word match. The tests send that plan through RenameTransaction.Apply and
 * RenameJournal undo/redo, check that a plan is refused when a file changed after the preview, and
 * run new names through the real name validator.
 */
using ICSharpCode.AvalonEdit.Document;
using TalnoLor.CodeActions;
using TalnoLor.Files;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.Inspector;
using TalnoLor.Refactoring;

namespace TalnoLor.Tests;

public sealed class RefactoringTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance for each test, so each test gets its own empty folder, and
    /// Dispose removes that folder with everything written into it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("rename").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>The editor as the rename sees it: the open buffers by path, and the disk.</summary>
    private sealed class Editor(Dictionary<string, TextDocument> open) : IRenameEnvironment
    {
        /// <summary>
        /// A real file system and the atomic writer mean that closed files are really rewritten
        /// inside the temp folder, so the tests can read the result back with File.ReadAllText.
        /// </summary>
        public IEditorFileSystem FileSystem { get; } = new RealEditorFileSystem();
        public ISourceFileWriter Writer { get; } = new AtomicSourceFileWriter();
        /// <summary>
        /// Holds the buffer text after each open-document edit, which lets a test prove that no
        /// buffer was touched.
        /// </summary>
        public List<string> Edited { get; } = [];

        /// <summary>
        /// Paths are matched through RtlProjectFilePolicy.AreSameFile rather than by dictionary
        /// key, so the lookup follows the same path-equality rule as the product. When nothing
        /// matches, FirstOrDefault yields a pair with a null Value, the pattern fails, and null
        /// marks the file as closed.
        /// </summary>
        public RenameOpenDocument? FindOpenDocument(string normalizedPath) =>
            open.FirstOrDefault(o => RtlProjectFilePolicy.AreSameFile(o.Key, normalizedPath)) is { Value: { } document }
                ? new RenameOpenDocument(document, Guid.Empty, 1, false)
                : null;

        /// <summary>
        /// The writability probe and the disk-write hooks do nothing, so only the transaction's own
        /// work shows up in a test.
        /// </summary>
        public string? ProbeWritable(string normalizedPath) => null;
        public void BeforeDiskWrite(string normalizedPath) { }
        public void AfterDiskWrite(string normalizedPath, FileStamp stamp) { }
        public void OnOpenDocumentEdited(RenameOpenDocument document) => Edited.Add(document.Document.Text);
    }

    /// <summary>A plan renaming every whole-word <paramref name="oldName"/> of each file, as the planner lays one out.</summary>
    private static RenamePlan PlanOf(string oldName, string newName, params (string Path, string Text, bool Open)[] files)
    {
        // The first file is given as the declaring file, so at least one file must be passed.
        var target = new RenameTarget(oldName, HdlSymbolKind.Port, "Port", "module sub", files[0].Path, 1, "sub.din");
        // Each whole-word, case-sensitive match becomes a site spanning oldName.Length characters.
        // Open files carry Guid.Empty, the same id that Editor.FindOpenDocument hands back, while
        // closed files carry null.
        var sites = files.Select(f => new RenameFileSites(
            new RenameSourceDocument(f.Path, f.Text, false, f.Open, f.Open ? Guid.Empty : null, 1, SourceTextEncoding.Default,
                null, HdlSymbolInfoIndex.Empty("p", f.Path, 1, 1)),
            SearchMatcher.FindMatches(f.Text, oldName, wholeWord: true, caseSensitive: true)
                .Select(offset => new RenameSite(f.Path, 1, 1, offset, oldName.Length, oldName, "", 1,
                    InspectorReferenceCategory.Read, "Reference", "module sub", ""))
                .ToList())).ToList();
        var analysis = new RenameAnalysis(target, sites, [], [], [], new HashSet<string> { "sub", "top" },
            new HashSet<string>(), _ => false, true, "p", 1);
        // Each site turns into one SourceEdit. The expected final text comes from a plain string
        // Replace, which agrees with the site edits only when oldName never appears inside a
        // longer word; "din" in these texts qualifies, because "dout" does not contain it.
        var edits = sites.Select(s => new RenameFileEdit(s.Document, s.Sites,
            s.Sites.Select(site => new SourceEdit(s.FilePath, site.Offset, site.Length, oldName, newName)).ToList(),
            s.Document.Text.Replace(oldName, newName))).ToList();
        // The verdict comes from the real RenameNameValidator, so IsApplicable and Verdict.Problem
        // reflect production validation.
        return new RenamePlan(analysis, newName, RenameNameValidator.Validate(analysis, newName), edits);
    }

    [Fact]
    public void PortRenameAcrossAnOpenAndAClosedFileUndoesAndRedoesAsOneStep()
    {
        string subPath = Path.Combine(_folder, "sub.v");
        string topPath = Path.Combine(_folder, "top.v");
        const string subText = "module sub(input din, output dout);\n  assign dout = din;\nendmodule\n";
        const string topText = "module top(input a, output y);\n  sub u0 (.din(a), .dout(y));\nendmodule\n";
        // Only top.v is written to disk; sub.v exists only as the open buffer.
        File.WriteAllText(topPath, topText);
        var sub = new TextDocument(subText);
        var editor = new Editor(new() { [subPath] = sub });
        var journal = new RenameJournal();
        RenamePlan plan = PlanOf("din", "data_in", (subPath, subText, true), (topPath, topText, false));
        Assert.True(plan.IsApplicable);

        // The entry is recorded before the apply runs, and its ApplyToken ties the transaction to
        // it; the entry is marked Applied only once the apply has returned.
        RenameJournalEntry entry = journal.Record(plan);
        RenameOutcome applied = RenameTransaction.Apply(plan, editor, entry.ApplyToken);
        entry.State = RenameHistoryState.Applied;

        Assert.True(applied.Succeeded);
        // Two files count as changed: one buffer and one disk file.
        Assert.Equal(2, applied.FilesChanged.Count);
        Assert.Equal(subText.Replace("din", "data_in"), sub.Text);
        Assert.Equal(topText.Replace("din", "data_in"), File.ReadAllText(topPath));
        // An undo request on the sub buffer (redo flag false) is routed to the rename entry, so
        // the editor's undo reverts both files together.
        Assert.Equal(RenameHistoryRoute.UndoRename, journal.RouteFor(sub, false, out RenameJournalEntry? routed));
        Assert.Same(entry, routed);

        Assert.True(journal.Undo(entry, editor).Succeeded);
        Assert.Equal(subText, sub.Text);
        Assert.Equal(topText, File.ReadAllText(topPath));
        // Once the rename is undone, a redo request on the same buffer routes to RedoRename.
        Assert.Equal(RenameHistoryRoute.RedoRename, journal.RouteFor(sub, true, out _));

        Assert.True(journal.Redo(entry, editor).Succeeded);
        Assert.Equal(topText.Replace("din", "data_in"), File.ReadAllText(topPath));
        // sub.v has two occurrences of din, yet a single buffer undo brings back subText, so the
        // redo landed in the buffer as one undo step.
        sub.UndoStack.Undo();
        Assert.Equal(subText, sub.Text);
    }

    [Fact]
    public void RenameOfAFileChangedSincePreviewChangesNothing()
    {
        string subPath = Path.Combine(_folder, "sub.v");
        string topPath = Path.Combine(_folder, "top.v");
        const string subText = "module sub(input din);\nendmodule\n";
        const string topText = "module top; sub u0 (.din(1'b0)); endmodule\n";
        var sub = new TextDocument(subText);
        var editor = new Editor(new() { [subPath] = sub });
        RenamePlan plan = PlanOf("din", "data_in", (subPath, subText, true), (topPath, topText, false));
        // Disk now differs from the topText that the plan captured, so the plan is stale.
        File.WriteAllText(topPath, topText + "// edited\n");

        // A plain object serves as the token here, with no journal entry behind it.
        RenameOutcome outcome = RenameTransaction.Apply(plan, editor, new object());

        Assert.Equal(RenameOutcomeKind.Refused, outcome.Kind);
        Assert.Contains("top.v changed since the preview", outcome.Message);
        // sub.v comes first in the plan, yet its buffer is unchanged and Edited is empty, so the
        // staleness check ran before any edit was made.
        Assert.Equal(subText, sub.Text);
        Assert.Empty(editor.Edited);
    }

    [Fact]
    public void NewNameMustBeAnIdentifierAndNotAKeyword()
    {
        const string text = "module sub(input din);\nendmodule\n";
        // "3x" starts with a digit, "wire" is a Verilog keyword, and renaming din to din gives a
        // plan that cannot be applied.
        Assert.Equal(RenameNameProblem.NotAnIdentifier, PlanOf("din", "3x", ("sub.v", text, true)).Verdict.Problem);
        Assert.Equal(RenameNameProblem.ReservedWord, PlanOf("din", "wire", ("sub.v", text, true)).Verdict.Problem);
        Assert.False(PlanOf("din", "din", ("sub.v", text, true)).IsApplicable);
    }
}
