namespace TalnoLor.HdlEngine.Analysis;

/// <summary>Stable IDs for inferred-RTL diagnostics. Named HDLR so the
/// provenance is honest in a combined diagnostics view.</summary>
internal static class HdlRtlDiagnosticId
{
    /// <summary>
    /// These strings are stable IDs that diagnostics are matched and filtered by; add new numbers
    /// instead of changing or reusing existing ones.
    /// </summary>
    public const string PossibleLatch = "HDLR0001";
    public const string MultipleDrivers = "HDLR0002";
    public const string BlockingInSequential = "HDLR0003";
    public const string NonblockingInCombinational = "HDLR0004";
    public const string CaseWithoutDefault = "HDLR0005";
    public const string ReadBeforeWrite = "HDLR0006";
    public const string EmptyProceduralConstruct = "HDLR0007";
    public const string SensitivityMissingDependency = "HDLR0008";
    public const string SensitivityUnnecessaryEntry = "HDLR0009";
    public const string SensitivityMixedEdgeLevel = "HDLR0010";
    public const string CombinationalFeedback = "HDLR0011";
    /// <summary>
    /// This ID is separate from MultipleDrivers (HDLR0002), so the uwire case can be reported or
    /// filtered on its own.
    /// </summary>
    public const string UwireMultipleDrivers = "HDLR0012";
}

/// <summary>How a procedural block is commonly used. A block whose control
/// structure cannot be read precisely is <c>Unknown</c>, never guessed.</summary>
internal enum RtlBlockKind
{
    /// <summary>Edge-triggered sequential logic, e.g. <c>always @(posedge clk)</c>.</summary>
    Sequential,
    /// <summary>Pure combinational logic, e.g. <c>always_comb</c> or a fully non-edge sensitivity list.</summary>
    Combinational,
    /// <summary>Level-sensitive latch inference, e.g. <c>always_latch</c>.</summary>
    Latch,
    /// <summary>An <c>initial</c> block.</summary>
    Initial,
    /// <summary>Control structure is too complex to classify precisely.</summary>
    Unknown,
}
