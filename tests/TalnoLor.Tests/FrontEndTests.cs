using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.Tests;

public sealed class FrontEndTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fe-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Write(string relative, string text)
    {
        string path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void DefineIfdefAndIncludeAreExpandedWithTheIncludeFoundInAGivenDirectory()
    {
        Write("inc/widths.vh", "`define WIDTH 8\n");
        string top = Path.Combine(_dir, "rtl", "top.v");
        string source =
            "`include \"widths.vh\"\n" +
            "`define FAST\n" +
            "`ifdef FAST\n" +
            "wire [`WIDTH-1:0] a;\n" +
            "`else\n" +
            "wire slow;\n" +
            "`endif\n";

        HdlPreprocessResult result = HdlPreprocessor.Process(source, false, top, _dir, [Path.Combine(_dir, "inc")]);

        Assert.Empty(result.Diagnostics);
        Assert.Contains("wire [8-1:0] a;", result.PreprocessedText);
        Assert.DoesNotContain("slow", result.PreprocessedText);
        HdlIncludeRecord include = Assert.Single(result.Includes);
        Assert.Equal(Path.Combine(_dir, "inc", "widths.vh"), include.ResolvedFilePath);
        Assert.True(result.Macros.Contains("WIDTH"));
        // The line that used the macro maps back to line 4 of the including file.
        int expandedLine = result.PreprocessedText.Split('\n').ToList().FindIndex(l => l.Contains("wire [8-1:0]")) + 1;
        Assert.Equal(4, result.SourceMap.Resolve(expandedLine).OriginalLine);
    }

    [Fact]
    public void MissingIncludeIsReportedAndUndefinedMacroUseIsAnError()
    {
        string top = Path.Combine(_dir, "top.v");

        HdlPreprocessResult result = HdlPreprocessor.Process("`include \"nowhere.vh\"\nassign x = `NOPE;\n", false, top, _dir);

        Assert.Contains(result.Diagnostics, d => d.Id == "HDLX0009" && d.Line == 1);
        Assert.Contains(result.Diagnostics, d => d.Id == "HDLX0007" && d.Line == 2);
        Assert.Single(result.UnresolvedIncludes);
    }

    [Fact]
    public void FunctionLikeMacroTakesArgumentsAndDefaults()
    {
        HdlPreprocessResult result = HdlPreprocessor.Process(
            "`define ADD(a, b = 1) ((a) + (b))\nassign y = `ADD(x, 2);\nassign z = `ADD(x);\n", false, "m.v");

        Assert.Empty(result.Diagnostics);
        string text = result.PreprocessedText.Replace(" ", "");
        Assert.Contains("assigny=((x)+(2));", text);
        Assert.Contains("assignz=((x)+(1));", text);
    }

    [Fact]
    public void GoToIncludedFileResolvesThroughTheIncludeDirectories()
    {
        string header = Write("hdr/defs.svh", "// defs\n");
        string top = Write("src/top.sv", "`include \"defs.svh\"\n");

        string? resolved = HdlPreprocessor.ResolveIncludeForNavigation("  `include \"defs.svh\"", top, _dir,
            [Path.Combine(_dir, "hdr")], null, out string? requested);

        Assert.Equal("defs.svh", requested);
        Assert.Equal(header, resolved);
        Assert.Null(HdlPreprocessor.ResolveIncludeForNavigation("wire a;", top, _dir, null, null, out _));
    }

    [Fact]
    public void TimescaleIsCheckedAndNormalized()
    {
        HdlPreprocessResult ok = HdlPreprocessor.Process("`timescale 1 ns / 10 ps\n", false, "t.v");
        HdlPreprocessResult coarse = HdlPreprocessor.Process("`timescale 1ps/1ns\n", false, "t.v");

        Assert.Equal("1ns/10ps", ok.ActiveTimescale);
        Assert.Contains(coarse.Diagnostics, d => d.Id == "HDLX0006");
    }
}
