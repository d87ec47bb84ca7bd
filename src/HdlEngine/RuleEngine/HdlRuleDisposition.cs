using System.Collections.Generic;

namespace TalnoLor.HdlEngine.RuleEngine;

/// <summary>
/// One row of the rule-disposition ledger. A disposition is the answer
/// to "what happens to this parser rule" — distinct from confirming the parser
/// handles the rule. Each disposition is bound to a parser entry point, an
/// AST representation and the production emitters that consume it.
/// </summary>
internal sealed record HdlRuleDisposition(
    string RuleId,
    string Language,
    HdlRuleFinalState State,
    // Each disposition identifies its parser entry point — the parse method
    // name (such as `ParseLibraryUse` or `ParseArchitecture`).
    string ParserEntryPoint,
    // AST representation kind. Names how the parser result is shaped —
    // `VhdlAstNode` for structural syntax nodes, `VhdlExpression` for
    // expression-tree nodes, `HdlReferenceFact` for emit-only reference
    // facts, or `N/A` for non-parser disposition rows.
    string AstRepresentation,
    // Production emitter identity. Names every production walker case / AST
    // consumer that must be reached for this rule when the rule is
    // `ProductionHandled`. For exclusions and unsupported rows the list may
    // be empty.
    System.Collections.Generic.IReadOnlyList<string> ProductionEmitters,
    // Does the rule require analyzed project context to be reached in
    // production? `true` for context-sensitive rules (entity instantiation,
    // component declarations resolved against entities, record aggregates
    // whose type is declared elsewhere, etc.); `false` for rules that emit
    // from the shallow AST alone (ideal-delay literals, duration/bit_vector
    // literals, etc.).
    bool RequiresProjectContext,
    HdlRuleExclusionDomain ExclusionDomain,
    string ExclusionReason,
    bool SyntaxStillParsed,
    string HandledBy,
    string UnsupportedBehavior,
    string ReproductionReference,
    string Notes,
    // Unsupported kind / missing foundation metadata explaining why a rule
    // cannot be production-proven yet.
    HdlRuleUnsupportedKind UnsupportedKind = HdlRuleUnsupportedKind.UnreachableEmitter,
    string MissingFoundation = "");
