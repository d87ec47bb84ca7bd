using System;
using TalnoLor.Files;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.Refactoring;

/// <summary>
/// The identity of a rename candidate: its name, kind, qualified scope and
/// declaration site.
/// </summary>
internal sealed record RenameTarget(
    string Name,
    HdlSymbolKind Kind,
    string KindLabel,
    string ScopePath,
    string DeclaringFile,
    int DeclarationLine,
    string SymbolKey)
{
    /// <summary>
    /// The module a module-scoped target lives in, read back from the
    /// qualified scope path; <c>null</c> outside a module scope.
    /// </summary>
    public string? ModuleName
    {
        get
        {
            // Ordinal match, so the prefix check does not vary with culture.
            if (!ScopePath.StartsWith("module ", StringComparison.Ordinal))
            {
                return null;
            }
            var remainder = ScopePath["module ".Length..];
            // The name runs up to the first " › " separator, or to the end when there is none, so
            // "module top › blk" and "module top" both yield "top".
            var separator = remainder.IndexOf(" › ", StringComparison.Ordinal);
            var name = separator < 0 ? remainder : remainder[..separator];
            // A bare "module " prefix leaves an empty name, which is reported as null, not "".
            return name.Length > 0 ? name : null;
        }
    }
}

/// <summary>
/// One source file's text and analysis as captured for a rename.
/// </summary>
internal sealed record RenameSourceDocument(
    string FilePath,
    string Text,
    bool IsSystemVerilog,
    bool IsOpenTab,
    Guid? DocumentId,
    long Revision,
    SourceTextEncoding Encoding,
    DocumentDiskBaseline? DiskBaseline,
    HdlSymbolInfoIndex Index);
