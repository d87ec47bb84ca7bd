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

        var file = StartupOpenRequest.Parse(["", source, dir]);
        Assert.Equal(StartupOpenKind.EditorFile, file.Kind);
        Assert.Equal(1, file.IgnoredArgumentCount);
        Assert.Equal(StartupOpenKind.Project, StartupOpenRequest.Parse([dir]).Kind);
        Assert.Equal(StartupOpenKind.None, StartupOpenRequest.Parse([]).Kind);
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

        var files = DroppedItemRequest.Classify([a, b]);
        Assert.Equal(DropActionKind.OpenFiles, files.Action);
        Assert.Equal([a], files.Files);
        Assert.Equal([b], files.SkippedFiles);
        Assert.Equal(DropActionKind.Rejected, DroppedItemRequest.Classify([a, dir]).Action);
        Assert.Equal(DropActionKind.OpenFolder, DroppedItemRequest.Classify([dir]).Action);
        Assert.False(DroppedItemRequest.Classify([b]).IsAcceptable);
    }
}
