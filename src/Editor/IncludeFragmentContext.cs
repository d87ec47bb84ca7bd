using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Editor;

/// <summary>
/// One include fragment's finished HDL analysis chain: its parse, scopes and references, together
/// with the source map and the include instance that locate the fragment's own text inside the
/// file that includes it, and the macro events seen while preprocessing it.
/// </summary>
internal sealed record IncludeFragmentContext(
    string FragmentPath,
    string? IncluderPath,
    RtlLanguage Language,
    ParseResult Parse,
    SymbolTableResult Scopes,
    ReferenceGraphResult References,
    HdlSourceMap SourceMap,
    HdlIncludeInstance Instance,
    IReadOnlyList<HdlMacroEvent> MacroEvents);
