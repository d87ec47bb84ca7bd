/*
 * Enumerations that describe the inspector panel's state and content: what was selected and from
 * where, whether following a selection goes ahead, how complete the project context is, and how
 * ports are connected. Further enums cover how a signal trace is built and drawn, as nodes, tree
 * roles, connectors and notices. The value-state enums keep known data apart from partial, unknown
 * or unavailable data.
 */
namespace TalnoLor.Inspector;

/// <summary>
/// NotAssessed is zero, so a connection that has not been examined defaults to NotAssessed rather
/// than Connected.
/// </summary>
internal enum InspectorConnectionAssessment
{
    NotAssessed,
    Connected,
    NoConnectionWritten,
    TiedToConstant,
    WidthDiffers,
}

internal enum InspectorConnectionForm
{
    NotApplicable,
    Named,
    Ordered,
    ImplicitWildcard,
    ExplicitlyUnconnected,
    Omitted,
    Unknown,
}

internal enum InspectorConnectionState
{
    NotApplicableAtDefinition,
    Connected,
    ExplicitlyUnconnected,
    Unconnected,
    WildcardImplicit,
    ElaborationIncomplete,
    Unknown,
}

internal enum InspectorContextCompleteness
{
    NoProjectAnalysis,
    StructuralOnly,
    Elaborated,
    NotInActiveElaboration,
}

internal enum InspectorFollowDecision
{
    Proceed,
    UseResolvedSymbol,
    FollowingDisabled,
    PanelNotVisible,
    Pinned,
    NothingResolved,
    Ambiguous,
    AlreadyShown,
}

internal enum InspectorReferenceCategory
{
    Declaration,
    Read,
    Write,
    Connection,
    Other,
}

internal enum InspectorRowKind
{
    Value,
    Link,
    Notice,
    Warning,
}

internal enum InspectorSelectionSource
{
    EditorCaret,
    EditorCommand,
    ProjectModule,
    ProjectInstance,
    StructurePanel,
    ProblemsPanel,
    AdjacentNavigation,
}

internal enum InspectorState
{
    Empty,
    Loading,
    Current,
    Partial,
    Stale,
    Error,
    Unavailable,
}

internal enum InspectorTargetKind
{
    None,
    Symbol,
    ModuleDefinition,
    ModuleInstance,
    SourceLocation,
    IncludeFile,
}

internal enum InspectorTraceBlockRole
{
    Signal,
    Port,
    Driver,
    Read,
    Instance,
    Pin,
    Notice,
}

internal enum InspectorTraceConnector
{
    None,
    Branch,
    LastBranch,
}

internal enum InspectorTraceMove
{
    Within,
    IntoChild,
    IntoParent,
    DesignBoundary,
}

internal enum InspectorTraceNodeKind
{
    Signal,
    Port,
    Writer,
    Read,
    EnterInstance,
    LeaveInstance,
    Pin,
    Notice,
}

internal enum InspectorTraceNoticeKind
{
    None,
    ConnectedThroughExpression,
    RedeclaredInInnerScope,
    UnresolvedModule,
    IpComponentBoundary,
    OutsideActiveDesign,
    UnknownPort,
    AlreadyShown,
    MoreWrites,
    MoreReads,
    MorePins,
}

internal enum InspectorTraceRelation
{
    Source,
    Destination,
}

internal enum InspectorTraceResolution
{
    Resolved,
    Repeated,
    Unresolved,
    Bounded,
}

internal enum InspectorTraceTreeRole
{
    Origin,
    Signal,
    Port,
    Driver,
    Read,
    Instance,
    Pin,
    Notice,
    File,
}

/// <summary>
/// Known is the zero member, so an unset InspectorValueState reads Known. Code that builds a value
/// must set the state explicitly when the data is missing.
/// </summary>
internal enum InspectorValueState
{
    Known,
    Partial,
    Unknown,
    Unresolved,
    NotApplicable,
    Unavailable,
    PropertyNotSet,
    NotReady,
}

/// <summary>
/// Unavailable is zero, so a width comparison left unset is never read as Match.
/// </summary>
internal enum InspectorWidthComparison
{
    Unavailable,
    Match,
    Differ,
}

internal enum ReferenceRelocationOutcome
{
    Unchanged,
    Relocated,
    Refused,
}
