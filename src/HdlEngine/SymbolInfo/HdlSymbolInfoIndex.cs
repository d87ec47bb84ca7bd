using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.SymbolInfo;

/// <summary>
/// Per-file index behind the Symbol Info panel. For each symbol, identified by
/// an opaque <c>SymbolKey</c>, the index carries its declaration and reference
/// sites in the file, the symbol's metadata and its cached references.
///
/// <para>Entries are kept sorted by (Line, Column). The ctor takes raw
/// collections; lookups return read-only views.</para>
/// </summary>
internal sealed class HdlSymbolInfoIndex
{
   /// <summary>
   /// One index entry. <paramref name="SymbolKey"/> ties the entry to a symbol
   /// in <see cref="_symbols"/> and <see cref="_references"/>.
   /// </summary>
   /// <param name="SymbolKey">Opaque pivot id.</param>
   internal readonly record struct Entry(
      int Line,
      int Column,
      bool ColumnReliable,
      string Name,
      string SymbolKey,
      bool IsDeclaration);

   /// <summary>
   /// One <see cref="Entry"/> per source token in this file that resolves to a
   /// symbol, sorted by (Line, Column).
   /// </summary>
   private readonly List<Entry> _entries;

   /// <summary>Symbol metadata keyed by <c>SymbolKey</c>.</summary>
   private readonly Dictionary<string, HdlSymbolInfo> _symbols;

   /// <summary>
   /// Reference lists keyed by the same <c>SymbolKey</c> as <see cref="_symbols"/>.
   /// A missing key is treated as having no references.
   /// </summary>
   private readonly Dictionary<string, IReadOnlyList<HdlSymbolReferenceInfo>> _references;

   /// <summary>
   /// Distinct <see cref="Entry.SymbolKey"/> values that have at least one
   /// declaration in this file, in order of their first declaration site.
   /// </summary>
   private readonly List<string> _declarationKeysInSourceOrder;

   public string ProjectId { get; }

   public string FilePath { get; }

   public long DocumentRevision { get; }

   public long AnalysisVersion { get; }

   /// <summary>
   /// Path of the file that includes this one, when known.
   /// Internal so the pipeline can set it after the include graph resolves.
   /// </summary>
   public string IncludeContextFilePath {
      get;
      internal set;
   }

   /// <summary>Revision value of a document that is not attached.</summary>
   public const long UnattachedDocumentRevision = long.MinValue;

   internal HdlSymbolInfoIndex(
      string projectId, string filePath, long documentRevision, long analysisVersion,
      List<Entry> entries,
      Dictionary<string, HdlSymbolInfo> symbols,
      Dictionary<string, IReadOnlyList<HdlSymbolReferenceInfo>> references)
   {
      ProjectId = projectId;
      FilePath = filePath;
      DocumentRevision = documentRevision;
      AnalysisVersion = analysisVersion;
      _entries = entries;
      _symbols = symbols;
      _references = references;
      // Sorts the caller's list in place, so the caller must not reuse it. List.Sort is unstable:
      // entries with equal (Line, Column) keep no fixed order, which can change which key counts
      // as declared first.
      _entries.Sort(static (a, b) =>
      {
         if (a.Line != b.Line) return a.Line.CompareTo(b.Line);
         return a.Column.CompareTo(b.Column);
      });
      var seen = new HashSet<string>(StringComparer.Ordinal);
      _declarationKeysInSourceOrder = new List<string>();
      foreach (var e in _entries)
      {
         // Add returns false for a key already seen, so only a key's first declaration site fixes
         // its position.
         if (e.IsDeclaration && seen.Add(e.SymbolKey))
            _declarationKeysInSourceOrder.Add(e.SymbolKey);
      }
   }

   /// <summary>
   /// Symbol-info table row order: one key per distinct declared
   /// <see cref="Entry.SymbolKey"/>, in order of first declaration
   /// (Line, then Column).
   /// </summary>
   public IReadOnlyList<string> DeclarationKeysInSourceOrder => _declarationKeysInSourceOrder;

   /// <summary>Raw ordered entry list.</summary>
   internal IReadOnlyList<Entry> Entries => _entries;

   /// <summary>Cached reference arrays keyed by <c>SymbolKey</c>.</summary>
   internal IReadOnlyDictionary<string, IReadOnlyList<HdlSymbolReferenceInfo>> References => _references;

   public static HdlSymbolInfoIndex Empty(string projectId, string filePath,
      long documentRevision, long analysisVersion) =>
      new(projectId, filePath, documentRevision, analysisVersion, new List<Entry>(),
          new Dictionary<string, HdlSymbolInfo>(StringComparer.Ordinal),
          new Dictionary<string, IReadOnlyList<HdlSymbolReferenceInfo>>(StringComparer.Ordinal));

   /// <summary>
   /// Returns a copy of this index whose symbols carry <paramref name="documentRevision"/>,
   /// or this instance if the revision is unchanged.
   /// </summary>
   public HdlSymbolInfoIndex Restamp(long documentRevision)
   {
      // Returns the same instance when the revision is unchanged, so callers cannot rely on
      // getting a new object.
      if (documentRevision == DocumentRevision) return this;
      var freshSymbols = new Dictionary<string, HdlSymbolInfo>(_symbols.Count, StringComparer.Ordinal);
      foreach (var (key, s) in _symbols)
         freshSymbols[key] = s with { DocumentRevision = documentRevision };
      // Entries are copied because the constructor sorts its list in place. Reference lists are
      // shared with this instance.
      return new HdlSymbolInfoIndex(ProjectId, FilePath, documentRevision, AnalysisVersion,
         new List<Entry>(_entries), freshSymbols, _references)
      {
         IncludeContextFilePath = IncludeContextFilePath
      };
   }

   public int EntryCount => _entries.Count;
   public int SymbolCount => _symbols.Count;
   public IReadOnlyCollection<string> SymbolKeys => _symbols.Keys;

   public HdlSymbolInfo? GetSymbol(string symbolKey) =>
      _symbols.TryGetValue(symbolKey, out var s) ? s : null;

   public IReadOnlyList<HdlSymbolReferenceInfo> GetReferences(string symbolKey) =>
      _references.TryGetValue(symbolKey, out var refs) ? refs : Array.Empty<HdlSymbolReferenceInfo>();

   public bool HasReferences(string symbolKey) => GetReferences(symbolKey).Count > 0;

   /// <summary>
   /// Returns the distinct symbols whose entries lie on <paramref name="line"/>
   /// and whose Name equals <paramref name="tokenText"/>.
   ///
   /// The <paramref name="column"/> parameter acts as a tie-breaker. When the
   /// given column falls inside a reliable entry's [Column, Column + Name.Length)
   /// span, those entries are preferred; if no entry spans the column, all
   /// name matches on the line are returned.
   /// </summary>
   public IReadOnlyList<HdlSymbolInfo> Resolve(int line, int column, string tokenText)
   {
      // Lines are 1-based, so zero or a negative line never matches.
      if (line <= 0 || string.IsNullOrEmpty(tokenText)) return Array.Empty<HdlSymbolInfo>();
      var lineHits = (List<Entry>?)null;
      foreach (var e in EntriesOnLine(line))
      {
         if (!string.Equals(e.Name, tokenText, StringComparison.Ordinal)) continue;
         (lineHits ??= new List<Entry>()).Add(e);
      }
      if (lineHits is null) return Array.Empty<HdlSymbolInfo>();

      // Column-preference: prefer hits whose reliable Column span covers the caret.
      if (column > 0)
      {
         List<Entry>? spanned = null;
         foreach (var h in lineHits)
         {
            if (!h.ColumnReliable) continue;
            // Half-open span: Column 5 with Name "clk" covers columns 5, 6 and 7 only.
            if (column >= h.Column && column < h.Column + h.Name.Length)
               (spanned ??= new List<Entry>()).Add(h);
         }
         // Narrows only when some reliable span covers the caret, so unreliable columns never hide
         // a name match.
         if (spanned is not null) lineHits = spanned;
      }

      var seenKeys = new HashSet<string>(StringComparer.Ordinal);
      var result = new List<HdlSymbolInfo>();
      foreach (var h in lineHits)
      {
         // One symbol can have several entries on a line, so each key is reported once. Keys with
         // no metadata in _symbols are skipped.
         if (!seenKeys.Add(h.SymbolKey)) continue;
         if (_symbols.TryGetValue(h.SymbolKey, out var s)) result.Add(s);
      }
      return result;
   }

   /// <summary>True if at least one entry in this index lives on <paramref name="line"/>.</summary>
   public bool HasEntriesOnLine(int line)
   {
      foreach (var _ in EntriesOnLine(line)) return true;
      return false;
   }

   private IEnumerable<Entry> EntriesOnLine(int line)
   {
      int lo = 0, hi = _entries.Count - 1, startProbe = -1;
      while (lo <= hi)
      {
         int mid = lo + ((hi - lo) >> 1);
         if (_entries[mid].Line < line) lo = mid + 1;
         else
         {
            if (_entries[mid].Line == line) startProbe = mid;
            hi = mid - 1;
         }
      }
      if (startProbe < 0) yield break;
      // The matching entries are contiguous after sorting, so the walk stops at the first entry
      // with a different line.
      for (int i = startProbe; i < _entries.Count && _entries[i].Line == line; i++)
         yield return _entries[i];
   }
}

/// <summary>
/// Structural source location for one declaration or reference site in the
/// single-file Symbol Info model. Column is meaningful only when
/// <see cref="ColumnReliable"/> is true.
/// </summary>
internal readonly record struct HdlSymbolLocation(
   string FilePath,
   int Line,
   int Column,
   bool ColumnReliable,
   bool IsFromInclude,
   bool IsFromMacroExpansion)
{
   /// <summary>
   /// Zero or a negative line means no line is known.
   /// </summary>
   public bool HasLine => Line > 0;

   public string ToPathLineColumn() =>
      ColumnReliable && Column > 0 ? $"{FilePath}:{Line}:{Column}" : $"{FilePath}:{Line}";

   /// <summary>
   /// Compact "filename, Line N, Col M" label for other files,
   /// "Line N, Col M" for the current file. The column is included
   /// only when reliable.
   /// </summary>
   public string ToDisplayText(bool inCurrentFile)
   {
      var baseLabel = ColumnReliable && Column > 0
         ? $"Line {Line}, Col {Column}"
         : $"Line {Line}";
      if (inCurrentFile) return baseLabel;
      string fileName;
      // If GetFileName throws on the path, the full path is shown instead.
      try { fileName = System.IO.Path.GetFileName(FilePath); }
      catch { fileName = FilePath; }
      // A path ending in a separator gives an empty file name, so only the line label is shown.
      return fileName.Length > 0 ? $"{fileName}, {baseLabel}" : baseLabel;
   }
}

/// <summary>
/// One dimension's text, whether it was resolved, and its resolved size.
/// </summary>
internal readonly record struct HdlDimensionInfo(string Text, bool IsResolved, int? Size);
