/*
 * Covers three search paths. A temp folder tree is scanned and searched by file name, including
 * file-count limits and a missing root. Project files are searched for whole-word content with a
 * binary skip and a match cap. The result navigator wraps around, and the coordinator lets only
 * the newest request publish.
 */
using TalnoLor.Files;
using TalnoLor.Project;

namespace TalnoLor.Tests;

public class SearchTests
{
    [Fact]
    public void FolderNameSearchScansEveryLevelAndOrdersByName()
    {
        // The tree has three files at three depths: root, rtl and rtl/core.
        string root = Directory.CreateTempSubdirectory("rtl-folder").FullName;
        Directory.CreateDirectory(Path.Combine(root, "rtl", "core"));
        File.WriteAllText(Path.Combine(root, "alu_tb.sv"), "");
        File.WriteAllText(Path.Combine(root, "rtl", "core", "ALU.v"), "");
        File.WriteAllText(Path.Combine(root, "rtl", "top.v"), "");

        var scan = FolderTreeScanner.Scan(root, FolderScanLimits.Default, RealFolderScanFileSystem.Instance);
        // "alu" matches ALU.v and alu_tb.sv regardless of case and leaves out top.v; the expected
        // order puts ALU.v first.
        var results = FolderFileSearch.BuildResults(scan.Files, root, "alu");

        Assert.False(scan.IsPartial);
        Assert.Equal(3, scan.Files.Count);
        Assert.Equal(["ALU.v", "alu_tb.sv"], results.Select(r => r.FileName));
        Assert.Equal(Path.Combine("rtl", "core"), results[0].RelativeDirectory);
        // A file directly under the root has an empty relative directory, which is shown as
        // "(root)".
        Assert.Equal("(root)", FolderFileSearch.DisplayLocation(results[1]));

        // With a limit of 2, the three-file tree stops early; even a Completed outcome then gets a
        // message flagged as partial.
        var limited = FolderTreeScanner.Scan(root, new FolderScanLimits(2, 32), RealFolderScanFileSystem.Instance);
        Assert.True(limited.HitFileLimit);
        Assert.StartsWith("Partial results: only the first 2 files", FolderSearchCoordinator.MessageFor(FolderSearchOutcome.Completed, limited));
        // A missing root comes back as RootUnavailable instead of throwing.
        Assert.True(FolderTreeScanner.Scan(Path.Combine(root, "gone"), FolderScanLimits.Default, RealFolderScanFileSystem.Instance).RootUnavailable);
    }

    [Fact]
    public void ProjectContentSearchFindsWholeWordsAcrossFiles()
    {
        string root = Directory.CreateTempSubdirectory("rtl-content").FullName;
        // a.v has three candidates: "input clk", clk_div and CLK. b.sv has clk only inside a
        // comment.
        File.WriteAllText(Path.Combine(root, "a.v"), "module a(input clk);\n  wire clk_div;\n  always @(posedge CLK) q <= d;\nendmodule\n");
        File.WriteAllText(Path.Combine(root, "b.sv"), "// clk\nmodule b; endmodule\n");
        // c.v holds raw bytes, and the search expects to skip it as binary.
        File.WriteAllBytes(Path.Combine(root, "c.v"), [0x63, 0x6C, 0x6B, 0x00, 0x01]);
        var files = new[] { "a.v", "b.sv", "c.v", "../outside.v" }.Select(p => new RtlProjectFile { FilePath = p });

        var entries = ProjectSearchScope.Resolve(files, root);
        var report = ContentSearchEngine.Search(ProjectSearchScope.ContentCandidates(entries), null, root, "clk",
            wholeWord: true, ContentSearchLimits.Default, RealContentSearchFileSystem.Instance);

        Assert.Equal(2, report.FilesWithMatches);
        Assert.Equal(3, report.TotalMatches); // clk_div is not a whole word; CLK matches case-insensitively
        Assert.Equal(1, report.SkippedBinary);
        var a = report.Groups[0];
        Assert.Equal("a.v", a.FileName);
        Assert.Equal((3, 20), (a.Matches[1].Line, a.Matches[1].Column));
        // The preview drops the leading spaces, so PreviewMatchStart is measured within the
        // trimmed text and not by the column.
        Assert.Equal("always @(posedge CLK) q <= d;", a.Matches[1].Preview);
        Assert.Equal("CLK", a.Matches[1].Preview.Substring(a.Matches[1].PreviewMatchStart, a.Matches[1].PreviewMatchLength));
        Assert.Equal("Partial results: 1 binary file(s) skipped.", FolderPanelMessages.PartialSummary(report));

        // With a cap of one match in total, the report flags the limit and marks the first group
        // as cut short.
        var capped = ContentSearchEngine.Search(ProjectSearchScope.ContentCandidates(entries), null, root, "clk", true,
            ContentSearchLimits.Default with { MaxTotalMatches = 1 }, RealContentSearchFileSystem.Instance);
        Assert.True(capped.HitResultLimit);
        Assert.True(capped.Groups[0].Truncated);
    }

    [Fact]
    public void ResultNavigationWrapsAndAnOldSearchCannotPublish()
    {
        var navigator = new SearchResultNavigator();
        // Right after Reset nothing is selected, so Previous wraps to the last index, 2, and Next
        // from there wraps to 0, which is shown counting from 1 as "1 of 3".
        navigator.Reset(3);
        Assert.Equal("3 results", navigator.PositionText);
        Assert.Equal(2, navigator.Previous());
        Assert.Equal(0, navigator.Next());
        Assert.Equal("1 of 3", navigator.PositionText);

        using var coordinator = new FolderSearchCoordinator();
        // Starting a second request cancels the first request's token and blocks it from
        // publishing. The second request still counts as superseded if its root is no longer
        // current.
        var (first, token) = coordinator.BeginRequest();
        var (second, _) = coordinator.BeginRequest();
        Assert.True(token.IsCancellationRequested);
        Assert.False(coordinator.MayPublish(first));
        Assert.Equal(FolderSearchOutcome.Superseded, coordinator.Classify(first, null, true));
        Assert.Equal(FolderSearchOutcome.Completed, coordinator.Classify(second, null, true));
        Assert.Equal(FolderSearchOutcome.Superseded, coordinator.Classify(second, null, rootIsCurrent: false));
    }
}
