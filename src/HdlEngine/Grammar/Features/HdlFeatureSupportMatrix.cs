namespace TalnoLor.HdlEngine.Grammar.Features;

internal sealed record HdlFeatureSupportMatrix(
    HdlFeatureSupport Lexed,
    HdlFeatureSupport Parsed,
    HdlFeatureSupport AstRepresented,
    HdlFeatureSupport NameResolved,
    HdlFeatureSupport TypeChecked,
    HdlFeatureSupport Elaborated,
    HdlFeatureSupport StaticallyValidated,
    HdlFeatureSupport Simulated)
{
    /// <summary>
    /// Lexing, parsing and AST stages are fixed at Supported; static validation defaults to Partial
    /// and simulation to NotApplicable.
    /// </summary>
    public static HdlFeatureSupportMatrix FullSyntax(
        HdlFeatureSupport nameResolved,
        HdlFeatureSupport typeChecked,
        HdlFeatureSupport elaborated,
        HdlFeatureSupport staticallyValidated = HdlFeatureSupport.Partial,
        HdlFeatureSupport simulated = HdlFeatureSupport.NotApplicable)
        => new(
            Lexed: HdlFeatureSupport.Supported,
            Parsed: HdlFeatureSupport.Supported,
            AstRepresented: HdlFeatureSupport.Supported,
            NameResolved: nameResolved,
            TypeChecked: typeChecked,
            Elaborated: elaborated,
            StaticallyValidated: staticallyValidated,
            Simulated: simulated);

    /// <summary>
    /// Differs from FullSyntax only in AstRepresented being Partial, so SyntaxOverall is always
    /// Partial here and always Supported for FullSyntax.
    /// </summary>
    public static HdlFeatureSupportMatrix ParsedShallow(
        HdlFeatureSupport nameResolved,
        HdlFeatureSupport typeChecked,
        HdlFeatureSupport elaborated,
        HdlFeatureSupport staticallyValidated = HdlFeatureSupport.Partial,
        HdlFeatureSupport simulated = HdlFeatureSupport.NotApplicable)
        => new(
            Lexed: HdlFeatureSupport.Supported,
            Parsed: HdlFeatureSupport.Supported,
            AstRepresented: HdlFeatureSupport.Partial,
            NameResolved: nameResolved,
            TypeChecked: typeChecked,
            Elaborated: elaborated,
            StaticallyValidated: staticallyValidated,
            Simulated: simulated);

    // Overall support for syntax: the weakest of Lexed, Parsed, AstRepresented
    // that actually applies to this construct.
    public HdlFeatureSupport SyntaxOverall => Worst(Lexed, Parsed, AstRepresented);

    // Overall support for semantic analysis: pipeline stages from name
    // resolution onward that actually apply.
    public HdlFeatureSupport SemanticOverall => Worst(NameResolved, TypeChecked, Elaborated);

    // Static validation is not rolled into either overall, but exposed so
    // callers can pick.
    public HdlFeatureSupport StaticOverall => StaticallyValidated;

    // Stages that don't apply to this construct are ignored. Returns
    // NotApplicable only if every stage considered was NotApplicable.
    private static HdlFeatureSupport Worst(params HdlFeatureSupport[] values)
    {
        // Start at the highest rank so the first applicable stage always replaces or equals it;
        // NotApplicable values never reach the comparison.
        var answer = HdlFeatureSupport.Supported;
        var foundApplicable = false;

        foreach (var value in values)
        {
            if (value == HdlFeatureSupport.NotApplicable)
                continue;
            foundApplicable = true;
            if (Rank(value) < Rank(answer))
                answer = value;
        }

        // With no values, or only NotApplicable ones, the result is NotApplicable. Example:
        // Worst(Supported, NotApplicable, Partial) gives Partial.
        return foundApplicable ? answer : HdlFeatureSupport.NotApplicable;
    }

    /// <summary>
    /// Any value besides the three named ones ranks 3, above Supported, so it never lowers the
    /// result in Worst.
    /// </summary>
    private static int Rank(HdlFeatureSupport support) => support switch
    {
        HdlFeatureSupport.Unsupported => 0,
        HdlFeatureSupport.Partial     => 1,
        HdlFeatureSupport.Supported   => 2,
        _                             => 3  // NotApplicable
    };
}
