/*
 * Collects the output of each HDL analysis stage (preprocessing, lexing, parsing, symbols,
 * semantic and RTL checks, AST, references and module ports) in get-only properties, and derives
 * one Success flag from them once, at construction.
 */
using System.Linq;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;

namespace TalnoLor.HdlEngine;

internal sealed class AnalysisResult {
    public HdlPreprocessResult Preprocess { get; }
    public LexResult Lex { get; }
    public ParseResult Parse { get; }
    public SymbolTableResult Symbols { get; }
    public SemanticAnalysisResult Semantic { get; }
    public RtlAnalysisResult Rtl { get; }
    public bool Success { get; }
    /// <summary>
    /// Ast, References and ModulePorts are only carried along; none of them affects Success.
    /// </summary>
    public HdlAstResult Ast { get; }
    public ReferenceGraphResult References { get; }
    public HdlModulePortIndex ModulePorts { get; }

    internal AnalysisResult(HdlPreprocessResult preprocess, LexResult lex, ParseResult parse,
        SymbolTableResult symbols, SemanticAnalysisResult semantic, RtlAnalysisResult rtl,
        HdlAstResult ast, ReferenceGraphResult references, HdlModulePortIndex modulePorts) {
        Preprocess = preprocess; Lex = lex; Parse = parse; Symbols = symbols; Semantic = semantic;
        Rtl = rtl; Ast = ast; References = references; ModulePorts = modulePorts;
        // Success is true only when the parser reports success and no stage has an error-severity
        // diagnostic; warnings never clear it. RTL diagnostics are graded with the semantic
        // severity scale.
        Success =
            !preprocess.Diagnostics.Any(d => d.Severity == PreprocessorSeverity.Error) &&
            !lex.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error) &&
            parse.Success &&
            !symbols.AllDiagnostics.Any(d => d.Severity == SymbolSeverity.Error) &&
            !semantic.Diagnostics.Any(d => d.Severity == SemanticSeverity.Error) &&
            !rtl.Diagnostics.Any(d => d.Severity == SemanticSeverity.Error);
    }
}
