namespace TalnoLor.Editor;

/// <summary>Analysis state of the document shown in an editor.</summary>
internal enum EditorAnalysisState
{
    NotAnalyzed,
    Analyzing,
    Current,
    Stale,
    Failed,
    Cancelled,
    NotApplicable
}

internal enum EditorDiagnosticScope
{
    None,
    ActiveFile,
    ActiveProject
}

internal enum EditorSessionEnding
{
    None,
    Cancelled,
    Failed
}

/// <summary>Construct that a folding region spans.</summary>
internal enum HdlFoldKind
{
    Module,
    Interface,
    Package,
    Class,
    Function,
    Task,
    Generate,
    Begin,
    Case,
    Fork,
    Covergroup,
    Clocking,
    Property,
    Sequence,
    Program,
    Checker,
    Primitive,
    Specify,
    Table,
    Config,
    /// <summary>
    /// BlockComment is the only fold kind that is not a language construct.
    /// </summary>
    BlockComment
}

internal enum HoverRowKind
{
    Normal,
    Unknown,
    Link,
    Notice,
    Warning
}

/// <summary>How many known files include the current include file.</summary>
internal enum IncludeContextKind
{
    /// <summary>
    /// NoKnownParent is the zero value.
    /// </summary>
    NoKnownParent,
    Single,
    Multiple
}

/// <summary>Indentation style detected in a document.</summary>
internal enum IndentationKind
{
    /// <summary>
    /// Unknown is the zero value, used before any indentation is detected.
    /// </summary>
    Unknown,
    Tabs,
    Spaces,
    Mixed
}
