/*
 * Shared enums of the HDL compiler: the language, the severity of a diagnostic, which stage
 * produced it, how an analysis ended, and why a hierarchy path failed to resolve. There are also
 * string constants that name the roles of the related locations attached to a diagnostic.
 */
namespace TalnoLor;

/// <summary>
/// This enum has only Verilog and Vhdl besides None, while EditorLanguage and RtlLanguage also have
/// a separate SystemVerilog member.
/// </summary>
internal enum HdlLanguage { None, Verilog, Vhdl }

internal enum HdlDiagnosticSeverity { Error, Warning, Info }
internal enum HdlDiagnosticSourceStage
{
    Unknown, Preprocessor, Lexer, Parser, SemanticAnalyzer, LintAnalyzer, ProjectAnalyzer,
    VhdlStructural, ConstraintParser, ConstraintSemantic, InternalFailure
}
/// <summary>
/// Superseded is separate from Canceled, and Incomplete is separate from Completed.
/// </summary>
internal enum HdlAnalysisCompletionState { Completed, Canceled, Superseded, Incomplete }
internal enum HdlHierResolutionFailure
{
    None, UnknownRoot, UnknownChildInstance, InvalidGenerateIndex, UnsupportedConstruct
}
/// <summary>
/// Role names of the related locations attached to a diagnostic.
/// </summary>
internal static class HdlRelatedLocationRoles
{
    /// <summary>
    /// Each role value is the constant's name with a lowercase first letter, so FirstDriver is
    /// "firstDriver".
    /// </summary>
    public const string FirstDriver = "firstDriver";
    public const string SecondDriver = "secondDriver";
    public const string Declaration = "declaration";
    public const string Instance = "instance";
    public const string ModuleDefinition = "moduleDefinition";
    public const string MacroDefinition = "macroDefinition";
    public const string PropertyDefinition = "propertyDefinition";
    public const string SequenceDefinition = "sequenceDefinition";
    public const string BindTarget = "bindTarget";
    public const string CheckerModuleDefinition = "checkerModuleDefinition";
    public const string PortDefinition = "portDefinition";
    public const string OverrideSource = "overrideSource";
    public const string ConstraintAssignment = "constraintAssignment";
}
