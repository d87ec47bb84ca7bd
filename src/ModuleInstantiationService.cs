using System.Linq;
using System.Text;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor
{
    /// <summary>
    /// Generates an empty module-instantiation skeleton from HDL source,
    /// suitable for inserting into a Verilog / SystemVerilog code block.
    /// </summary>
    internal static class ModuleInstantiationService
    {
        /// <summary>
        /// Extracts the first module's name, parameters and ports from
        /// the given source, and returns an instantiation template with
        /// all parameter and port connections left empty, or null when
        /// no module is found.
        /// </summary>
        public static string BuildEmptyInstantiation(string source, bool isSystemVerilog)
        {
            // A null source is handled as empty text and yields null.
            string text = source ?? "";
            var toks = HdlLexer.Lex(text, isSystemVerilog);
            var res = HdlParser.Parse(toks);
            if (res.Modules.Count == 0)
                return null;

            // Only the first module found is used.
            var mod = res.Modules[0];
            string name = mod.Name;

            // Only declarations whose type text is "parameter", ignoring case, become #() entries.
            var paramNames = mod.Declarations
                .Where(d => string.Equals(d.TypeText, "parameter", System.StringComparison.OrdinalIgnoreCase))
                .Select(d => d.Name)
                .ToList();

            // Falls back to PortNames when the parser filled no Ports.
            var portNames = mod.Ports.Count > 0
                ? mod.Ports.Select(p => p.Name).ToList()
                : mod.PortNames.Select(pn => pn.Name).ToList();

            // For module m with parameter W and ports a and b, this builds "m #(", ".W()", ")
            // m_inst", "(", ".a(),", ".b()" and ");" on separate lines. The final ");" has no
            // newline.
            var sb = new StringBuilder();

            if (paramNames.Count > 0)
            {
                sb.AppendLine($"{name} #(");
                for (int i = 0; i < paramNames.Count; i++)
                {
                    string comma = (i < paramNames.Count - 1) ? "," : "";
                    sb.AppendLine($"    .{paramNames[i]}(){comma}");
                }
                sb.AppendLine($") {name}_inst");
            }
            else
            {
                sb.AppendLine($"{name} {name}_inst");
            }
            sb.AppendLine("(");
            for (int i = 0; i < portNames.Count; i++)
            {
                string comma = (i < portNames.Count - 1) ? "," : "";
                sb.AppendLine($"    .{portNames[i]}(){comma}");
            }
            sb.Append(");");

            return sb.ToString();
        }
    }
}
