using System.Collections.Generic;

namespace TalnoLor;

/// <summary>
/// Resolves a hierarchy node to its presentation state.
///
/// A missing project file, an unresolved referenced module, and a module
/// that exists but is not part of the active design are different problems,
/// so each gets its own identity.
/// </summary>
internal static class ProjectRowStateResolver
{
    /// <summary>Highest-precedence identity first.</summary>
    internal static readonly IReadOnlyList<ProjectRowState> IdentityPrecedence =
    [
        ProjectRowState.TopModule,
        ProjectRowState.Missing,
        ProjectRowState.SupportRoleFile,
        ProjectRowState.TestFile,
        ProjectRowState.SupportedFile,
        ProjectRowState.Inactive,
        ProjectRowState.IpComponent,
        ProjectRowState.IpComponentReference,
        ProjectRowState.Unresolved,
        ProjectRowState.UnresolvedReference,
        ProjectRowState.Circular,
        ProjectRowState.LibraryOnly,
        ProjectRowState.Disconnected,
        ProjectRowState.Normal
    ];

    /// <summary>
    /// Derives the full state for one node: identity, additional facts and
    /// the severity they imply.
    /// </summary>
    public static ProjectRowState Resolve(RtlProjectHierarchyNode? node, bool isTopModule)
    {
        if (node == null)
        {
            // A null node gets no identity and no severity. Its label and glyph are null and its
            // brush is the plain text brush.
            return ProjectRowState.None;
        }

        // Identity comes first, then the additional facts, then severity. Severity must come last
        // because it reads the flags added below.
        var state = Identity(node, isTopModule);

        // Ambiguity is reported on top of identity rather than replacing
        // it: a module can be both the instantiated one and one of several
        // declarations competing for the name.
        if (node.AllDefinitions is { Count: > 1 })
        {
            state |= ProjectRowState.DuplicateDefinition;

            // Pinned is only ever set together with DuplicateDefinition, so an explicitly selected
            // single definition stays unpinned.
            if (node.SelectionWasExplicit)
            {
                state |= ProjectRowState.PinnedDefinition;
            }
        }

        if (node.IsInsideIpComponent)
        {
            state |= ProjectRowState.InsideIpComponent;
        }

        // Example: a Normal row with two definitions becomes Normal | DuplicateDefinition |
        // Warning. Computing severity before the duplicate check would leave it Healthy.
        state |= SeverityFlagFor(state);
        return state;
    }

    /// <summary>
    /// The single identity flag of a node.
    /// </summary>
    private static ProjectRowState Identity(RtlProjectHierarchyNode node, bool isTopModule)
    {
        // This is checked before every file check, so the top module's identity is TopModule even
        // when its file is missing, and it then gets no Error flag.
        if (isTopModule)
        {
            return ProjectRowState.TopModule;
        }

        // The file could not be read at all.
        if (node.IsMissingFile)
        {
            return ProjectRowState.Missing;
        }

        // A project file supplying something other than a design unit.
        // Checked before the other classifications so such a file reads as
        // supporting project content, not as a coding problem.
        if (node.IsSupportFileByRole)
        {
            return ProjectRowState.SupportRoleFile;
        }

        if (node.IsTestFile)
        {
            return ProjectRowState.TestFile;
        }

        if (node.IsSupportedFile)
        {
            return ProjectRowState.SupportedFile;
        }

        // Exists, but not the design the selected top instantiates - a
        // project warning, not a coding error.
        if (node.IsInactiveDesign)
        {
            return ProjectRowState.Inactive;
        }

        // Section headers first, then their children - the same node type
        // serves both, so the flags alone cannot tell them apart.
        if (node.IsIpComponentGroup)
        {
            return ProjectRowState.IpComponent;
        }

        if (node.IsIpComponentReference)
        {
            return ProjectRowState.IpComponentReference;
        }

        // An instantiation of a designated IP component: treated as a
        // black box, by design - not an error.
        if (node.IsIpComponent)
        {
            return ProjectRowState.IpComponent;
        }

        // The section header, then its children.
        if (node.IsUnresolvedModuleGroup)
        {
            return ProjectRowState.Unresolved;
        }

        if (node.IsUnresolvedReference)
        {
            return ProjectRowState.UnresolvedReference;
        }

        if (node.IsCircular)
        {
            return ProjectRowState.Circular;
        }

        if (node.IsUnresolved)
        {
            return ProjectRowState.Unresolved;
        }

        // A library-only node that is still reachable is not LibraryOnly; it falls through to
        // Normal.
        if (node.IsDisconnected && node.IsLibraryOnly)
        {
            return ProjectRowState.LibraryOnly;
        }

        if (node.IsDisconnected)
        {
            return ProjectRowState.Disconnected;
        }

        return ProjectRowState.Normal;
    }

    /// <summary>Adds the severity implied by an identity to it.</summary>
    public static ProjectRowState WithSeverity(ProjectRowState identity) =>
        identity | SeverityFlagFor(identity);

    /// <summary>
    /// True when the state is shown by more than its foreground colour:
    /// a status word or a status glyph.
    /// </summary>
    public static bool HasNonColourIndicator(ProjectRowState state) =>
        StatusLabelFor(state) != null || StatusGlyphKeyFor(state) != null;

    /// <summary>Severity implied by a state's own flags; None when the
    /// state carries no problem.</summary>
    private static ProjectRowState SeverityFlagFor(ProjectRowState state)
    {
        // Missing is checked first, so a missing file that is also a duplicate is Error, not
        // Warning.
        if (state.HasFlag(ProjectRowState.Missing))
        {
            return ProjectRowState.Error;
        }

        // UnresolvedReference and Circular are absent here, so they stay informational rather than
        // warnings.
        if (state.HasFlag(ProjectRowState.Inactive) ||
            state.HasFlag(ProjectRowState.Unresolved) ||
            state.HasFlag(ProjectRowState.Disconnected) ||
            state.HasFlag(ProjectRowState.DuplicateDefinition))
        {
            return ProjectRowState.Warning;
        }

        return ProjectRowState.None;
    }

    /// <summary>
    /// The identity flag alone, in precedence order, for consumers that must
    /// not fire on severity or the additional facts.
    /// </summary>
    public static ProjectRowState IdentityOf(ProjectRowState state)
    {
        // Severity flags and the additional facts are not in the precedence list, so they never
        // count as identity. The first listed flag present wins.
        foreach (var flag in IdentityPrecedence)
        {
            if (state.HasFlag(flag))
            {
                return flag;
            }
        }

        // No identity flag is present, for example None or only severity bits.
        return ProjectRowState.None;
    }

    /// <summary>Overall severity of a resolved state.</summary>
    public static ProjectRowSeverity SeverityOf(ProjectRowState state)
    {
        // This relies on the Warning or Error flag added by Resolve or WithSeverity, so a bare
        // Missing state without it reads as Healthy. Error and Warning are checked first, so a
        // duplicate test file is Warning, not Informational.
        if (state.HasFlag(ProjectRowState.Error))
        {
            return ProjectRowSeverity.Error;
        }

        if (state.HasFlag(ProjectRowState.Warning))
        {
            return ProjectRowSeverity.Warning;
        }

        // An instance reference is informational and deliberately styled as
        // a secondary row, not promoted to a warning colour.
        // IpComponentReference too: an instance of a designated IP component
        // is deliberately a black box, not a problem.
        // The same goes for project files that are not instantiable design
        // units: normal project content, styled as secondary rows.
        if (state.HasFlag(ProjectRowState.SupportRoleFile) ||
            state.HasFlag(ProjectRowState.TestFile) ||
            state.HasFlag(ProjectRowState.SupportedFile) ||
            state.HasFlag(ProjectRowState.LibraryOnly) ||
            state.HasFlag(ProjectRowState.Circular) ||
            state.HasFlag(ProjectRowState.UnresolvedReference) ||
            state.HasFlag(ProjectRowState.IpComponent) ||
            state.HasFlag(ProjectRowState.IpComponentReference))
        {
            return ProjectRowSeverity.Informational;
        }

        return ProjectRowSeverity.Healthy;
    }

    /// <summary>
    /// Resource key for the row's text brush.
    /// </summary>
    public static string ForegroundKeyFor(ProjectRowState state)
    {
        // The top module always uses the active marker brush, even when it carries a Warning from
        // a duplicate definition.
        if (IdentityOf(state) == ProjectRowState.TopModule)
        {
            return "ThemeTreeActiveMarker";
        }

        return SeverityOf(state) switch
        {
            ProjectRowSeverity.Error         => "ThemeErrorTextBrush",
            ProjectRowSeverity.Warning       => "ThemeWarningStrongBrush",
            ProjectRowSeverity.Informational => "ThemeMutedTextBrush",
            _                                => "ThemeTextBrush"
        };
    }

    /// <summary>
    /// Short status word for the row, or null when there is none. Carries the
    /// state in words so the row is not distinguished by colour alone.
    /// </summary>
    public static string? StatusLabelFor(ProjectRowState state)
    {
        // Normal and None have no status word, so a plain row without extra facts gets null.
        string? status = IdentityOf(state) switch
        {
            ProjectRowState.TopModule            => "top",
            ProjectRowState.Missing               => "missing",
            ProjectRowState.SupportRoleFile       => "support",
            ProjectRowState.TestFile              => "test",
            ProjectRowState.SupportedFile         => "supported",
            ProjectRowState.Inactive              => "inactive",
            ProjectRowState.Unresolved            => "not found",
            ProjectRowState.UnresolvedReference   => "reference",
            ProjectRowState.IpComponent           => "IP",
            ProjectRowState.IpComponentReference  => "IP reference",
            ProjectRowState.Circular              => "circular",
            ProjectRowState.LibraryOnly           => "library",
            ProjectRowState.Disconnected          => "unreachable",
            _                                     => null
        };

        // Suffixes are appended in a fixed order: duplicate, pinned, inside IP. Example:
        // Unresolved with DuplicateDefinition and InsideIpComponent gives "not found · duplicate ·
        // inside IP".
        if (state.HasFlag(ProjectRowState.DuplicateDefinition))
        {
            status = status == null ? "duplicate" : $"{status} · duplicate";
        }

        if (state.HasFlag(ProjectRowState.PinnedDefinition))
        {
            status = status == null ? "pinned" : $"{status} · pinned";
        }

        if (state.HasFlag(ProjectRowState.InsideIpComponent))
        {
            status = status == null ? "inside IP" : $"{status} · inside IP";
        }

        return status;
    }

    /// <summary>
    /// The status glyph resource for the row, or null when it has none.
    /// </summary>
    public static string? StatusGlyphKeyFor(ProjectRowState state)
    {
        // Listed identities keep their own glyph even when duplicated. Only the remaining
        // identities fall back to the duplicate check.
        return IdentityOf(state) switch
        {
            ProjectRowState.TopModule   => "ProjectRowGlyphTopModule",
            ProjectRowState.Missing      => "ProjectRowGlyphMissing",
            // Unresolved, inactive and disconnected rows share the warning
            // triangle.
            ProjectRowState.Unresolved   => "ProjectRowGlyphWarning",
            ProjectRowState.Inactive     => "ProjectRowGlyphWarning",
            ProjectRowState.Disconnected => "ProjectRowGlyphWarning",
            // Any other row shows the warning glyph only when it is one of
            // several declarations of the same module.
            _ => state.HasFlag(ProjectRowState.DuplicateDefinition) ? "ProjectRowGlyphWarning" : null
        };
    }
}
