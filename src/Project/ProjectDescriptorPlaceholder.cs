namespace TalnoLor;

/// <summary>
/// Project Files rows listed from the descriptors a previous verified build stored in the project file,
/// shown while the hierarchy is rebuilt.
/// </summary>
internal static class ProjectDescriptorPlaceholder
{
    /// <summary>One placeholder row: its panel section and the node it shows.</summary>
    internal sealed record Row(ProjectPanelSection Section, RtlProjectHierarchyNode Node);

    /// <summary>A row for every present file that has a stored class, in project order.</summary>
    public static IReadOnlyList<Row> Rows(RtlProject project, string? projectDir)
    {
        var rows = new List<Row>();
        foreach (var file in project.RtlFiles)
        {
            if (file.IsMissing || !Enum.TryParse(file.Classification, out RtlActiveDesignFileStatus status))
                continue;
            string path;
            try { path = projectDir is null ? file.FilePath : RtlProjectFileStore.ResolvePath(projectDir, file.FilePath); }
            catch { path = file.FilePath; }
            var node = new RtlProjectHierarchyNode
            {
                FilePath = path,
                ModuleName = file.DeclaredUnits is { Count: > 0 } units ? units[0].Name : "",
            };
            switch (status)
            {
                case RtlActiveDesignFileStatus.Active:
                    rows.Add(new Row(ProjectPanelSection.Hierarchy, node));
                    break;
                case RtlActiveDesignFileStatus.TestFile:
                    node.IsTestFile = true;
                    rows.Add(new Row(ProjectPanelSection.TestFiles, node));
                    break;
                case RtlActiveDesignFileStatus.Supported:
                    node.IsSupportedFile = file.IsSupportedFile;
                    node.IsSupportFileByRole = !file.IsSupportedFile;
                    rows.Add(new Row(ProjectPanelSection.SupportedFiles, node));
                    break;
                case RtlActiveDesignFileStatus.Inactive:
                    node.IsInactiveDesign = true;
                    rows.Add(new Row(ProjectPanelSection.NotInActiveDesign, node));
                    break;
            }
        }
        return rows;
    }

    /// <summary>How many of the project's files carry a stored class.</summary>
    public static int ClassifiedCount(RtlProject project) =>
        project.RtlFiles.Count(f => Enum.TryParse(f.Classification, out RtlActiveDesignFileStatus _));
}
