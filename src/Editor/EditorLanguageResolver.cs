using TalnoLor.ConstraintEngine;
using TalnoLor.Files;

namespace TalnoLor.Editor;

/// <summary>
/// Maps a file to its editor language and capabilities. The single source of truth for "what kind of
/// document is this" - drives highlighting, comment style and the status bar, so no UI element
/// re-derives it from the file extension on its own.
/// </summary>
internal static class EditorLanguageResolver
{
    /// <summary>
    /// Resolves the editor language for a file path by extension. Unknown extensions - and files with no
    /// path (unsaved tabs) - resolve to <see cref="EditorLanguage.PlainText"/>, which never claims HDL
    /// highlighting or analysis.
    /// </summary>
    public static EditorLanguage Resolve(string? filePath)
    {
        // Unsaved tabs have no path and resolve to PlainText before either classifier sees the
        // value.
        if (string.IsNullOrEmpty(filePath)) return EditorLanguage.PlainText;
        // ConstraintDialects is consulted first, so a path matching both wins as Constraint. The
        // switch below has no Constraint arm, so a constraint file reaching it would resolve to
        // PlainText and lose its comment prefix and status text.
        if (ConstraintDialects.IsParsable(filePath)) return EditorLanguage.Constraint;
        // Keep these arms in step with FromRtlLanguage. Anything unlisted, including Constraint
        // and unclassified files, falls through to PlainText, which turns off highlighting,
        // indent/fold rules and line comments.
        return RtlProjectFilePolicy.GetLanguage(RtlProjectFilePolicy.ClassifyFile(filePath)) switch
        {
            RtlLanguage.Verilog => EditorLanguage.Verilog,
            RtlLanguage.SystemVerilog => EditorLanguage.SystemVerilog,
            RtlLanguage.Vhdl => EditorLanguage.Vhdl,
            _ => EditorLanguage.PlainText,
        };
    }

    /// <summary>
    /// Maps a project-level RTL language to its editor document language.
    /// </summary>
    public static EditorLanguage FromRtlLanguage(RtlLanguage language) => language switch
    {
        RtlLanguage.Verilog => EditorLanguage.Verilog,
        RtlLanguage.SystemVerilog => EditorLanguage.SystemVerilog,
        RtlLanguage.Vhdl => EditorLanguage.Vhdl,
        RtlLanguage.Constraint => EditorLanguage.Constraint,
        _ => EditorLanguage.PlainText,
    };

    /// <summary>Short, user-facing name for the status badge and tooltips.</summary>
    public static string DisplayName(EditorLanguage language) => language switch
    {
        EditorLanguage.Verilog => "Verilog",
        EditorLanguage.SystemVerilog => "SystemVerilog",
        EditorLanguage.Vhdl => "VHDL (limited)",
        EditorLanguage.Constraint => "Constraint (structural)",
        _ => "Plain Text",
    };

    /// <summary>Plain-language capability note, shown in the status-bar tooltip so VHDL's limited
    /// support and PlainText's "no analysis" are never ambiguous - a user opening an unknown-extension
    /// file must not believe the editor is analysing it.</summary>
    public static string CapabilityNote(EditorLanguage language) => language switch
    {
        EditorLanguage.Verilog => "IEEE 1364-2005 - design-time syntax & semantic checks",
        EditorLanguage.SystemVerilog => "IEEE 1800-2023 - design-time syntax & semantic checks",
        EditorLanguage.Vhdl => "Limited structural checks only (no VHDL semantic analysis)",
        EditorLanguage.Constraint => "XDC/SDC command structure only (no Tcl interpretation, no constraint validation)",
        _ => "No HDL analysis is applied to this file type.",
    };

    /// <summary>Lexer selection for AvalonEdit syntax highlighting.</summary>
    public static HdlLanguage ToHighlighting(EditorLanguage language) => language switch
    {
        EditorLanguage.Verilog or EditorLanguage.SystemVerilog => HdlLanguage.Verilog,
        EditorLanguage.Vhdl => HdlLanguage.Vhdl,
        _ => HdlLanguage.None,
    };

    /// <summary>Single-line comment prefix, or null when the language has no line-comment syntax to
    /// honour.</summary>
    public static string? LineCommentPrefix(EditorLanguage language) => language switch
    {
        EditorLanguage.Verilog or EditorLanguage.SystemVerilog => "//",
        EditorLanguage.Vhdl => "--",
        EditorLanguage.Constraint => "#",
        _ => null,
    };

    /// <summary>True for SystemVerilog files.</summary>
    public static bool IsSystemVerilog(EditorLanguage language) => language == EditorLanguage.SystemVerilog;

    /// <summary>True when <paramref name="language"/> has indent/fold rules: Verilog and SystemVerilog.
    /// False for every other language, including VHDL and PlainText.
    /// </summary>
    public static bool SupportsHdlStructure(EditorLanguage language) => language is
        EditorLanguage.Verilog or EditorLanguage.SystemVerilog;
}
