using System.IO;
using TalnoLor.Project;

namespace TalnoLor.Tests;

public sealed class ProjectTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rtlproj-" + Guid.NewGuid().ToString("N"));
    private readonly string _projectDir;

    public ProjectTests()
    {
        _projectDir = Path.Combine(_root, "proj");
        Directory.CreateDirectory(Path.Combine(_projectDir, "rtl"));
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    private string WriteFile(string relative, string text)
    {
        string path = Path.Combine(_projectDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void SavedAndLoadedProjectKeepsFilesProjectRelative()
    {
        string top = WriteFile("rtl/top.v", "module top; endmodule\n");
        string projectFile = Path.Combine(_projectDir, "demo.rtlstation");
        var project = new RtlProject { ProjectName = "demo", TopModuleName = "top" };
        project.RtlFiles.Add(new RtlProjectFile { FilePath = ProjectPathPolicy.ToStoredPath(_projectDir, top) });
        project.IsDirty = true;

        RtlProjectFileStore.Save(project, projectFile);
        RtlProject loaded = RtlProjectFileStore.Load(projectFile);

        Assert.False(project.IsDirty);
        string stored = Assert.Single(loaded.RtlFiles).FilePath;
        Assert.Equal("rtl/top.v", stored);
        Assert.DoesNotContain(_projectDir, File.ReadAllText(projectFile));
        Assert.DoesNotContain("projectFilePath", File.ReadAllText(projectFile), StringComparison.OrdinalIgnoreCase);
        Assert.Equal(Path.GetFullPath(projectFile), loaded.ProjectFilePath);
        ProjectPathResolution resolution = ProjectPathPolicy.Resolve(_projectDir, stored);
        Assert.Equal(ProjectPathKind.ProjectRelative, resolution.Kind);
        Assert.True(ProjectPathPolicy.AreSameFile(top, resolution.Absolute));
    }

    [Fact]
    public void UnknownFileKeysSurviveAndRetiredKeysAreDropped()
    {
        string projectFile = Path.Combine(_projectDir, "old.rtlstation");
        File.WriteAllText(projectFile,
            "{\"schemaVersion\":1,\"rtlFiles\":[{\"filePath\":\"a.v\",\"isProjectRelated\":true,\"vendorTag\":7}],\"includeDirectories\":null}");

        RtlProject loaded = RtlProjectFileStore.Load(projectFile);
        RtlProjectFileStore.Save(loaded, projectFile);
        string json = File.ReadAllText(projectFile);

        Assert.Empty(loaded.IncludeDirectories);
        Assert.Contains("\"vendorTag\": 7", json);
        Assert.DoesNotContain("isProjectRelated", json);
    }

    [Fact]
    public void RelativePathLeavingTheProjectIsBlockedButAbsoluteIsAnExternalReference()
    {
        string outside = Path.Combine(_root, "shared", "x.v");

        Assert.Equal(ProjectPathKind.EscapesProjectRoot, ProjectPathPolicy.Resolve(_projectDir, "../shared/x.v").Kind);
        Assert.Null(ProjectPathPolicy.Resolve(_projectDir, "../shared/x.v").Absolute);
        Assert.Equal(ProjectPathKind.ExternalAbsolute, ProjectPathPolicy.Resolve(_projectDir, outside).Kind);
        Assert.Equal(ProjectPathKind.Invalid, ProjectPathPolicy.Resolve(_projectDir, "  ").Kind);
        Assert.Equal(Path.GetFullPath(outside), ProjectPathPolicy.ToStoredPath(_projectDir, outside));
    }

    [Fact]
    public void IncludeDirectoryOutsideTheProjectRootIsStoredRelativeAndResolvesAsExternal()
    {
        string sibling = Path.Combine(_root, "common", "inc");
        Directory.CreateDirectory(sibling);

        string stored = ProjectIncludeDirectoryService.ToStoredPath(_projectDir, sibling);
        ProjectIncludeDirectory described = Assert.Single(ProjectIncludeDirectoryService.Describe([stored], _projectDir));

        Assert.Equal(Path.Combine("..", "common", "inc"), stored);
        Assert.Equal(ProjectPathKind.ExternalRelative, described.Kind);
        Assert.True(described.Exists);
        Assert.True(ProjectPathPolicy.AreSameFile(sibling, described.AbsolutePath));
        Assert.Null(ProjectIncludeDirectoryService.ValidateForAdd(sibling, _projectDir, []));
        Assert.NotNull(ProjectIncludeDirectoryService.ValidateForAdd(sibling, _projectDir, [stored]));
    }
}
