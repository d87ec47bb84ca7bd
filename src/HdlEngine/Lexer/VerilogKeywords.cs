/*
 * Keeps two keyword lists, the Verilog-2005 words and the words SystemVerilog adds, and builds two
 * ordinal, case-sensitive sets from them: the Verilog set alone and the union of both. For and All
 * return these same shared sets, typed as read-only, so a lookup is one hash probe. Because
 * comparison is ordinal, "Module" or "BEGIN" are not keywords, in line with both languages being
 * case-sensitive.
 */
namespace TalnoLor.HdlEngine.Lexer;

/// <summary>The reserved words of Verilog (IEEE 1364-2005) and SystemVerilog (IEEE 1800-2023).</summary>
internal static class VerilogKeywords
{
    /// <summary>
    /// Verilog-2005 reserved words; this list alone forms VerilogSet and is also the base of
    /// SystemVerilogSet.
    /// </summary>
    private static readonly string[] Verilog2005 =
    [
        "always", "and", "assign", "automatic", "begin", "buf", "bufif0", "bufif1", "case", "casex", "casez",
        "cell", "cmos", "config", "deassign", "default", "defparam", "design", "disable", "edge", "else", "end",
        "endcase", "endconfig", "endfunction", "endgenerate", "endmodule", "endprimitive", "endspecify",
        "endtable", "endtask", "event", "for", "force", "forever", "fork", "function", "generate", "genvar",
        "highz0", "highz1", "if", "ifnone", "incdir", "include", "initial", "inout", "input", "instance",
        "integer", "join", "large", "liblist", "library", "localparam", "macromodule", "medium", "module",
        "nand", "negedge", "nmos", "nor", "noshowcancelled", "not", "notif0", "notif1", "or", "output",
        "parameter", "pmos", "posedge", "primitive", "pull0", "pull1", "pulldown", "pullup",
        "pulsestyle_ondetect", "pulsestyle_onevent", "rcmos", "real", "realtime", "reg", "release", "repeat",
        "rnmos", "rpmos", "rtran", "rtranif0", "rtranif1", "scalared", "showcancelled", "signed", "small",
        "specify", "specparam", "strong0", "strong1", "supply0", "supply1", "table", "task", "time", "tran",
        "tranif0", "tranif1", "tri", "tri0", "tri1", "triand", "trior", "trireg", "unsigned", "use", "uwire",
        "vectored", "wait", "wand", "weak0", "weak1", "while", "wire", "wor", "xnor", "xor",
    ];

    /// <summary>
    /// Only the words SystemVerilog adds, so For(false) does not treat words such as "logic" or
    /// "class" as reserved.
    /// </summary>
    private static readonly string[] SystemVerilogAdditions =
    [
        "accept_on", "alias", "always_comb", "always_ff", "always_latch", "assert", "assume", "before", "bind",
        "bins", "binsof", "bit", "break", "byte", "chandle", "checker", "class", "clocking", "const",
        "constraint", "context", "continue", "cover", "covergroup", "coverpoint", "cross", "dist", "do",
        "endchecker", "endclass", "endclocking", "endgroup", "endinterface", "endpackage", "endprogram",
        "endproperty", "endsequence", "enum", "eventually", "expect", "export", "extends", "extern", "final",
        "first_match", "foreach", "forkjoin", "global", "iff", "ignore_bins", "illegal_bins", "implements",
        "implies", "import", "inside", "int", "interconnect", "interface", "intersect", "join_any",
        "join_none", "let", "local", "logic", "longint", "matches", "modport", "nettype", "new", "nexttime",
        "null", "package", "packed", "priority", "program", "property", "protected", "pure", "rand", "randc",
        "randcase", "randsequence", "ref", "reject_on", "restrict", "return", "s_always", "s_eventually",
        "s_nexttime", "s_until", "s_until_with", "sequence", "shortint", "shortreal", "soft", "solve",
        "static", "string", "strong", "struct", "super", "sync_accept_on", "sync_reject_on", "tagged", "this",
        "throughout", "timeprecision", "timeunit", "type", "typedef", "union", "unique", "unique0", "until",
        "until_with", "untyped", "var", "virtual", "void", "wait_order", "weak", "wildcard", "with", "within",
    ];

    /// <summary>
    /// Static field initializers run in textual order, so both arrays must be declared above these
    /// sets, or they would still be null when read here.
    /// </summary>
    private static readonly HashSet<string> VerilogSet = new(Verilog2005, StringComparer.Ordinal);

    /// <summary>
    /// Concat joins both arrays, and a word in both lists becomes one set entry. All returns this
    /// same set.
    /// </summary>
    private static readonly HashSet<string> SystemVerilogSet =
        new(Verilog2005.Concat(SystemVerilogAdditions), StringComparer.Ordinal);

    /// <summary>Every keyword of either language.</summary>
    public static IReadOnlySet<string> All => SystemVerilogSet;

    /// <summary>The keywords of SystemVerilog or of Verilog-2005.</summary>
    public static IReadOnlySet<string> For(bool isSystemVerilog) => isSystemVerilog ? SystemVerilogSet : VerilogSet;
}
