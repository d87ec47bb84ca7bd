namespace TalnoLor.HdlEngine.SymbolInfo;

/// <summary>
/// The outcome of a symbol lookup: the resolved symbol, the candidates when more than one
/// declaration matches, or an explanation of why nothing could be named.
/// </summary>
internal sealed record HdlSymbolInfoResult(
    HdlSymbolInfoOutcome Outcome,
    HdlSymbolInfo? Symbol,
    IReadOnlyList<HdlSymbolInfo> Candidates,
    string? Explanation)
{
    /// <summary>The caret is on no identifier. Nothing was looked up.</summary>
    public static readonly HdlSymbolInfoResult NotASymbol =
        new(HdlSymbolInfoOutcome.NotASymbol, null, Array.Empty<HdlSymbolInfo>(), null);

    /// <summary>
    /// A resolved result also lists its symbol as the single candidate, so code that only walks
    /// Candidates still sees it.
    /// </summary>
    public static HdlSymbolInfoResult Resolved(HdlSymbolInfo symbol) =>
        new(HdlSymbolInfoOutcome.Resolved, symbol, [symbol], null);

    /// <summary>
    /// Symbol stays null here, and the explanation is always the fixed AmbiguousSymbol text, never
    /// caller-supplied.
    /// </summary>
    public static HdlSymbolInfoResult Ambiguous(IReadOnlyList<HdlSymbolInfo> candidates) =>
        new(HdlSymbolInfoOutcome.Ambiguous, null, candidates, HdlSymbolInfoText.AmbiguousSymbol);

    /// <summary>
    /// The caller supplies the explanation. Only Outcome tells this apart from Unavailable, because
    /// both carry no symbol and no candidates.
    /// </summary>
    public static HdlSymbolInfoResult Unresolved(string explanation) =>
        new(HdlSymbolInfoOutcome.Unresolved, null, Array.Empty<HdlSymbolInfo>(), explanation);

    /// <summary>
    /// Same shape as Unresolved. The distinct outcome lets the panel say the lookup could not run,
    /// rather than that the name did not bind.
    /// </summary>
    public static HdlSymbolInfoResult Unavailable(string explanation) =>
        new(HdlSymbolInfoOutcome.Unavailable, null, Array.Empty<HdlSymbolInfo>(), explanation);
}
