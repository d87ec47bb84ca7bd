/*
 * Builds the records that pair an analysis level and a language with the status line shown for a
 * file. Each factory fixes the level; the first three build their text from the language's display
 * name, and the VHDL and constraint factories use fixed text.
 */
namespace TalnoLor.HdlEngine.Diagnostics;

/// <summary>How deeply a file's check ran (full, limited to structure, or off) and the status line that says so.</summary>
internal sealed record HdlAnalysisCapability(HdlAnalysisLevel Level, RtlLanguage Language, string StatusText)
{
    /// <summary>
    /// NameOf supplies the prefix, so SystemVerilog gives "SystemVerilog: full analysis - syntax,
    /// semantic and RTL checks."
    /// </summary>
    public static HdlAnalysisCapability Full(RtlLanguage language) =>
        new(HdlAnalysisLevel.Full, language, $"{NameOf(language)}: full analysis - syntax, semantic and RTL checks.");

    public static HdlAnalysisCapability DisabledFor(RtlLanguage language) =>
        new(HdlAnalysisLevel.Disabled, language, $"{NameOf(language)} analysis is turned off in Settings.");

    /// <summary>
    /// An include fragment gets LimitedStructural rather than Full, since its text says it is
    /// checked through the files that include it.
    /// </summary>
    public static HdlAnalysisCapability IncludeOnlyFragment(RtlLanguage language) =>
        new(HdlAnalysisLevel.LimitedStructural, language,
            $"{NameOf(language)} include fragment: checked through the files that include it.");

    public static HdlAnalysisCapability VhdlStructuralCheckDisabled() =>
        new(HdlAnalysisLevel.Disabled, RtlLanguage.Vhdl, "VHDL structural checks are turned off in Settings.");

    public static HdlAnalysisCapability VhdlLimitedStructural() =>
        new(HdlAnalysisLevel.LimitedStructural, RtlLanguage.Vhdl,
            "VHDL: structural checks only - unmatched constructs, unclosed strings and unbalanced parentheses.");

    /// <summary>
    /// Constraint files rank as Full only when ConstraintWithDesignCheck is chosen and port names
    /// are checked against a design.
    /// </summary>
    public static HdlAnalysisCapability ConstraintStructural() =>
        new(HdlAnalysisLevel.LimitedStructural, RtlLanguage.Constraint,
            "Constraints: structural checks only - port names are not checked against a design.");

    public static HdlAnalysisCapability ConstraintWithDesignCheck() =>
        new(HdlAnalysisLevel.Full, RtlLanguage.Constraint, "Constraints: structural checks and port names checked against the design.");

    /// <summary>
    /// Any value without its own arm is named "Verilog".
    /// </summary>
    private static string NameOf(RtlLanguage language) => language switch
    {
        RtlLanguage.SystemVerilog => "SystemVerilog",
        RtlLanguage.Vhdl => "VHDL",
        RtlLanguage.Constraint => "Constraints",
        _ => "Verilog",
    };
}
