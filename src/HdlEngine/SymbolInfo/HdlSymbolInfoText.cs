using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Constants;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.SymbolInfo;

/// <summary>
/// The words the information panel uses, kept in one place where a unit test can compare them.
///
/// <para>Every string below that touches analysis — usage, connection counts, elaboration, a
/// value — says what it is an answer about rather than claiming the whole design was
/// established.</para>
/// </summary>
internal static class HdlSymbolInfoText
{
    // ------------------------------------------------------------------ section names -----

    public const String SectionIdentity = "Identity";
    /// <summary>
    /// Heading texts are compared by unit tests, so rewording any of them changes what those tests
    /// expect.
    /// </summary>
    public const String SectionType = "Type";
    public const String SectionDimensions = "Dimensions";
    /// <summary>
    /// The constant section is headed "Value" even though the member is named SectionConstant.
    /// </summary>
    public const String SectionConstant = "Value";
    /// <summary>
    /// KindLabel reuses this string for HdlSymbolKind.Macro. Changing it renames both the section
    /// heading and the kind label.
    /// </summary>
    public const String SectionMacro = "Macro";
    public const String SectionLocation = "Location and scope";
    public const String SectionElaboration = "Elaboration";
    public const String SectionUsage = "Usage";

    // -------------------------------------------------------------------- states ----------

    public const String RuntimeValueUnavailable =
        "Runtime value unavailable in static analysis. Use simulation to inspect signal values.";

    /// <summary>
    /// Short state words shown in place of a field's value. They are not sentences, so they fit
    /// inside a table cell.
    /// </summary>
    public const String Unknown = "Unknown";
    public const String Unresolved = "Unresolved";
    /// <summary>
    /// For a value the analysis established only in part. It is kept distinct from Unknown so the
    /// panel does not overstate or understate what is known.
    /// </summary>
    public const String PartiallyKnown = "Partially known";
    public const String NotApplicable = "Not applicable";

    // ------------------------------------------------------------- identification panel

    public const String AnalysisNotCurrent =
        "Analysis not current - run Check File (F7) to refresh symbol information.";

    /// <summary>
    /// Shown when no analysis exists, whereas AnalysisNotCurrent means one exists but is stale.
    /// Both texts name the F7 shortcut, so they must follow that key binding.
    /// </summary>
    public const String AnalysisUnavailable =
        "Symbol information unavailable - run Check File (F7).";

    /// <summary>
    /// Label for a missing reference list. It does not claim the symbol has no references.
    /// </summary>
    public const String ReferenceDataUnavailable =
        "Reference data unavailable";

    /// <summary>
    /// A heading-level notice. DriverCountNotEstablished is the word placed where the number would
    /// go.
    /// </summary>
    public const String DriverCountUnavailable = "Driver count unavailable";
    public const String ElaborationUnavailable = "Elaboration unavailable";
    /// <summary>
    /// Means the current top module never reaches the symbol. ElaborationUnavailable, above, means
    /// elaboration results were not available at all.
    /// </summary>
    public const String NotElaborated = "Not reached by the current top module";

    /// <summary>
    /// HdlSymbolInfoResult.Ambiguous uses this as its explanation. The panel shows it together with
    /// the candidate list.
    /// </summary>
    public const String AmbiguousSymbol =
        "More than one declaration matches this name here. RTLStation will not choose one for you.";

    /// <summary>
    /// Full-sentence form, used where Unresolved is too terse to explain the state.
    /// </summary>
    public const String UnresolvedIdentifier =
        "The current analysis did not bind this name to a declaration.";

    // ----------------------------------------------------------------------- usage -------

    /// <summary>What the usage counts are about.</summary>
    public const String UsageBasisCurrentFile =
        "in this file, from the current analysis";

    /// <summary>
    /// Variant of UsageBasisCurrentFile for when some counted references are unstructured ones,
    /// which ReferenceKindLabel shows as "Unstructured reference".
    /// </summary>
    public const String UsageBasisPartial =
        "in this file, from the current analysis - partial: some references come from an unstructured scan";

    /// <summary>Shown when usage counts could not be established by the current analysis.</summary>
    public const String UsageBasisUnavailable =
        "Counts unavailable in the current analysis";

    /// <summary>A symbol kind that has no drivers or readers.</summary>
    public const String UsageBasisNotApplicable =
        "Driver and reader counts do not apply to this symbol kind";

    /// <summary>A connection could not be classified, so the driver count may be too low.</summary>
    public const String DriverInformationIncomplete =
        "Driver information incomplete - a connection could not be classified, so there may be more drivers than shown.";

    /// <summary>A connection could not be classified, so whether the signal is driven at all is
    /// unknown.</summary>
    public const String DriverInformationUnknown =
        "Driver information unavailable - a connection could not be classified, so RTLStation cannot say whether this signal is driven.";

    /// <summary>The count shown when no honest one could be made.</summary>
    public const String DriverCountNotEstablished = "not established";

    /// <summary>Why a module defined in another file shows no connectivity outside project
    /// analysis.</summary>
    public const String ProjectAnalysisNeededForConnectivity =
        "Run Check Project for cross-file connectivity - a module defined in another file resolves only under project analysis.";

    /// <summary>Why a connection could not be classified, naming the module type when known.</summary>
    public static String ConnectionUnresolvedReason(string moduleType) =>
        moduleType.Length <= 0
            ? "This connection could not be classified."
            : $"Module '{moduleType}' could not be resolved, so this connection could not be classified.";

    /// <summary>
    /// Names the file a resolution was analysed as part of, and that its references cover that
    /// file and the files it includes.
    /// </summary>
    public static String IncludeContextReferenceNote(string includerFileName) =>
        $"Analysed as part of {includerFileName}: references in that file and the files it includes.";

    /// <summary>Explains what the listed references cover.</summary>
    public const String ReferenceScopeNote =
        "References the current analysis resolved to this symbol: uses in this file from its own " +
        "analysis, plus instantiations, port connections and parameter overrides in other project " +
        "files from the last project check. There is no workspace-wide reference index.";

    /// <summary>The declaration lies in an included file.</summary>
    public const String DeclarationInAnotherFile =
        "Declared in an included file";

    /// <summary>The declaration lies in the file that includes this one.</summary>
    public const String DeclarationInIncludingFile =
        "Declared in the including file";

    /// <summary>
    /// The declaration line when only that is known: the column is reported as unavailable
    /// rather than substituted with zero.
    /// </summary>
    public const String DeclarationLineOnly =
        "Line only - the column could not be recovered from macro expansion";

    /// <summary>When no declaration location was recorded at all — not even a line.</summary>
    public const String DeclarationNotRecorded =
        "The current analysis recorded no declaration location";

    // --------------------------------------------------------------------- macros --------

    public const String MacroExpansionLabel = "Macro expansion";
    /// <summary>
    /// Label for a macro tested by a conditional directive, as opposed to one that is expanded.
    /// </summary>
    public const String MacroConditionLabel = "Condition test";
    /// <summary>
    /// The backtick is shown literally because it is the directive as written in source.
    /// </summary>
    public const String MacroUndefLabel = "`undef";
    /// <summary>
    /// Placeholder so that a macro defined with no body renders visibly instead of as a blank.
    /// </summary>
    public const String MacroEmptyBody = "(empty)";

    // ------------------------------------------------------------------- kinds ----------

    /// <summary>
    /// Display name for a symbol kind.
    /// </summary>
    public static String KindLabel(HdlSymbolKind kind) => kind switch
    {
        HdlSymbolKind.Module => "Module",
        HdlSymbolKind.Port => "Port",
        HdlSymbolKind.Net => "Net",
        HdlSymbolKind.Variable => "Variable",
        HdlSymbolKind.Parameter => "Parameter",
        HdlSymbolKind.LocalParam => "Local parameter",
        HdlSymbolKind.Integer => "Integer variable",
        HdlSymbolKind.Genvar => "Genvar",
        HdlSymbolKind.Event => "Event",
        HdlSymbolKind.Typedef => "Typedef",
        HdlSymbolKind.Enum => "Enum type",
        HdlSymbolKind.EnumLiteral => "Enum value",
        HdlSymbolKind.Struct => "Struct/union type",
        HdlSymbolKind.Task => "Task",
        HdlSymbolKind.Function => "Function",
        HdlSymbolKind.Package => "Package",
        HdlSymbolKind.Instance => "Instance",
        HdlSymbolKind.Property => "Property",
        HdlSymbolKind.Sequence => "Sequence",
        HdlSymbolKind.Class => "Class",
        HdlSymbolKind.Checker => "Checker",
        HdlSymbolKind.ClassProperty => "Class property",
        HdlSymbolKind.ClassMethod => "Class method",
        HdlSymbolKind.ClassParameter => "Class parameter",
        HdlSymbolKind.Constraint => "Constraint",
        HdlSymbolKind.Covergroup => "Covergroup",
        HdlSymbolKind.Coverpoint => "Coverpoint",
        HdlSymbolKind.Cross => "Cross",
        HdlSymbolKind.CoverageBin => "Coverage bin",
        HdlSymbolKind.CovergroupFormal => "Covergroup argument",
        HdlSymbolKind.Program => "Program",
        HdlSymbolKind.Clocking => "Clocking block",
        HdlSymbolKind.Macro => SectionMacro,
        HdlSymbolKind.Unknown => "Declaration",
        _ => "Symbol",
    };

    /// <summary>
    /// Display name for a lexical scope kind, as it should head the location line. Any kind not
    /// listed reads as "scope".
    /// </summary>
    public static String ScopeKindLabel(HdlScopeKind kind) => kind switch
    {
        HdlScopeKind.File => "file",
        HdlScopeKind.Module => "module",
        HdlScopeKind.Package => "package",
        HdlScopeKind.Generate => "generate",
        HdlScopeKind.Block => "block",
        HdlScopeKind.Function => "function",
        HdlScopeKind.Task => "task",
        HdlScopeKind.Interface => "interface",
        HdlScopeKind.Class => "class",
        HdlScopeKind.Constraint => "constraint",
        HdlScopeKind.Covergroup => "covergroup",
        HdlScopeKind.Checker => "checker",
        _ => "scope",
    };

    /// <summary>Display name for a reference kind in the usage section.</summary>
    public static String ReferenceKindLabel(HdlReferenceKind kind) => kind switch
    {
        HdlReferenceKind.Read => "Read",
        HdlReferenceKind.Write => "Write",
        HdlReferenceKind.PortConnectionActual => "Port connection",
        HdlReferenceKind.InstanceReference => "Instantiation",
        HdlReferenceKind.TaskCall => "Task call",
        HdlReferenceKind.FunctionCall => "Function call",
        HdlReferenceKind.PackageImport => "Package import",
        HdlReferenceKind.MacroUse => "Macro use",
        _ => "Unstructured reference",
    };

    // ----------------------------------------------------------- constant values ---------

    /// <summary>
    /// Why a constant did not evaluate, as a sentence a user reads.
    /// </summary>
    public static String ConstantFailureReason(HdlConstFailureReason reason) => reason switch
    {
        HdlConstFailureReason.UnresolvedSymbol => "Depends on an unresolved parameter or constant.",
        HdlConstFailureReason.NonConstantSymbol => "Depends on a value that is not a compile-time constant.",
        HdlConstFailureReason.CircularDependency => "The constant depends on itself.",
        HdlConstFailureReason.UnsupportedConstruct => "Unsupported constant expression.",
        HdlConstFailureReason.InvalidConstant => "The expression does not form a constant.",
        HdlConstFailureReason.DivideByZero => "Constant division by zero.",
        HdlConstFailureReason.ModulusByZero => "Constant modulus by zero.",
        HdlConstFailureReason.AnalysisLimitExceeded => "The expression exceeds the evaluator's analysis limits.",
        HdlConstFailureReason.InvalidShift => "Negative constant shift amount.",
        HdlConstFailureReason.InvalidReplication => "Negative replication count.",
        HdlConstFailureReason.UnknownBitsWhereFullyKnownRequired =>
            "The value contains x or z where a fully known value is required.",
        HdlConstFailureReason.Cancelled => "Analysis did not complete.",
        _ => "The value could not be evaluated.",
    };

    /// <summary>
    /// Maps the evaluator's reason to the state the panel names: dependency problems and an
    /// incomplete analysis read as unresolved, unsupported or invalid expressions as not
    /// statically evaluable, and everything else as a failed evaluation.
    /// </summary>
    public static HdlConstantValueState ConstantStateFor(HdlConstFailureReason reason) => reason switch
    {
        HdlConstFailureReason.UnresolvedSymbol
            or HdlConstFailureReason.NonConstantSymbol
            or HdlConstFailureReason.CircularDependency
            or HdlConstFailureReason.Cancelled => HdlConstantValueState.Unresolved,

        HdlConstFailureReason.InvalidConstant
            or HdlConstFailureReason.UnsupportedConstruct => HdlConstantValueState.NotStaticallyEvaluable,

        _ => HdlConstantValueState.EvaluationFailed,
    };
}
