/*
 * Declares two immutable value types: a menu entry made of an identifier, header, group, enabled
 * flag and reason text, and a set of boolean capability flags for a project row. Both are readonly
 * record structs, so two instances compare equal when every property matches, and a `with`
 * expression produces a changed copy while the original stays as it was.
 */
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace TalnoLor;

internal readonly record struct ProjectMenuEntry(string Id, string Header, ProjectMenuGroup Group, bool IsEnabled, string DisabledReason)
{
    /// <summary>
    /// Each explicit property replaces the one the record would generate and is initialized from
    /// the constructor parameter of the same name; being init-only, it can still be set by `with`,
    /// and deconstruction still yields the five values in parameter order.
    /// </summary>
    public string Id { get; init; } = Id;
    public string Header { get; init; } = Header;
    public ProjectMenuGroup Group { get; init; } = Group;
    public bool IsEnabled { get; init; } = IsEnabled;
    public string DisabledReason { get; init; } = DisabledReason;
}

/// <summary>
/// The last nine parameters default to false, so a call that passes only the first eleven flags
/// leaves the rest false; default(ProjectRowCapabilities) has every flag false.
/// </summary>
internal readonly record struct ProjectRowCapabilities(
    bool HasResolvedFile,
    bool FileExistsOnDisk,
    bool HasInstanceSite,
    bool HasModuleDefinition,
    bool HasMultipleDefinitions,
    bool IsProjectMember,
    bool IsMarkedTestFile,
    bool CanMarkTestFile,
    bool HasStatusDetail,
    bool HasTopModuleCandidate,
    bool CanRemoveUnsupportedEntries,
    bool ProjectHasMissingFiles = false,
    bool HasInactiveDesignFiles = false,
    bool IsSelectedDefinition = false,
    bool RefreshInProgress = false,
    bool IsIpComponent = false,
    bool IsMarkedSupportedFile = false,
    bool CanMarkSupportedFile = false,
    bool IsIncludeFragment = false,
    bool CanSetCompilationRole = false)
{
    /// <summary>
    /// The same property-from-parameter pattern as above applies to all twenty flags.
    /// </summary>
    public bool HasResolvedFile { get; init; } = HasResolvedFile;
    public bool FileExistsOnDisk { get; init; } = FileExistsOnDisk;
    public bool HasInstanceSite { get; init; } = HasInstanceSite;
    public bool HasModuleDefinition { get; init; } = HasModuleDefinition;
    public bool HasMultipleDefinitions { get; init; } = HasMultipleDefinitions;
    public bool IsProjectMember { get; init; } = IsProjectMember;
    public bool IsMarkedTestFile { get; init; } = IsMarkedTestFile;
    public bool CanMarkTestFile { get; init; } = CanMarkTestFile;
    public bool HasStatusDetail { get; init; } = HasStatusDetail;
    public bool HasTopModuleCandidate { get; init; } = HasTopModuleCandidate;
    public bool CanRemoveUnsupportedEntries { get; init; } = CanRemoveUnsupportedEntries;
    /// <summary>
    /// An omitted optional argument arrives here as false and becomes this property's value.
    /// </summary>
    public bool ProjectHasMissingFiles { get; init; } = ProjectHasMissingFiles;
    public bool HasInactiveDesignFiles { get; init; } = HasInactiveDesignFiles;
    public bool IsSelectedDefinition { get; init; } = IsSelectedDefinition;
    public bool RefreshInProgress { get; init; } = RefreshInProgress;
    public bool IsIpComponent { get; init; } = IsIpComponent;
    public bool IsMarkedSupportedFile { get; init; } = IsMarkedSupportedFile;
    public bool CanMarkSupportedFile { get; init; } = CanMarkSupportedFile;
    public bool IsIncludeFragment { get; init; } = IsIncludeFragment;
    public bool CanSetCompilationRole { get; init; } = CanSetCompilationRole;
}
