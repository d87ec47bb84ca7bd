/*
 * Enumerations for rule metadata and status: needed analysis inputs, pipeline stage, exclusion
 * domain, execution and implementation status, and reason kinds for partial or unsupported rules.
 */
using System;

namespace TalnoLor.HdlEngine.RuleEngine;

/// <summary>
/// Flags: each input is its own power of two, so inputs combine with bitwise OR. For example, Lexer
/// | Parser is 6, and None (0) means no input is needed.
/// </summary>
[Flags]
internal enum HdlAnalysisInputs
{
    None = 0,
    Source = 1,
    Lexer = 2,
    Parser = 4,
    SymbolTable = 8,
    Semantic = 16,
    Rtl = 32,
    Ast = 64,
    Preprocessor = 128,
}

internal enum HdlRuleExclusionDomain
{
    None,
    StyleLint,
    ConnectivityLint,
    RuntimeSimulation,
    BuildFlow,
}

internal enum HdlRuleExecutionStatus
{
    Executable,
    Pending,
    Disabled,
}

internal enum HdlRuleFinalState
{
    Implemented,
    Unsupported,
    Excluded,
}

internal enum HdlRuleImplementationStatus
{
    Implemented,
    PartiallyImplemented,
    MetadataOnly,
    MissingChecker,
    Disabled,
    Excluded,
    Unsupported,
}

internal enum HdlRulePartialityKind
{
    None,
    SharedEmitter,
    MissingAstRepresentation,
    MissingSemanticModel,
    MissingLexerDistinction,
    RequiresProjectContext,
    RequiresElaboration,
    MissingPreprocessorState,
    AuthoritativeIdConflict,
}

internal enum HdlRuleStage
{
    Lexer,
    Preprocessor,
    Parser,
    Ast,
    SymbolTable,
    Semantic,
    Rtl,
    Lint,
    Unknown,
}

internal enum HdlRuleUnsupportedKind
{
    UnreachableEmitter,
    MissingFoundation,
}
