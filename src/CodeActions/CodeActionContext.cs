namespace TalnoLor.CodeActions
{
    using TalnoLor.HdlEngine;
    using TalnoLor.HdlEngine.Analysis;
    using TalnoLor.HdlEngine.Parser;
    using TalnoLor.HdlEngine.Preprocessor;
    using TalnoLor.HdlEngine.Symbols;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Everything a code action provider needs about one exact analysis, and nothing else.
    /// <para>
    /// The pieces come from one <see cref="HdlCheckResult"/>: one revision's parse, scopes, references, and
    /// <see cref="HdlSourceMap"/>, stamped with the document identity and revision they belong to.
    /// </para>
    /// </summary>
    internal sealed class CodeActionContext
    {
        /// <summary>The editor document this analysis belongs to.</summary>
        public required Guid DocumentId { get; init; }

        /// <summary>
        /// The path the analysis was run against and every emitted <see cref="SourceEdit"/> must name.
        /// </summary>
        public required string FilePath { get; init; }

        /// <summary>The exact document revision this analysis was produced from.</summary>
        public required long DocumentRevision { get; init; }

        /// <summary>The exact language semantics the analysis ran under.</summary>
        public required RtlLanguage Language { get; init; }

        /// <summary>The immutable parse of that revision.</summary>
        public required ParseResult Parse { get; init; }

        /// <summary>The scope and symbol tables for that parse.</summary>
        public required SymbolTableResult Scopes { get; init; }

        /// <summary>The completed reference graph for that symbol table.</summary>
        public required ReferenceGraphResult References { get; init; }

        /// <summary>
        /// Generated/original line mapping for that preprocessing pass, when one was produced.
        /// </summary>
        public HdlSourceMap? SourceMap { get; init; }

        /// <summary>
        /// Macro expansion events from that preprocessing pass.
        /// <para>
        /// Defaults to an empty collection, never null.
        /// </para>
        /// </summary>
        public IReadOnlyList<HdlMacroEvent> MacroEvents { get; init; } = Array.Empty<HdlMacroEvent>();

        /// <summary>
        /// Builds a context from a result the editor already has, or <c>null</c> when the result carries no parse,
        /// scopes, or references.
        /// </summary>
        /// <param name="result">The completed revision's analysis.</param>
        /// <param name="documentId">The document that revision belongs to.</param>
        /// <param name="filePath">The path the document was analyzed under.</param>
        /// <param name="documentRevision">The revision <paramref name="result"/> finished for.</param>
        /// <param name="language">The language that analysis ran under.</param>
        public static CodeActionContext? FromCheckResult(HdlCheckResult result, Guid documentId, string filePath, long documentRevision, RtlLanguage language)
        {
            // A missing parse, scope table or reference graph yields no context at all. A context
            // is never built from partial analysis.
            ParseResult? parse = result.Parse;
            if (parse == null)
            {
                return null;
            }
            SymbolTableResult? scopes = result.Scopes;
            if (scopes == null)
            {
                return null;
            }
            ReferenceGraphResult? references = result.References;
            if (references == null)
            {
                return null;
            }
            // SourceMap is copied even when null. Only the parse, scopes and references are
            // required to be present.
            return new CodeActionContext
            {
                DocumentId = documentId,
                FilePath = filePath,
                DocumentRevision = documentRevision,
                Language = language,
                Parse = parse,
                Scopes = scopes,
                References = references,
                SourceMap = result.SourceMap,
                MacroEvents = result.MacroEvents,
            };
        }

        /// <summary>
        /// Whether this context describes exactly the revision a document currently holds.
        /// </summary>
        public bool DescribesRevision(Guid documentId, long revision)
        {
            // Both the document and the revision must match. The same revision number on another
            // document does not count, and any newer revision makes this context stale.
            return DocumentId == documentId && DocumentRevision == revision;
        }
    }
}
