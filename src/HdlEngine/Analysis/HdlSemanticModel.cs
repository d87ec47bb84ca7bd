/*
 * Declares the shared vocabulary of the semantic phase: severity, the shape of a port-connection
 * list, evidence levels for whether a connection drives a signal and whether an output is driven,
 * the form and role of a signal reference, and the stable HDLW diagnostic ID strings. These are
 * plain enums and string constants with no behaviour of their own. Each enum's members take
 * implicit values from zero in declaration order, so inserting or reordering members shifts those
 * values for anything that stores or compares them as integers.
 */
namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// Only two levels exist here, with Error first, so default(SemanticSeverity) is Error; it is a
/// separate type from the lexer's DiagnosticSeverity, which adds Info.
/// </summary>
internal enum SemanticSeverity
{
    Error,
    Warning,
}

/// <summary>
/// Describes how an instance's connection list is written: all by name, all by position, a mix of
/// the two, or no connections at all.
/// </summary>
internal enum HdlConnectionListForm
{
    Named,
    Positional,
    Mixed,
    Empty,
}

/// <summary>
/// Evidence about whether one connection drives a signal: the Proven members separate a confirmed
/// driver, a confirmed two-way connection and a confirmed non-driver from Unknown; NotApplicable is
/// the zero value, so it is what an unset field holds.
/// </summary>
internal enum HdlDriverEvidence
{
    NotApplicable,
    ProvenDriver,
    ProvenBidirectional,
    ProvenNotDriver,
    Unknown,
}

/// <summary>
/// Evidence about whether an output port is driven; DrivenEvidenceIncomplete sits between the two
/// proven states and Unknown, and ProvenDriven is the zero value, so an unset field of this type
/// reads as driven.
/// </summary>
internal enum HdlOutputDriveEvidence
{
    ProvenDriven,

    ProvenUndriven,

    DrivenEvidenceIncomplete,

    Unknown,
}

/// <summary>
/// The syntax a reference appears in; Unspecified is the zero value, so an unset form does not
/// claim any concrete construct.
/// </summary>
internal enum HdlReferenceForm
{
    Unspecified,
    ContinuousAssignment,
    ProceduralAssignment,
    PortConnection,
    GatePrimitive,
    ProceduralContinuousAssignment,
}

/// <summary>
/// Role of a reference: Read and Write are value uses of a signal, while the remaining members
/// cover port actuals, instance, task, function, package-import and macro references, plus Opaque;
/// Read is the zero value.
/// </summary>
internal enum HdlReferenceKind
{
    Read,
    Write,
    PortConnectionActual,
    InstanceReference,
    TaskCall,
    FunctionCall,
    PackageImport,
    Opaque,
    MacroUse,
}

/// <summary>Stable diagnostic IDs owned by this phase. The HDLW prefix marks
/// them as semantic warnings/errors distinct from the lexer and parser IDs.</summary>
internal static class HdlSemanticDiagnosticId
{
    /// <summary>
    /// IDs are fixed strings, so a diagnostic keeps its ID when constants are added or moved; the
    /// sequence is not contiguous, skipping HDLW0002 and jumping from HDLW0050 to HDLW0055, so the
    /// next free ID cannot be found by counting constants.
    /// </summary>
    public const string UndeclaredSignal = "HDLW0001";
    public const string UnusedSignal = "HDLW0003";
    public const string AssignmentToInput = "HDLW0004";
    public const string UnknownNamedPort = "HDLW0005";
    public const string UnresolvedModuleInstance = "HDLW0006";
    public const string TruncationWarning = "HDLW0007";
    public const string ExtensionWarning = "HDLW0008";
    public const string InvalidBitSelect = "HDLW0009";
    public const string InvalidPartSelect = "HDLW0010";
    public const string MixedPortConnections = "HDLW0011";
    public const string ImplicitNetDisallowed = "HDLW0012";
    public const string FunctionMissingReturnAssignment = "HDLW0013";
    public const string FunctionIllegalTimingControl = "HDLW0014";
    public const string DuplicateEnumLiteral = "HDLW0015";
    public const string EnumValueOutOfRange = "HDLW0016";
    public const string UnknownStructField = "HDLW0017";
    public const string UnknownType = "HDLW0018";
    public const string CyclicTypedef = "HDLW0019";
    public const string UnknownInterfaceType = "HDLW0020";
    public const string UnknownModport = "HDLW0021";
    public const string DuplicateModport = "HDLW0022";
    public const string UnknownModportSignal = "HDLW0023";
    public const string InvalidInterfaceMember = "HDLW0024";
    public const string InvalidModportDrive = "HDLW0025";
    public const string UnknownPackage = "HDLW0026";
    public const string UnknownImportedSymbol = "HDLW0027";
    public const string AmbiguousWildcardImport = "HDLW0028";
    public const string CircularPackageImport = "HDLW0029";
    public const string ConflictingExplicitImport = "HDLW0030";
    public const string AlwaysFfNonEdgeSensitive = "HDLW0031";
    public const string AlwaysFfMultipleEventControls = "HDLW0032";
    public const string ArrayIndexOutOfRange = "HDLW0033";
    public const string WholeArrayAssignment = "HDLW0034";
    public const string ArrayIndexIncomplete = "HDLW0035";
    public const string ArrayDimensionNotConstant = "HDLW0036";
    public const string IndexedPartSelectWidthNotConstant = "HDLW0037";
    public const string IndexedPartSelectNonPositiveWidth = "HDLW0038";
    public const string IndexedPartSelectOutOfRange = "HDLW0039";
    public const string SignedUnsignedComparison = "HDLW0040";
    public const string SignedTruncation = "HDLW0041";
    public const string SignExtensionConfusion = "HDLW0042";
    public const string UnpackedArrayInPackedStructField = "HDLW0043";
    public const string CyclicStructField = "HDLW0044";
    public const string OutputPortNotDriven = "HDLW0045";
    public const string UnusedParameter = "HDLW0046";
    public const string PortConnectionTruncation = "HDLW0047";
    public const string PortConnectionExtension = "HDLW0048";
    public const string PortConnectionSignedTruncation = "HDLW0049";
    public const string PortConnectionSignExtensionConfusion = "HDLW0050";
    /// <summary>
    /// From HDLW0055 the IDs move to class checks: parameter arguments, overrides, extern
    /// prototypes and definitions, pure virtual methods and this/super context.
    /// </summary>
    public const string UnknownClassParameter = "HDLW0055";
    public const string DuplicateClassParameterArgument = "HDLW0056";
    public const string PositionalAfterNamedArgument = "HDLW0057";
    public const string TooManyClassArguments = "HDLW0058";
    public const string MissingClassArgument = "HDLW0059";
    public const string ClassParameterCycle = "HDLW0060";
    public const string OverrideSignatureMismatch = "HDLW0061";
    public const string ExternPrototypeWithoutDefinition = "HDLW0062";
    public const string ExternDefinitionWithoutPrototype = "HDLW0063";
    public const string UnknownOutOfBlockClass = "HDLW0064";
    public const string PureVirtualNotImplemented = "HDLW0065";
    public const string PureVirtualOutsideVirtualClass = "HDLW0066";
    public const string InvalidThisContext = "HDLW0067";
    public const string InvalidSuperContext = "HDLW0068";
    /// <summary>
    /// HDLW0069 through HDLW0081 cover constraint blocks: names, rand qualifiers, solve-before
    /// ordering, distributions, foreach and uniqueness sets.
    /// </summary>
    public const string UnknownNameInConstraint = "HDLW0069";
    public const string InvalidRandQualifierType = "HDLW0070";
    public const string SolveTargetNotRandom = "HDLW0071";
    public const string IllegalExpressionInConstraint = "HDLW0072";
    public const string TaskCallInConstraint = "HDLW0073";
    public const string InvalidDistributionWeight = "HDLW0074";
    public const string InvalidDistributionItem = "HDLW0075";
    public const string SolveBeforeSelfReference = "HDLW0076";
    public const string DuplicateSolveTarget = "HDLW0077";
    public const string InvalidForeachTarget = "HDLW0078";
    public const string DuplicateForeachIndex = "HDLW0079";
    public const string InvalidUniquenessSet = "HDLW0080";
    public const string ExternConstraintWithoutDefinition = "HDLW0081";
    /// <summary>
    /// HDLW0082 through HDLW0095 cover covergroups, coverpoints, crosses, binsof references, bin
    /// ranges and coverage options.
    /// </summary>
    public const string DuplicateCoverpointLabel = "HDLW0082";
    public const string DuplicateCoverageBinName = "HDLW0083";
    public const string DuplicateCovergroupFormal = "HDLW0084";
    public const string UnknownCrossItem = "HDLW0085";
    public const string DuplicateCrossItem = "HDLW0086";
    public const string TooFewCrossItems = "HDLW0087";
    public const string UnknownBinsofCoverpoint = "HDLW0088";
    public const string UnknownBinsofBin = "HDLW0089";
    public const string BinsofCoverpointNotInCross = "HDLW0090";
    public const string InvalidCoverageBinRange = "HDLW0091";
    public const string DuplicateDefaultBin = "HDLW0092";
    public const string EmptyCoverageValueSet = "HDLW0093";
    public const string UnknownCoverageOption = "HDLW0094";
    public const string InvalidCoverageOptionScope = "HDLW0095";
    /// <summary>
    /// HDLW0096 to HDLW0099 concern assignment compatibility and modport visibility; the later IDs
    /// cover attributes, time declarations, function formals, real operands, generate loop
    /// variables, assignment patterns, net strengths and constant parameter values.
    /// </summary>
    public const string IncompatibleTypeCategory = "HDLW0096";
    public const string IncompatibleEnumAssignment = "HDLW0097";
    public const string IncompatibleClassHandle = "HDLW0098";
    public const string ModportMemberNotVisible = "HDLW0099";
    public const string DuplicateAttributeName = "HDLW0100";
    public const string TimePrecisionCoarserThanUnit = "HDLW0101";
    public const string TimeDeclarationNotFirst = "HDLW0102";
    public const string InconsistentTimeDeclaration = "HDLW0103";
    public const string FunctionHasNoInputFormal = "HDLW0104";
    public const string FunctionHasOutputOrInoutFormal = "HDLW0105";
    public const string FunctionEnablesTask = "HDLW0106";
    public const string RealBitOrPartSelect = "HDLW0107";
    public const string IllegalOperatorForRealOperand = "HDLW0108";
    public const string RealWithEdgeDescriptor = "HDLW0109";
    public const string LoopGenerateVariableNotGenvar = "HDLW0110";
    public const string PatternEntryCountMismatch = "HDLW0111";
    public const string PatternNestingExceedsDimensions = "HDLW0112";
    public const string UntypedStructPatternNeedsType = "HDLW0113";
    public const string UntypedArrayPatternNeedsType = "HDLW0114";
    public const string ChargeStrengthOnNonTrireg = "HDLW0115";
    public const string DriveStrengthWithoutAssignment = "HDLW0116";
    public const string AttributeValueNotConstant = "HDLW0117";
    public const string ParameterValueNotConstant = "HDLW0118";
    /// <summary>
    /// HDLW0119 is the highest ID here; a new constant needs a string not already used in this
    /// class, since two constants with the same string could not be told apart in output.
    /// </summary>
    public const string ParameterDependsOnSpecparam = "HDLW0119";

}
