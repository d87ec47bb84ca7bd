namespace TalnoLor.Project;

/// <summary>
/// The project Files list, shaped in pure code so it is unit-testable on
/// any host: one row per file in the project, with a muted status, the
/// inactive modules the file declares (so the row can say <i>why</i> it is
/// inactive), a supported-file marker, and a remove control.
///
/// The muted prefix reads the active-design analysis
/// (<see cref="RtlActiveDesignResult"/>): nothing here is computed by the UI
/// and nothing parses Verilog.
/// </summary>
internal sealed record ProjectFileRow(
    /// <summary>The file's name, for display.</summary>
    string FileName,

    /// <summary>The path as the project stores it (maybe project-dir
    /// relative) — display and selection identity only, never a path a file
    /// is opened by, saved to or removed with: those use
    /// <see cref="RemovalPath"/>.</summary>
    string StoredPath,

    /// <summary>The absolute path the project resolves — what removal uses,
    /// so a missed file or a root folder still removes the entry the user
    /// ticked (see <see cref="RtlProjectTree.RemovePaths"/>).</summary>
    string RemovalPath,

    /// <summary>Whether the file is missing from disk.</summary>
    bool IsMissing,

    /// <summary>Muted design status; <see cref="ProjectFileStatus.NotAnalyzed"/>
    /// until the active design has been analyzed.</summary>
    ProjectFileStatus Status = ProjectFileStatus.NotAnalyzed,

    /// <summary>The modules this file declares that are inactive under the
    /// current top module, in file order; empty for a fully active file or
    /// when nothing is analyzed.</summary>
    IReadOnlyList<string> InactiveModules = null,

    /// <summary>
    /// The modules this file declares, in file order — what the user
    /// designates as IP components. Unlike
    /// <see cref="InactiveModules"/> this does not depend on a top module
    /// being analyzed: empty only when the file failed to index (a missing
    /// file), when there is no module index at all (the non-desktop
    /// preview), or when the file declares nothing a user could name.
    /// </summary>
    IReadOnlyList<string> IpModules = null,

    /// <summary>Whether every, some or none of
    /// <see cref="IpModules"/> are IP components — the drives of the
    /// row's IP switch.</summary>
    ProjectFileIpState IpState = ProjectFileIpState.None,

    /// <summary>Whether the IP control is shown at all: only when there is a
    /// module index and the file declares at least one module.</summary>
    bool IpAvailable = false,

    /// <summary>Whether the row shows the supported-file switch — the file's
    /// <see cref="RtlProjectFile.IsSupportedFile"/> flag, which drives
    /// every bit of supported-file behaviour (sorting, folder selection
    /// for verification, the Supported Files category in source views).</summary>
    bool SupportedMarked = false,

    /// <summary>
    /// Why the file is supported <b>by its type</b> rather than by the
    /// user's switch — a header, a task/function include fragment, an
    /// implicit compiler header, or a constraint file (see
    /// <see cref="RtlProjectFilePolicy.DescribeSupportRole"/>). Non-null
    /// exactly when the user-designated flag is off but the analysis
    /// classifies the file as supported: the row then explains instead of
    /// switching — those files are supported regardless of the designation.
    /// </summary>
    string SupportedByRole = null,

    /// <summary>Whether the supported-file switch can be toggled — files
    /// that are not supported by their type and are not the analyzed top
    /// module's own file.</summary>
    bool SupportedEnabled = false)
{
    /// <summary>The row's accessible name — file, stored path and, when
    /// analyzed, the status, so assistive tech reads what the sighted view
    /// shows.</summary>
    public string AccessibleName => IsMissing
        ? FileName + ", " + StoredPath + ", missing from disk"
        : Status == ProjectFileStatus.NotAnalyzed
            ? FileName + ", " + StoredPath
            : $"{FileName}, {StoredPath}, {ProjectFilesWindowModel.StatusText(this)}";

    /// <summary>Whether the supported-file option applies to this file —
    /// by the user's switch or by the file's type.</summary>
    public bool IsSupported => SupportedMarked || SupportedByRole != null;
}

/// <summary>
/// Pure shaping for the Design Manager's Files page: the project's file rows
/// with their status (active / inactive / supported / missing…), the filter,
/// the counts, and the remove control names.
/// </summary>
internal static class ProjectFilesWindowModel
{
    /// <summary>
    /// Shown in place of the list when the project has no RtlFiles, so Build returns no rows.
    /// </summary>
    public const string EmptyStateText = "This project does not contain any files.";

    /// <summary>Tooltip for every remove control of the Files page.</summary>
    public const string RemoveToolTip = "Remove from project";

    /// <summary>
    /// One row per project file, folding in the muted design prefix: a
    /// declaring file is <see cref="ProjectFileStatus.Active"/> while its top
    /// module reaches everything it declares,
    /// <see cref="ProjectFileStatus.PartiallyInactive"/> when some of its
    /// modules are left out, otherwise
    /// <see cref="ProjectFileStatus.Inactive"/>; a supported-by-type
    /// file is <see cref="ProjectFileStatus.Supported"/>; files nothing can
    /// claim — a test file, or library code beneath a top module — keep their
    /// own category status.
    /// No analysis at all (no design, or no index: the non-desktop preview)
    /// reads <see cref="ProjectFileStatus.NotAnalyzed"/>.
    ///
    /// Rows are sorted by file name, case-insensitively
    /// — with the stored path as the tie-break, so the order is
    /// deterministic, and it is set once here rather than changed when the
    /// designation changes: marking a file supported must not reshuffle the
    /// visible list.
    /// </summary>
    public static IReadOnlyList<ProjectFileRow> Build(
        RtlProject project, string projectDirectory,
        RtlActiveDesignResult design = null,
        RtlProjectModuleIndex index = null)
    {
        // The IP annotation and switch read the project's module index
        // (which files declare which modules, and which of those are
        // designated): every definition's own file, so a module declared
        // across several files is listed under each — exactly the files a
        // user must designate.
        var moduleNamesByFile = new Dictionary<string, List<string>>(
            StringComparer.OrdinalIgnoreCase);
        // Without an index every row gets empty IpModules and IpAvailable false, so no IP switch
        // is shown anywhere.
        if (index != null)
            foreach (var definitions in index.DefinitionsByName.Values)
                foreach (var definition in definitions)
                {
                    // Keys are normalized the same way as the resolved project path below, so a
                    // definition's path and a project file's path meet in one dictionary entry
                    // however each is spelled.
                    var key = RtlProjectModuleIndexBuilder.NormalizePath(
                        definition.FilePath);
                    if (!moduleNamesByFile.TryGetValue(key, out var names))
                        moduleNamesByFile[key] = names = [];
                    // A module defined more than once in the same file is listed once for that
                    // file.
                    if (!names.Contains(definition.Name))
                        names.Add(definition.Name);
                }

        // The script-analysis entry file (the current top module): its own
        // file cannot be switched to or from supported.
        var topFilePath = index != null
            ? RtlActiveDesignAnalyzer.TopFilePathOf(project, index)
            : null;

        // The designated IP component module names.
        var ipComponents = new HashSet<string>(project.IpComponents,
            StringComparer.Ordinal);

        var rows = new List<ProjectFileRow>(project.RtlFiles.Count);
        foreach (var file in project.RtlFiles)
        {
            var storedPath = file.FilePath;
            string resolved;
            try
            {
                // A stored path that cannot be resolved still yields a row. Removal then falls
                // back to the stored path, so the entry can still be removed.
                resolved = RtlProjectFileStore.ResolvePath(projectDirectory, storedPath);
            }
            catch
            {
                resolved = storedPath;
            }

            string fileName;
            try
            {
                // Path.GetFileName can throw on some malformed paths; the stored path then stands
                // in as the display name.
                fileName = Path.GetFileName(storedPath);
            }
            catch
            {
                fileName = storedPath;
            }
            // A stored path ending in a separator, such as "rtl/", has an empty file name. The
            // whole stored path is shown instead, so the row never has a blank name.
            if (string.IsNullOrEmpty(fileName))
                fileName = storedPath;
            // The analysis and the module index are looked up by the resolved, normalized path,
            // never by the stored spelling.
            var key = RtlProjectModuleIndexBuilder.NormalizePath(resolved);

            // Files the analysis does not list, and every file when there is no design, get an
            // empty list rather than null, so StatusToolTip can always count it.
            var inactive = design != null
                    && design.InactiveModulesByFile.TryGetValue(key, out var modules)
                ? modules
                : Array.Empty<string>();

            // Missing dominates; then no design / no index → NotAnalyzed;
            // every other analyzed file → Active / PartiallyInactive /
            // Inactive / Supported … from the active-design analysis.
            var status = file.IsMissing
                ? ProjectFileStatus.Missing
                : design == null || index == null
                    ? ProjectFileStatus.NotAnalyzed
                    : design.StatusOf(key) switch
                    {
                        RtlActiveDesignFileStatus.Active =>
                            inactive.Count > 0
                                ? ProjectFileStatus.PartiallyInactive
                                : ProjectFileStatus.Active,
                        RtlActiveDesignFileStatus.Inactive => ProjectFileStatus.Inactive,
                        RtlActiveDesignFileStatus.Supported => ProjectFileStatus.Supported,
                        RtlActiveDesignFileStatus.TestFile => ProjectFileStatus.TestFile,
                        RtlActiveDesignFileStatus.LibraryOnly => ProjectFileStatus.LibraryOnly,
                        _ => ProjectFileStatus.NoActiveDesign,
                    };
            // The row holds the same list as the dictionary, not a copy.
            IReadOnlyList<string> candidates = moduleNamesByFile.TryGetValue(key, out var names)
                ? names
                : Array.Empty<string>();
            // Module names match designated IP names case-sensitively. For example, with 3
            // declared modules, 0 designated gives None, 2 give Some and 3 give All. The Count ==
            // 0 test stops a file that declares nothing from reading All, since 0 == 0.
            var ipCount = candidates.Count(ipComponents.Contains);
            var ipState = candidates.Count == 0 || ipCount == 0
                ? ProjectFileIpState.None
                : ipCount == candidates.Count
                    ? ProjectFileIpState.All
                    : ProjectFileIpState.Some;

            // Why an unmarked file is supported anyway — by its type. Such a
            // file and the top module's own file get no switch.
            var supportedByRole = design != null
                && !file.IsSupportedFile
                && design.StatusOf(key) == RtlActiveDesignFileStatus.Supported
                ? SupportRoleDescription(resolved)
                : null;
            // AreSameFile is used rather than string equality, so differently spelled paths to the
            // top module's file still count as that file.
            var isTopModuleFile = topFilePath != null
                && RtlProjectFilePolicy.AreSameFile(topFilePath, resolved);

            // The switch is disabled for a file supported by its type and for the top module's own
            // file. SupportedToolTip explains which of the two applies.
            rows.Add(new ProjectFileRow(
                FileName: fileName,
                StoredPath: storedPath,
                RemovalPath: resolved,
                IsMissing: file.IsMissing,
                Status: status,
                InactiveModules: inactive,
                IpModules: candidates,
                IpState: ipState,
                IpAvailable: index != null && candidates.Count > 0,
                SupportedMarked: file.IsSupportedFile,
                SupportedByRole: supportedByRole,
                SupportedEnabled: supportedByRole is null && !isTopModuleFile));
        }

        // One deterministic order: case-insensitive file name, stored path
        // as the tie-break — independent of marking, the analysis and
        // directory enumeration.
        return [.. rows
            .OrderBy(r => r.FileName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.StoredPath, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Rows relevant to the search query (file name or stored
    /// path, case-insensitively); returns <paramref name="rows"/> unchanged
    /// for an empty query.</summary>
    public static IReadOnlyList<ProjectFileRow> Filter(
        IReadOnlyList<ProjectFileRow> rows, string query)
    {
        // A blank or whitespace query returns the same list instance, not a copy.
        if (string.IsNullOrWhiteSpace(query))
            return rows;
        // Trimming makes a query of " alu " match "alu.v".
        var needle = query.Trim();
        return [.. rows.Where(r =>
            r.FileName.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
            r.StoredPath.Contains(needle, StringComparison.OrdinalIgnoreCase))];
    }

    /// <summary>The count line under the list: "N files", or "shown of
    /// total" while a search is active.</summary>
    public static string FilteredCountText(int shown, int total) =>
        shown == total
            ? CountText(total)
            : $"{shown} of {CountText(total)}";

    /// <summary>"N files" / "1 file".</summary>
    public static string CountText(int count) => count == 1 ? "1 file" : $"{count} files";

    /// <summary>The remove control's accessible name, per file.</summary>
    public static string RemoveButtonName(string fileName) =>
        "Remove " + fileName + " from the project";

    /// <summary>
    /// A row's muted status as display text. Before an analysis the status
    /// reads "Not analyzed yet".
    /// </summary>
    public static string StatusText(ProjectFileRow row) =>
        row.Status switch
        {
            ProjectFileStatus.Active => "Active",
            ProjectFileStatus.Inactive => "Inactive",
            ProjectFileStatus.PartiallyInactive => "Partially Inactive",
            ProjectFileStatus.Supported => "Supported",
            ProjectFileStatus.TestFile => "Test file",
            ProjectFileStatus.LibraryOnly => "Library only",
            ProjectFileStatus.NoActiveDesign => "No top module",
            ProjectFileStatus.Missing => "Missing",
            _ => "Not analyzed yet",
        };

    /// <summary>
    /// The muted status's semantic brush resource — theme-owned like every
    /// other Files-page color, so the status remains a hint, never the only
    /// signal: the text carries it in words. Inactive rows use the shared
    /// <see cref="ProjectRowStateResolver"/> inactive-design tone.
    /// </summary>
    public static string StatusForegroundKey(ProjectFileRow row)
    {
        // Supported, TestFile, LibraryOnly, NoActiveDesign and NotAnalyzed all fall to the muted
        // default.
        switch (row.Status)
        {
            case ProjectFileStatus.Active:
                return "ThemeTextBrush";
            case ProjectFileStatus.Inactive:
            case ProjectFileStatus.PartiallyInactive:
                // The key is resolved through a synthetic inactive hierarchy node, so the Files
                // page always shows the same inactive tone as the project tree.
                return ProjectRowStateResolver.ForegroundKeyFor(ProjectRowStateResolver.Resolve(
                    new RtlProjectHierarchyNode { IsInactiveDesign = true }, isTopModule: false));
            case ProjectFileStatus.Missing:
                return "ThemeWarningStrongBrush";
            default:
                return "ThemeMutedTextBrush";
        }
    }

    /// <summary>The muted status's detail: what the state means — and, for
    /// a partially inactive file, exactly which of its modules the top
    /// module leaves out.</summary>
    public static string StatusToolTip(ProjectFileRow row) =>
        row.Status switch
        {
            ProjectFileStatus.Active =>
                "Part of the active design.",
            ProjectFileStatus.Inactive =>
                "Not part of the active design: nothing this file declares is reached from the top module.",
            ProjectFileStatus.PartiallyInactive =>
                "Part of the active design, but the top module does not reach "
                + (row.InactiveModules.Count == 1 ? "module " : "modules ")
                + string.Join(", ", row.InactiveModules.Select(m => "'" + m + "'"))
                + " in this file.",
            ProjectFileStatus.Supported => row.SupportedByRole != null
                ? "A supported file: this " + row.SupportedByRole + " supports the project by its type."
                : "A supported file: marked Supported, listed under Supported Files.",
            ProjectFileStatus.TestFile =>
                "A test file, listed under Test Files.",
            ProjectFileStatus.LibraryOnly =>
                "Marked library-only.",
            ProjectFileStatus.NoActiveDesign =>
                "No top module is selected, so no file is active or inactive yet.",
            ProjectFileStatus.Missing =>
                "The file is not found on disk.",
            _ => "The project has not been analyzed yet. Refresh the project to see each file's state.",
        };

    /// <summary>The IP switch's accessible name, per file.</summary>
    public static string IpToggleName(string fileName) =>
        "IP component, " + fileName;

    /// <summary>
    /// The IP switch's detail: which modules the control designates — the
    /// mechanism behind the switch, since IP components are designated by
    /// module name. A row with no analysis yet or no module names says so.
    /// </summary>
    public static string IpToolTip(ProjectFileRow row)
    {
        // IpModules defaults to null when a row is built without it.
        var modules = row.IpModules ?? Array.Empty<string>();
        // Order matters here. An unanalyzed row with no modules asks for a refresh, while any
        // other empty row, a missing file included, says the file declares no modules.
        if (row.Status == ProjectFileStatus.NotAnalyzed && modules.Count == 0)
            return "Refresh the project to read which modules this file declares.";
        if (modules.Count == 0)
            return "This file declares no modules, so it cannot be an IP component.";
        var list = string.Join(", ", modules.Select(m => "'" + m + "'"));
        // All offers to clear the designation. Some and None both offer to mark every listed
        // module.
        return row.IpState switch
        {
            ProjectFileIpState.All =>
                "Not an IP Component - return " + list + " to ordinary analysis.",
            ProjectFileIpState.Some =>
                "Mark as IP Component - some of " + list + " are already IP components; this marks all of them.",
            _ =>
                "Mark as IP Component - " + list + ". IP components are designated by module name.",
        };
    }

    /// <summary>The supported switch's accessible name, per file.</summary>
    public static string SupportedToggleName(string fileName) =>
        "Supported file, " + fileName;

    /// <summary>The switch's detail: what marking means — or why this file
    /// has no switch at all (supported by its type, or the top module's own
    /// file).</summary>
    public static string SupportedToolTip(ProjectFileRow row)
    {
        // The role check comes first because a role-supported row also has SupportedEnabled false.
        // Reversing the tests would show the top-module message for headers and fragments.
        if (row.SupportedByRole != null)
            return "A " + row.SupportedByRole + " is always a supported file.";
        if (!row.SupportedEnabled)
            return "Supported-file marking applies to project files other than the top module's own file.";
        return row.SupportedMarked
            ? "Not a Supported File - return it to its usual place."
            : "Mark as Supported File - list it under Supported Files.";
    }

    /// <summary>Why a file is supported by its type, as the switch's tooltip
    /// phrases it — headers and include fragments, implicit headers,
    /// constraint files.</summary>
    private static string SupportRoleDescription(string path)
    {
        // When DescribeSupportRole has no wording, the fallback goes in this order: include-only
        // fragment roles read "task file", the two header roles read "header file", and any other
        // role reads "include fragment".
        var role = RtlProjectFilePolicy.ClassifyFile(path);
        return RtlProjectFilePolicy.DescribeSupportRole(role)
            ?? (RtlProjectFilePolicy.IsIncludeOnlyFragmentRole(role)
                ? "task file"
                : role
                    is RtlProjectFileRole.VerilogHeader
                    or RtlProjectFileRole.SystemVerilogHeader
                        ? "header file"
                        : "include fragment");
    }
}
