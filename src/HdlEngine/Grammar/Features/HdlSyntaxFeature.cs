/*
 * Describes one syntax feature as a catalog entry: its identity, standard and dialect, parser
 * entry point, AST node types, per-stage support matrix, limitations, diagnostics and four
 * optional fixture texts.
 */
using System;
using System.Collections.Generic;
using TalnoLor.HdlEngine.Ast;

namespace TalnoLor.HdlEngine.Grammar.Features;

internal sealed record HdlSyntaxFeature
{
    public required string FeatureId { get; init; }
    public required string DisplayName { get; init; }
    public required string Standard { get; init; }
    public string? LrmSection { get; init; }
    public required HdlFeatureDialect Dialect { get; init; }
    public required string ParserEntryPoint { get; init; }
    public required IReadOnlyList<Type> AstNodeTypes { get; init; }
    public required HdlFeatureSupportMatrix Support { get; init; }
    public required string KnownLimitations { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an entry with no diagnostics never yields null here.
    /// </summary>
    public IReadOnlyList<string> DiagnosticIds { get; init; } = Array.Empty<string>();
    public required string DocCategory { get; init; }
    public string? Notes { get; init; }

    public string? PositiveMinimalFixture { get; init; }
    public string? PositiveRealisticFixture { get; init; }
    public string? NegativeFixture { get; init; }
    public string? RecoveryFixture { get; init; }

    /// <summary>
    /// True only when all four fixtures are non-null and non-empty; a whitespace-only fixture still
    /// counts as present.
    /// </summary>
    public bool HasCompleteFixtureSet =>
        !string.IsNullOrEmpty(PositiveMinimalFixture) &&
        !string.IsNullOrEmpty(PositiveRealisticFixture) &&
        !string.IsNullOrEmpty(NegativeFixture) &&
        !string.IsNullOrEmpty(RecoveryFixture);
}
