using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>Internal result of HDL preprocessing; converted to <see cref="PreprocessorResult"/> at the engine boundary.</summary>
internal sealed class HdlPreprocessResult
{
    /// <summary>
    /// Its line numbers are the 1-based lines that SourceMap.Resolve accepts when mapping back to
    /// the original files.
    /// </summary>
    public string                                  PreprocessedText    { get; }
    public HdlSourceMap                            SourceMap           { get; }
    /// <summary>
    /// Like the other required values, this list is stored exactly as passed, with no empty-array
    /// default.
    /// </summary>
    public IReadOnlyList<HdlPreprocessorDiagnostic> Diagnostics        { get; }
    public HdlMacroTable                           Macros              { get; }
    public HdlConditionalStateSummary               Conditionals        { get; }
    public IReadOnlyList<HdlIncludeRecord>          Includes            { get; }
    public IReadOnlyList<HdlUnresolvedIncludeRecord> UnresolvedIncludes { get; }
    public string?                                 ActiveTimescale     { get; }
    public string?                                 ActiveDefaultNettype { get; }

    /// <summary>Regions skipped by translate_off/translate_on simulator pragmas.</summary>
    public IReadOnlyList<HdlTranslateOffRegion> TranslateOffRegions { get; }

    /// <summary>Parallel/full_case pragmas found during scanning.</summary>
    public IReadOnlyList<HdlCasePragmaRecord> CasePragmas { get; }

    /// <summary>All compiler directives emitted during preprocessing, in source order.</summary>
    public IReadOnlyList<HdlDirectiveRecord> Directives { get; }

    /// <summary>Per-instance include tree — every <c>`include</c> site expansion.</summary>
    public IReadOnlyList<HdlIncludeInstance> IncludeInstances { get; }

    /// <summary>Macro define/undef history across all scanned sources.</summary>
    public IReadOnlyList<HdlMacroEvent> MacroEvents { get; }

    /// <summary>Macro usage records for SymbolIndex.</summary>
    public IReadOnlyList<HdlMacroUsage> MacroUsages { get; }

    /// <summary>Protected regions detected and preserved verbatim in PreprocessedText.</summary>
    public IReadOnlyList<HdlProtectedRegion> ProtectedRegions { get; }

    /// <summary>
    /// The optional lists default to null so call sites can pass only the data they collected. The
    /// assignments below replace each null with an empty array.
    /// </summary>
    internal HdlPreprocessResult(
        string                                  preprocessedText,
        HdlSourceMap                            sourceMap,
        IReadOnlyList<HdlPreprocessorDiagnostic> diagnostics,
        HdlMacroTable                           macros,
        HdlConditionalStateSummary               conditionals,
        IReadOnlyList<HdlIncludeRecord>          includes,
        IReadOnlyList<HdlUnresolvedIncludeRecord> unresolvedIncludes,
        string?                                 activeTimescale,
        string?                                 activeDefaultNettype,
        IReadOnlyList<HdlTranslateOffRegion>? translateOffRegions = null,
        IReadOnlyList<HdlCasePragmaRecord>? casePragmas = null,
        IReadOnlyList<HdlDirectiveRecord>? directives = null,
        IReadOnlyList<HdlIncludeInstance>? includeInstances = null,
        IReadOnlyList<HdlMacroEvent>? macroEvents = null,
        IReadOnlyList<HdlMacroUsage>? macroUsages = null,
        IReadOnlyList<HdlProtectedRegion>? protectedRegions = null)
    {
        // Each assignment only reads its own parameter, so the order of these lines does not
        // change the result.
        ProtectedRegions     = protectedRegions     ?? Array.Empty<HdlProtectedRegion>();
        PreprocessedText     = preprocessedText;
        SourceMap            = sourceMap;
        Diagnostics          = diagnostics;
        Macros               = macros;
        Conditionals         = conditionals;
        Includes             = includes;
        UnresolvedIncludes   = unresolvedIncludes;
        ActiveTimescale      = activeTimescale;
        ActiveDefaultNettype = activeDefaultNettype;
        TranslateOffRegions  = translateOffRegions  ?? Array.Empty<HdlTranslateOffRegion>();
        CasePragmas          = casePragmas          ?? Array.Empty<HdlCasePragmaRecord>();
        Directives           = directives           ?? Array.Empty<HdlDirectiveRecord>();
        IncludeInstances     = includeInstances     ?? Array.Empty<HdlIncludeInstance>();
        MacroEvents          = macroEvents          ?? Array.Empty<HdlMacroEvent>();
        MacroUsages          = macroUsages          ?? Array.Empty<HdlMacroUsage>();
    }

    /// <summary>
    /// Passes every property back into the constructor in parameter order, so a property added to
    /// this class must also be added here. A property left out here would fall back to an empty
    /// list or a default in the copy. The optional lists are never null by this point, so the copy
    /// keeps them as they are.
    /// </summary>
    internal HdlPreprocessResult WithDiagnostics(IReadOnlyList<HdlPreprocessorDiagnostic> diagnostics)
        => new(PreprocessedText, SourceMap, diagnostics, Macros, Conditionals,
               Includes, UnresolvedIncludes, ActiveTimescale, ActiveDefaultNettype,
               TranslateOffRegions, CasePragmas, Directives, IncludeInstances,
               MacroEvents, MacroUsages, ProtectedRegions);
}
