namespace TalnoLor.HdlEngine.Parser;

/// <summary>Wording of the diagnostic for a SystemVerilog-only construct met in a Verilog file (HDLP0149).</summary>
internal static class HdlLanguageFeaturePolicy
{
    public static string BuildMessage(string constructText, string displayName) =>
        $"'{constructText}' is {displayName}, a SystemVerilog construct that Verilog (IEEE 1364-2005) does not have. " +
        "Use a .sv file for SystemVerilog code, or rewrite it in Verilog.";
}
