/*
 * Sorts a hierarchy node into a row kind by a fixed priority of its flags, then builds that kind's
 * context menu from caller-supplied capabilities, which it only reads. Each entry carries an id, a
 * header, a group, an enabled flag and a reason that is kept only while the entry is disabled.
 * Entries are added in a per-kind order and then sorted by group. NeedsSeparatorBetween compares
 * neighbours of that sorted list to decide where separators go.
 */
namespace TalnoLor;

/// <summary>
/// The project panel's context menus: which commands a row kind offers, in group order, and when each is enabled.
/// The ids are the ones the panel's command handlers switch on.
/// </summary>
internal static class ProjectPanelContextMenuModel
{
    /// <summary>The kind of row a hierarchy node is shown as.</summary>
    internal static ProjectRowKind KindOf(RtlProjectHierarchyNode node)
    {
        // The first matching flag wins, so a node with several flags gets the earliest kind: a
        // missing file that is also flagged as a test file is MissingFile. KindOf never yields
        // EmptyArea, NotInActiveDesignSection or DuplicateDefinition, although For still builds
        // menus for them.
        if (node.IsMissingFile) return ProjectRowKind.MissingFile;
        if (node.IsUnresolvedModuleGroup) return ProjectRowKind.UnresolvedModule;
        if (node.IsUnresolvedReference) return ProjectRowKind.UnresolvedReference;
        if (node.IsIpComponentReference) return ProjectRowKind.IpComponentReference;
        if (node.IsIpComponentGroup || node.IsIpComponent) return ProjectRowKind.IpComponentModule;
        if (node.IsTestFile) return ProjectRowKind.TestFile;
        if (node.IsSupportFileByRole) return ProjectRowKind.SupportRoleFile;
        if (node.IsSupportedFile) return ProjectRowKind.SupportedFile;
        if (node.IsInactiveDesign) return ProjectRowKind.InactiveFile;
        // A node with none of the flags becomes an Instance when it has an instance name,
        // otherwise a Module.
        return node.InstanceName != null ? ProjectRowKind.Instance : ProjectRowKind.Module;
    }

    /// <summary>A separator goes between neighbours of different groups.</summary>
    internal static bool NeedsSeparatorBetween(ProjectMenuEntry previous, ProjectMenuEntry next) =>
        previous.Group != next.Group;

    /// <summary>The menu of a row kind with the row's capabilities, ordered by group.</summary>
    internal static IReadOnlyList<ProjectMenuEntry> For(ProjectRowKind kind, ProjectRowCapabilities c)
    {
        var entries = new List<ProjectMenuEntry>();
        // An enabled entry always stores a null reason, so a reason passed with an enabled entry
        // is dropped. A disabled entry stores whatever reason was passed.
        void Add(string id, string header, ProjectMenuGroup group, bool enabled = true, string? reason = null) =>
            entries.Add(new ProjectMenuEntry(id, header, group, enabled, enabled ? null! : reason!));

        // Every Refresh Project entry uses this reason and is disabled while a refresh is in
        // progress.
        const string refreshRunning = "A project refresh is already running.";
        switch (kind)
        {
            case ProjectRowKind.EmptyArea:
                Add("addFiles", "Add Files...", ProjectMenuGroup.Project);
                Add("addFilesSetTop", "Add Files and Set Top Module...", ProjectMenuGroup.Project);
                Add("addIncludeDirectory", "Add Include Directory...", ProjectMenuGroup.Project);
                Add("refresh", "Refresh Project", ProjectMenuGroup.Project, !c.RefreshInProgress, refreshRunning);
                Add("saveProject", "Save Project", ProjectMenuGroup.Project);
                // Disabled when the capabilities report nothing to remove, so the destructive
                // command cannot run as a no-op.
                Add("removeUnsupported", "Remove Unsupported Entries", ProjectMenuGroup.Destructive,
                    c.CanRemoveUnsupportedEntries, "The project has no unsupported entries.");
                break;

            case ProjectRowKind.NotInActiveDesignSection:
                Add("refresh", "Refresh Project", ProjectMenuGroup.Project, !c.RefreshInProgress, refreshRunning);
                Add("removeAllFromProject", "Remove All Files Not in the Active Design", ProjectMenuGroup.DestructiveBulk,
                    c.HasInactiveDesignFiles, "Every project file is in the active design.");
                break;

            case ProjectRowKind.MissingFile:
                Add("locateMissing", "Locate Missing Files...", ProjectMenuGroup.FileSystem);
                Add("copyName", "Copy Name", ProjectMenuGroup.Copy);
                // A missing file can still offer Copy Path, because the path is known even though
                // the file is not on disk.
                Add("copyPath", "Copy Path", ProjectMenuGroup.Copy, c.HasResolvedFile, "The row has no file path.");
                Add("removeFromProject", "Remove from Project", ProjectMenuGroup.Destructive, c.IsProjectMember,
                    "The row is not a project file.");
                break;

            // These three kinds share one menu. Only an unresolved module group lacks Go to
            // Instantiation, and Copy Details depends on the row having status detail.
            case ProjectRowKind.UnresolvedModule:
            case ProjectRowKind.UnresolvedReference:
            case ProjectRowKind.IpComponentReference:
                if (kind != ProjectRowKind.UnresolvedModule)
                    Add("goToInstance", "Go to Instantiation", ProjectMenuGroup.Open, c.HasInstanceSite,
                        "The instantiation's location is not known.");
                Add("refresh", "Refresh Project", ProjectMenuGroup.Project, !c.RefreshInProgress, refreshRunning);
                Add("copyName", "Copy Name", ProjectMenuGroup.Copy);
                Add("copyDetails", "Copy Details", ProjectMenuGroup.Copy, c.HasStatusDetail, "The row has no details.");
                break;

            case ProjectRowKind.DuplicateDefinition:
                Add("goToDefinition", "Go to Module Definition", ProjectMenuGroup.Open, c.FileExistsOnDisk,
                    "The file is missing on disk.");
                Add("setTopModule", "Set as Top Module", ProjectMenuGroup.Project, c.HasTopModuleCandidate,
                    "The file is missing on disk.");
                // Disabled for the definition that is already selected, so the command only ever
                // switches to another declaration.
                Add("useInActiveDesign", "Use This Definition in the Active Design", ProjectMenuGroup.Project,
                    !c.IsSelectedDefinition, "This definition is already the one in use.");
                // The local Add is passed as a delegate, so AddSupportedFile must supply the
                // enabled flag and the reason explicitly.
                AddSupportedFile(c, Add);
                Add("copyPath", "Copy Path", ProjectMenuGroup.Copy, c.HasResolvedFile, "The row has no file path.");
                break;

            default:
                // Needs both a definition in the project and its file on disk.
                Add("goToDefinition", "Go to Module Definition", ProjectMenuGroup.Open,
                    c.HasModuleDefinition && c.FileExistsOnDisk, "The module's file is missing on disk.");
                if (kind == ProjectRowKind.Instance)
                    Add("goToInstance", "Go to Instantiation", ProjectMenuGroup.Open, c.HasInstanceSite,
                        "The instantiation's location is not known.");
                Add("inspect", "Inspect in Design Inspector", ProjectMenuGroup.Open, c.HasModuleDefinition,
                    "The module has no definition in the project.");
                Add("setTopModule", "Set as Top Module", ProjectMenuGroup.Project, c.HasTopModuleCandidate,
                    "This row cannot be the top module.");
                Add("refresh", "Refresh Project", ProjectMenuGroup.Project, !c.RefreshInProgress, refreshRunning);
                Add("openFilePath", "Reveal in File Explorer", ProjectMenuGroup.FileSystem, c.FileExistsOnDisk,
                    "The file is missing on disk.");
                // Offered on any ordinary row only while the project has missing files, and always
                // enabled there.
                if (c.ProjectHasMissingFiles)
                    Add("locateMissing", "Locate Missing Files...", ProjectMenuGroup.FileSystem);
                // Unmarking is always enabled; marking is gated by CanMarkTestFile.
                if (c.IsMarkedTestFile)
                    Add("unmarkTestFile", "Unmark as Test File", ProjectMenuGroup.Classification);
                else
                    Add("markTestFile", "Mark as Test File", ProjectMenuGroup.Classification, c.CanMarkTestFile,
                        "Only a file outside the active design can be a test file.");
                AddSupportedFile(c, Add);
                // When the role can be changed, the entry offers the opposite of the current role:
                // an include fragment offers standalone analysis, and a standalone file offers
                // fragment analysis.
                if (c.CanSetCompilationRole)
                {
                    if (c.IsIncludeFragment)
                        Add("analyzeStandalone", "Analyze as a Standalone Unit", ProjectMenuGroup.Classification);
                    else
                        Add("analyzeIncludeFragment", "Analyze as an Include Fragment", ProjectMenuGroup.Classification);
                }
                // The IP component toggle appears only for rows with a module definition and, like
                // the role toggle, offers the opposite of the current state.
                if (c.HasModuleDefinition)
                {
                    if (c.IsIpComponent)
                        Add("removeIpComponent", "Remove IP Component Designation", ProjectMenuGroup.Classification);
                    else
                        Add("markIpComponent", "Mark as IP Component", ProjectMenuGroup.Classification);
                }
                Add("copyName", "Copy Name", ProjectMenuGroup.Copy);
                Add("copyPath", "Copy Path", ProjectMenuGroup.Copy, c.HasResolvedFile, "The row has no file path.");
                Add("copyDetails", "Copy Details", ProjectMenuGroup.Copy, c.HasStatusDetail, "The row has no details.");
                Add("removeFromProject", "Remove from Project", ProjectMenuGroup.Destructive, c.IsProjectMember,
                    "The row is not a project file.");
                break;
        }

        // OrderBy is stable, so entries are grouped by the ProjectMenuGroup value while keeping
        // their insertion order inside each group; in a MissingFile menu, for example, Copy Name
        // still comes before Copy Path.
        return entries.OrderBy(e => e.Group).ToList();
    }

    private static void AddSupportedFile(ProjectRowCapabilities c,
        Action<string, string, ProjectMenuGroup, bool, string?> add)
    {
        // Unmarking is always enabled; marking depends on CanMarkSupportedFile.
        if (c.IsMarkedSupportedFile)
            add("unmarkSupportedFile", "Unmark as Supported File", ProjectMenuGroup.Classification, true, null);
        else
            add("markSupportedFile", "Mark as Supported File", ProjectMenuGroup.Classification, c.CanMarkSupportedFile,
                "The active design's top file cannot be a supported file.");
    }
}
