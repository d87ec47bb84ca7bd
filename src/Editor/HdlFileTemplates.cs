using System.Collections.Generic;

using ICSharpCode.AvalonEdit.Document;

namespace TalnoLor.Editor
{
    /// <summary>
    /// A starter-template catalogue entry for the `File > New File` menu. Pairs a
    /// human-readable label with the language that should be applied to the new
    /// document and the editable default-name token.
    /// </summary>
    internal sealed record HdlFileTemplate(
        string MenuLabel,     // Menu-item label, e.g. "Verilog Module".
        RtlLanguage Language,  // Live editor language applied on insertion.
        string DefaultName,   // Editable default name token (`new_module` / `new_entity`).
        string NameAnchor,    // Literal that precedes `DefaultName` (`module ` / `entity `).
        IReadOnlyList<string> Lines)  // Skeleton lines joined with the document newline.
    {
        /// <summary>
        /// Comment marker that opens every header block. Verilog and
        /// SystemVerilog templates use <c>//</c>; the VHDL template uses <c>--</c>.
        /// </summary>
        public string CommentPrefix => Language == RtlLanguage.Vhdl ? "--" : "//";

        /// <summary>
        /// Suggested file name: the default name plus the extension stored in
        /// <see cref="Files.FileTypeCatalog"/> for <see cref="Language"/>.
        /// </summary>
        public string FileName => DefaultName + Files.FileTypeCatalog.DefaultExtension(Language);

        /// <summary>
        /// Builds the fixed-format header block prepended to every template
        /// insertion.
        /// </summary>
        public string BuildHeader(string newline, CodeHeaderInputs header) =>
            CodeHeaderBuilder.Build(
                FileName, header.Company, header.Project, header.Author,
                header.Year, newline, CommentPrefix);

        /// <summary>
        /// Composes the header block plus the skeleton body. The result
        /// ends with a single newline. The name start is -1 when the default
        /// name is not found.
        /// </summary>
        public HdlFileTemplateText Build(string newline, CodeHeaderInputs header)
        {
            // Lines are joined with the caller's newline and one more is appended, so the text
            // always ends with exactly one newline and line endings match the target document.
            var text = BuildHeader(newline, header) + string.Join(newline, Lines) + newline;
            // Ordinal search for the anchor plus the name, so the first match wins. The VHDL
            // architecture line ("of new_entity") is not matched because it lacks the "entity "
            // prefix.
            var anchor = text.IndexOf(NameAnchor + DefaultName, System.StringComparison.Ordinal);
            // The offset skips the anchor so that it points at the name. For example, an anchor
            // found at 120 with "module " (7 chars) gives 127, and the length is 10 for
            // "new_module".
            int nameStart = anchor < 0 ? -1 : anchor + NameAnchor.Length;
            return new(text, nameStart, DefaultName.Length);
        }
    }

    internal static class HdlFileTemplates
    {
        /// <summary>
        /// These names must appear verbatim after the anchors in the skeleton lines. If either side
        /// changes alone, the search fails and the name start becomes -1.
        /// </summary>
        public const string DefaultModuleName = "new_module";
        public const string DefaultEntityName = "new_entity";

        /// <summary>
        /// The trailing space is part of the match, so "module new_module" is found but "endmodule"
        /// never is.
        /// </summary>
        private const string ModuleAnchor = "module ";
        private const string EntityAnchor = "entity ";
        /// <summary>
        /// A 60-character separator shared by all section banners.
        /// </summary>
        private const string Rule = "============================================================";

        /// <summary>
        /// The first line must keep "module new_module" for the name anchor to be found.
        /// </summary>
        private static readonly string[] VerilogLines =
        [
            "module new_module #(",
            "    parameter DATA_WIDTH = 8",
            ") (",
            "    input  wire                  clk,",
            "    input  wire                  rst_n,",
            "    input  wire [DATA_WIDTH-1:0] data_in,",
            "    output reg  [DATA_WIDTH-1:0] data_out",
            ");",
            "",
            $"    // {Rule}",
            "    // Local Parameters",
            $"    // {Rule}",
            "",
            "",
            $"    // {Rule}",
            "    // Internal Signals and Registers",
            $"    // {Rule}",
            "",
            "",
            $"    // {Rule}",
            "    // Combinational Logic and Assign Statements",
            $"    // {Rule}",
            "",
            "",
            $"    // {Rule}",
            "    // Sequential Logic and Always Blocks",
            $"    // {Rule}",
            "",
            "    always @(posedge clk or negedge rst_n) begin",
            "        if (!rst_n)",
            "            data_out <= {DATA_WIDTH{1'b0}};",
            "        else",
            "            data_out <= data_in;",
            "    end",
            "",
            $"    // {Rule}",
            "    // Module Instantiations",
            $"    // {Rule}",
            "",
            "",
            "endmodule",
        ];

        /// <summary>
        /// Same section layout as the Verilog skeleton, but it uses logic/int types, always_ff and
        /// the '0 fill literal.
        /// </summary>
        private static readonly string[] SystemVerilogLines =
        [
            "module new_module #(",
            "    parameter int DATA_WIDTH = 8",
            ") (",
            "    input  logic                  clk,",
            "    input  logic                  rst_n,",
            "    input  logic [DATA_WIDTH-1:0] data_in,",
            "    output logic [DATA_WIDTH-1:0] data_out",
            ");",
            "",
            $"    // {Rule}",
            "    // Local Parameters",
            $"    // {Rule}",
            "",
            "",
            $"    // {Rule}",
            "    // Internal Signals and Registers",
            $"    // {Rule}",
            "",
            "",
            $"    // {Rule}",
            "    // Combinational Logic and Assign Statements",
            $"    // {Rule}",
            "",
            "",
            $"    // {Rule}",
            "    // Sequential Logic and Always Blocks",
            $"    // {Rule}",
            "",
            "    always_ff @(posedge clk or negedge rst_n) begin",
            "        if (!rst_n)",
            "            data_out <= '0;",
            "        else",
            "            data_out <= data_in;",
            "    end",
            "",
            $"    // {Rule}",
            "    // Module Instantiations",
            $"    // {Rule}",
            "",
            "",
            "endmodule",
        ];

        /// <summary>
        /// "entity new_entity is" carries the name anchor. The name repeats in the architecture
        /// line, so renaming only the selected token leaves that second occurrence unchanged.
        /// </summary>
        private static readonly string[] EntityLines =
        [
            "library IEEE;",
            "use IEEE.STD_LOGIC_1164.ALL;",
            "",
            "entity new_entity is",
            "    generic (",
            "        DATA_WIDTH : integer := 8",
            "    );",
            "    port (",
            "        clk      : in  std_logic;",
            "        rst_n    : in  std_logic;",
            "        data_in  : in  std_logic_vector(DATA_WIDTH-1 downto 0);",
            "        data_out : out std_logic_vector(DATA_WIDTH-1 downto 0)",
            "    );",
            "end entity;",
            "",
            "architecture Behavioral of new_entity is",
            "",
            $"    -- {Rule}",
            "    -- Constants",
            $"    -- {Rule}",
            "",
            "",
            $"    -- {Rule}",
            "    -- Internal Signals",
            $"    -- {Rule}",
            "",
            "",
            "begin",
            "",
            $"    -- {Rule}",
            "    -- Combinational Logic and Concurrent Assignments",
            $"    -- {Rule}",
            "",
            "",
            $"    -- {Rule}",
            "    -- Sequential Logic and Processes",
            $"    -- {Rule}",
            "",
            "    process (clk, rst_n)",
            "    begin",
            "        if rst_n = '0' then",
            "            data_out <= (others => '0');",
            "        elsif rising_edge(clk) then",
            "            data_out <= data_in;",
            "        end if;",
            "    end process;",
            "",
            $"    -- {Rule}",
            "    -- Component Instantiations",
            $"    -- {Rule}",
            "",
            "",
            "end architecture;",
        ];

        /// <summary>
        /// Verilog and SystemVerilog share the default name and anchor, so their suggested file
        /// names differ only by extension.
        /// </summary>
        public static readonly HdlFileTemplate Verilog = new(
            MenuLabel: "Verilog Module",
            Language: RtlLanguage.Verilog,
            DefaultName: DefaultModuleName,
            NameAnchor: ModuleAnchor,
            Lines: VerilogLines);

        public static readonly HdlFileTemplate SystemVerilog = new(
            MenuLabel: "SystemVerilog Module",
            Language: RtlLanguage.SystemVerilog,
            DefaultName: DefaultModuleName,
            NameAnchor: ModuleAnchor,
            Lines: SystemVerilogLines);

        public static readonly HdlFileTemplate Vhdl = new(
            MenuLabel: "VHDL Entity / Architecture",
            Language: RtlLanguage.Vhdl,
            DefaultName: DefaultEntityName,
            NameAnchor: EntityAnchor,
            Lines: EntityLines);

        /// <summary>
        /// Holds the three templates in declaration order.
        /// </summary>
        public static readonly IReadOnlyList<HdlFileTemplate> All = new[] { Verilog, SystemVerilog, Vhdl };
    }

    /// <summary>
    /// Undoable mutation that switches the active RTL language on an
    /// unsaved buffer, so undo restores the previous language and redo
    /// re-applies the next one.
    /// </summary>
    internal sealed class UntitledLanguageUndoOperation : IUndoableOperation
    {
        /// <summary>
        /// The callback receives a nullable language, so a buffer with no language can be restored
        /// on undo.
        /// </summary>
        private readonly System.Action<RtlLanguage?> _apply;
        private readonly RtlLanguage? _previous;
        private readonly RtlLanguage? _next;

        public UntitledLanguageUndoOperation(
            System.Action<RtlLanguage?> apply,
            RtlLanguage? previous,
            RtlLanguage? next)
        {
            _apply = apply;
            _previous = previous;
            _next = next;
        }

        /// <summary>
        /// Applies the stored value without comparing it to the current state. Undo and redo
        /// therefore always call the callback, even when previous equals next.
        /// </summary>
        public void Undo() => _apply(_previous);

        public void Redo() => _apply(_next);
    }

    /// <summary>
    /// Pure logic that installs a starter template into a
    /// <see cref="TextDocument"/>. Wraps the replace in
    /// <see cref="TextDocument.RunUpdate"/> so it forms a single update.
    /// </summary>
    internal static class HdlFileTemplateInserter
    {
        /// <summary>
        /// Replaces the document content with <paramref name="template"/>'s
        /// skeleton. The helper itself does no further checks.
        /// </summary>
        public static HdlFileTemplateText Apply(
            TextDocument document, HdlFileTemplate template, string newline,
            CodeHeaderInputs header)
        {
            var built = template.Build(newline, header);
            // The replace runs inside one update scope, so it is seen as a single change.
            using (document.RunUpdate())
            {
                // Replaces the whole range from 0 to TextLength. On an empty document this is
                // simply an insert.
                document.Replace(0, document.TextLength, built.Text);
            }
            // The offsets in the result are relative to the new document start, which is valid
            // because the whole content was replaced. A caller must check for -1 before selecting
            // the name.
            return built;
        }
    }
}
