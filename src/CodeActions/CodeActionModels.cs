namespace TalnoLor.CodeActions;

internal enum CodeActionKind
{
    DeclareMissingSignal,
    AddCaseDefault,
    CompleteSensitivityList,
    RemoveUnusedDeclaration
}

/// <summary>Why no quick fix could be offered or applied.</summary>
internal enum CodeActionRefusal
{
    /// <summary>
    /// None is the zero value and means no refusal was recorded.
    /// </summary>
    None,
    NoProvider,
    TargetNotFound,
    ParserRecovery,
    MacroExpandedSource,
    IncludedSource,
    UnknownWidth,
    UnknownDeclarationKind,
    AmbiguousScope,
    NoInsertionPoint,
    DefaultAlreadyPresent,
    NoMissingDependencies,
    UnsupportedSensitivityForm,
    LocallyAssignedDependency,
    UnsupportedDeclarationForm,
    /// <summary>
    /// DocumentChanged and ExpectedTextMismatch both refuse a fix whose text no longer matches the
    /// document.
    /// </summary>
    DocumentChanged,
    ExpectedTextMismatch,
    DocumentNotEditable
}

/// <summary>Supplies quick fixes for the diagnostics it handles.</summary>
internal interface ICodeActionProvider
{
    bool Handles(string internalDiagnosticId);
    CodeActionResult Provide(CodeActionRequest request);
}
