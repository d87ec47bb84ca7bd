using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.WorkspaceCache;

/// <summary>
/// Pruned imprint of a single parsed HDL file: the file's outgoing include edges, its
/// include inputs, its declared design units, and its AST. Built from a
/// <see cref="HdlParsedFileCacheEntry"/> and pruned through a byte-buffer round trip
/// (<see cref="ToPrunedForm"/>).
/// 
/// No token list or source text is kept, and protected regions are kept as a count only.
/// </summary>
internal sealed class HdlStructuralRecord
{

    public string NormalizedPath { get; }
    public RtlLanguage Language { get; }
    public string ContentFingerprint { get; }

    /// <summary>Expected content fingerprints of the referenced include files.</summary>
    public IReadOnlyDictionary<string, string> IncludeFingerprints { get; }
    public IReadOnlyList<HdlIncludeRecord> Includes { get; }
    public IReadOnlyList<HdlUnresolvedIncludeRecord> UnresolvedIncludes { get; }
    public IReadOnlyList<HdlIncludeInstance> IncludeInstances { get; }

    /// <summary>Count only: region content is not part of the structure.</summary>
    public int ProtectedRegionCount { get; }

    /// <summary>Whether the file declares at least one module.</summary>
    public bool HasModuleSyntax { get; }
    public IReadOnlyList<HdlDesignUnitName> Primitives { get; }
    public IReadOnlyList<HdlDesignUnitName> Checkers { get; }
    public IReadOnlyList<HdlDesignUnitName> Programs { get; }

    public HdlAstResult Ast { get; }

    /// <summary>Whether the record was read back from stored bytes.</summary>
    public bool FromDisk { get; init; }

    /// <summary>Stored byte form of the record; set on the result of
    /// <see cref="ToPrunedForm"/> to the buffer it was reconstructed from.</summary>
    public byte[] SerializedBytes { get; set; }

    public HdlStructuralRecord(
        string normalizedPath,
        RtlLanguage language,
        string contentFingerprint,
        IReadOnlyDictionary<string, string> includeFingerprints,
        IReadOnlyList<HdlIncludeRecord> includes,
        IReadOnlyList<HdlUnresolvedIncludeRecord> unresolvedIncludes,
        IReadOnlyList<HdlIncludeInstance> includeInstances,
        int protectedRegionCount,
        bool hasModuleSyntax,
        IReadOnlyList<HdlDesignUnitName> primitives,
        IReadOnlyList<HdlDesignUnitName> checkers,
        IReadOnlyList<HdlDesignUnitName> programs,
        HdlAstResult ast)
    {
        NormalizedPath = normalizedPath;
        Language = language;
        ContentFingerprint = contentFingerprint;
        IncludeFingerprints = includeFingerprints;
        Includes = includes;
        UnresolvedIncludes = unresolvedIncludes;
        IncludeInstances = includeInstances;
        ProtectedRegionCount = protectedRegionCount;
        HasModuleSyntax = hasModuleSyntax;
        Primitives = primitives;
        Checkers = checkers;
        Programs = programs;
        Ast = ast;
    }

    /// <summary>
    /// Build a record from a parse entry. The design-unit name lists are fresh copies; the
    /// include lists and the AST are taken from the entry as they are. Run
    /// <see cref="ToPrunedForm"/> on the result before caching.
    /// </summary>
    public static HdlStructuralRecord FromEntry(HdlParsedFileCacheEntry entry)
    {
        // Of the preprocess result only the include lists and the protected-region count are
        // carried over. The design-unit names are copied into new HdlDesignUnitName values, so the
        // record holds none of the parser's nodes for them.
        ParseResult parse = entry.Parse;
        return new HdlStructuralRecord(
            entry.NormalizedPath,
            entry.Language,
            entry.ContentFingerprint,
            entry.IncludeFingerprints,
            entry.Preprocess.Includes,
            entry.Preprocess.UnresolvedIncludes,
            entry.Preprocess.IncludeInstances,
            entry.Preprocess.ProtectedRegions.Count,
            parse.Modules.Count > 0,
            parse.Primitives.Select(p => new HdlDesignUnitName(p.Name, p.Line, p.Column)).ToList(),
            parse.FileScopeCheckers.Select(c => new HdlDesignUnitName(c.Name, c.Line, c.Column)).ToList(),
            parse.Programs.Select(p => new HdlDesignUnitName(p.Name, p.Line, p.Column)).ToList(),
            entry.Ast);
    }

    /// <summary>
    /// Serialize to the artifact's byte buffer and reconstruct through it. The result holds
    /// only the data that survives the round trip, and keeps the buffer as its
    /// <see cref="SerializedBytes"/>.
    /// </summary>
    public HdlStructuralRecord ToPrunedForm()
    {
        // Null when the tree cannot be encoded: a module that declares a function, a node kind the
        // writer has no case for, or a tree nested past the writer's depth limit.
        byte[] bytes = HdlStructuralRecordJson.Write(this);

        // Non-serializable payloads have no pruned form.
        if (bytes is null)
        {
            return null;
        }

        using MemoryStream stream = new(bytes, false);
        // Read can also return null, for instance when the format version does not match, so
        // callers must handle null from either step. The record built here has FromDisk set even
        // though its bytes never left memory.
        HdlStructuralRecord pruned = HdlStructuralRecordJson.Read(stream);
        if (pruned is not null)
        {
            // Only the reconstructed record gets the buffer; this instance's SerializedBytes is
            // left as it was.
            pruned.SerializedBytes = bytes;
        }
        return pruned;
    }

    /// <summary>
    /// Reason the record must not become a cache artifact, or null if it may: a module
    /// that directly declares a function.
    /// </summary>
    public string UncacheableReason
    {
        get
        {
            // Same test the writer applies to each module it encodes, so a reason returned here
            // means Write gives null for this record.
            foreach (HdlModuleNode module in HdlAstQuery.FindModules(Ast))
            {
                if (module.Children.OfType<HdlFunctionNode>().Any())
                {
                    return "declares a function";
                }
            }
            return null;
        }
    }
}
