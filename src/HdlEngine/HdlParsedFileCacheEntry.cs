using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.HdlEngine
{
    /// <summary>
    /// One file's cached parse (preprocess, lex, parse, AST) with the fingerprints that invalidate it,
    /// and its memoized black-box interface views.
    /// </summary>
    internal sealed class HdlParsedFileCacheEntry
    {
        /// <summary>
        /// Views keyed by black-box key and compared ordinally; read and written only under
        /// _viewLock.
        /// </summary>
        private readonly Dictionary<string, HdlParsedFileCacheEntry> _interfaceViews = new(StringComparer.Ordinal);
        private readonly object _viewLock = new();
        /// <summary>
        /// Filled on the first read of IdentifierNames, without a lock, so simultaneous first reads
        /// may each build it; the sets they build are equal. Names are case-sensitive, and escaped
        /// identifiers keep their leading backslash.
        /// </summary>
        private IReadOnlySet<string>? _identifierNames;

        public HdlParsedFileCacheEntry(
            string normalizedPath,
            RtlLanguage language,
            string contentFingerprint,
            long fileLength,
            IReadOnlyDictionary<string, string> includeFingerprints,
            HdlPreprocessResult preprocess,
            LexResult lex,
            ParseResult parse,
            HdlAstResult ast,
            string blackBoxKey,
            IReadOnlyList<HdlIpBlackBoxRegion>? ipBlackBoxRegions)
        {
            NormalizedPath = normalizedPath;
            Language = language;
            ContentFingerprint = contentFingerprint;
            FileLength = fileLength;
            IncludeFingerprints = includeFingerprints;
            Preprocess = preprocess;
            Lex = lex;
            Parse = parse;
            Ast = ast;
            BlackBoxKey = blackBoxKey;
            IpBlackBoxRegions = ipBlackBoxRegions;
        }

        public string NormalizedPath { get; }
        public RtlLanguage Language { get; }
        public string ContentFingerprint { get; }
        public long FileLength { get; }

        /// <summary>Full path of every include (resolved or a missing candidate) mapped to its content fingerprint ("MISSING" when absent).</summary>
        public IReadOnlyDictionary<string, string> IncludeFingerprints { get; }

        public HdlPreprocessResult Preprocess { get; }
        public LexResult Lex { get; }
        public ParseResult Parse { get; }
        public HdlAstResult Ast { get; }

        /// <summary>The black-box module set this view was made for; empty for the full parse.</summary>
        public string BlackBoxKey { get; }

        /// <summary>The module bodies blanked in this view; null for the full parse.</summary>
        public IReadOnlyList<HdlIpBlackBoxRegion>? IpBlackBoxRegions { get; }

        /// <summary>Every identifier the file's tokens spell, to tell which external names it can refer to.</summary>
        public IReadOnlySet<string> IdentifierNames => _identifierNames ??= Lex.Tokens
            .Where(t => t.Kind is TokenKind.Identifier or TokenKind.EscapedIdentifier)
            .Select(t => t.Text)
            .ToHashSet(StringComparer.Ordinal);

        /// <summary>An estimate of the memory this entry keeps alive: its text, tokens and syntax.</summary>
        public long EstimatedRetainedBytes =>
            (long)Preprocess.PreprocessedText.Length * 2
            + Lex.Tokens.Sum(t => 48L + t.Text.Length * 2L)
            + Parse.Diagnostics.Count * 128L
            + IncludeFingerprints.Sum(p => (p.Key.Length + p.Value.Length) * 2L);

        /// <summary>The memoized view for a black-box key, built once by <paramref name="build"/>.</summary>
        public HdlParsedFileCacheEntry InterfaceViewFor(string key, Func<HdlParsedFileCacheEntry> build)
        {
            // build runs while the lock is held, so each key is built at most once per entry, and
            // callers asking for any other key wait until it returns. If build throws, nothing is
            // stored and the next call tries again.
            lock (_viewLock)
            {
                if (!_interfaceViews.TryGetValue(key, out var view))
                {
                    view = build();
                    _interfaceViews[key] = view;
                }
                return view;
            }
        }
    }
}
