using System.Collections.Generic;

using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.Completion {
  internal static class HdlSnippetCatalog {
    // Every trigger is meant to be a real Verilog or SystemVerilog keyword; Validate checks this.
    private static readonly IReadOnlyDictionary<string, string> Templates =
      new Dictionary<string, string>(System.StringComparer.Ordinal) {
        ["always_ff"] = "always_ff @(posedge clk) begin\n\t$0\nend",
        ["always_comb"] = "always_comb begin\n\t$0\nend",
        ["always_latch"] = "always_latch begin\n\t$0\nend",
        ["always"] = "always @(*) begin\n\t$0\nend",
        ["initial"] = "initial begin\n\t$0\nend",
        ["begin"] = "begin\n\t$0\nend",
        ["case"] = "case (sel)\n\t$0\nendcase",
        ["module"] = "module name (\n\t$0\n);\n\nendmodule",
      };

    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "Always" yields null. A null keyword throws rather
    /// than returning null.
    /// </summary>
    public static string TemplateFor(string keyword) =>
      Templates.TryGetValue(keyword, out string template) ? template : null;

    /// <summary>
    /// The cast only works because the table is built as a Dictionary, whose key collection is
    /// read-only countable; another IReadOnlyDictionary implementation could make this cast throw.
    /// </summary>
    public static IReadOnlyCollection<string> Triggers => (IReadOnlyCollection<string>)Templates.Keys;

    /// <summary>
    /// "begin" has a template but no description here, so it gets null.
    /// </summary>
    public static string DescriptionFor(string keyword) => keyword switch {
      "always_ff" => "Sequential procedural block",
      "always_comb" => "Combinational procedural block",
      "always_latch" => "Latched procedural block",
      "always" => "Procedural block",
      "initial" => "Runs once at time zero",
      "module" => "Module declaration",
      "case" => "Case statement",
      _ => null,
    };

    // Guards the table: a trigger missing from the Verilog keyword table would be unreachable,
    // because the lexer would never classify it as a keyword.
    internal static void Validate() {
      // Collects every bad trigger before throwing, so one failure reports them all.
      var missing = new List<string>();
      foreach(string trigger in Templates.Keys) {
        if(!VerilogKeywords.All.Contains(trigger)) missing.Add(trigger);
      }
      if(missing.Count > 0) {
        throw new System.InvalidOperationException(
          "HdlSnippetCatalog has triggers that are not Verilog or SystemVerilog keywords: " +
          string.Join(", ", missing));
      }
    }
  }
}
