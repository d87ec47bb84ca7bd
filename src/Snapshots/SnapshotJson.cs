/*
 * Converts analysis results (diagnostics, per-file semantic indexes, scope trees, elaborated
 * instances and structure items) to JSON and back, either as plain text or as a Brotli-compressed
 * byte array. Most document classes pair a From method, which copies a live engine object into
 * plain settable properties, with a To method that checks the stored values, throws JsonException
 * when one is out of range, and rebuilds the engine object. Every read and write goes through the
 * single shared Options instance. Each read path bounds its cost: decompressed size by
 * MaxDocumentBytes, numeric text by MaxDigits, and scope nesting by ScopeDocument.MaxDepth.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.Snapshots;

/// <summary>
/// Encodes and decodes snapshot documents with System.Text.Json. <see cref="HdlSyntaxError"/>, <see cref="HdlSymbolInfoIndex"/> and
/// <see cref="HdlScope"/> are not serialised directly; private document types carry their contents explicitly instead.
/// </summary>
internal static class SnapshotJson
{
    /// <summary>
    /// Built once and shared by every method below. JsonSerializerOptions becomes read-only after
    /// its first use, so any setting or converter must be added inside Create rather than attached
    /// later.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Create();

    /// <summary>
    /// Serialised as a decimal string rather than a JSON number, so full-range bounds come back unchanged.
    /// A stored value longer than <see cref="MaxDigits"/> characters is refused before it is parsed.
    /// </summary>
    private sealed class BigIntegerConverter : JsonConverter<BigInteger>
    {
        /// <summary>
        /// The limit counts every character, including a leading sign, and caps the parsing work a
        /// single stored value can cause.
        /// </summary>
        public const int MaxDigits = 20_000;

        public override BigInteger Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // GetString returns null for a JSON null token and throws for a number or any other
            // non-string token, so a value stored as a bare JSON number cannot be read here.
            string? value = reader.GetString();
            if (value is null || value.Length == 0 || value.Length > MaxDigits)
                throw new JsonException("A stored value range is empty or longer than the reader accepts.");

            // Only a leading sign is permitted. "-128" gives -128 and "+7" gives 7, but spaces,
            // group separators, decimal points or exponents make Parse throw.
            return BigInteger.Parse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant formatting adds no group separators, so 2^64 is written as
        /// "18446744073709551616" and Read accepts whatever this produces, as long as it stays
        /// within MaxDigits characters.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, BigInteger value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Largest document the reader will inflate, so a corrupt or hostile cache cannot exhaust memory through decompression.
    /// </summary>
    public const long MaxDocumentBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Null properties are left out on write, only properties (not fields) are serialised, names
    /// keep their declared casing, and unknown JSON members are skipped on read. Enums are written
    /// as names, and allowIntegerValues set to false makes a numeric enum value fail to read.
    /// BigInteger goes through the string converter above.
    /// </summary>
    private static JsonSerializerOptions Create() => new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        IncludeFields = false,
        PropertyNamingPolicy = null,
        MaxDepth = 256,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        Converters = { new JsonStringEnumConverter(null, false), new BigIntegerConverter() },
    };

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Returns null when the JSON text is the literal null.
    /// </summary>
    public static T? Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    public static byte[] WriteCompressed<T>(T value)
    {
        // Serialising straight to UTF-8 bytes avoids building an intermediate string before
        // compression.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        using MemoryStream result = new(json.Length / 8 + 256);
        // The using block disposes the Brotli stream, which writes its final block, before ToArray
        // runs. Without that disposal the output would be truncated. leaveOpen keeps result usable
        // after the disposal.
        using (BrotliStream brotli = new(result, CompressionLevel.Fastest, leaveOpen: true))
            brotli.Write(json, 0, json.Length);
        // ToArray copies only the bytes actually written, not the stream's spare capacity.
        return result.ToArray();
    }

    /// <summary>
    /// Inflates the blob in chunks and stops as soon as the running total would pass
    /// MaxDocumentBytes. The total is checked before each write, so the buffered JSON never exceeds
    /// the limit.
    /// </summary>
    public static T? ReadCompressed<T>(byte[] blob)
    {
        using MemoryStream source = new(blob, writable: false);
        using BrotliStream brotli = new(source, CompressionMode.Decompress);
        using MemoryStream json = new();
        byte[] buffer = new byte[81920];
        int read;
        while ((read = brotli.Read(buffer, 0, buffer.Length)) > 0)
        {
            // For example, with 1 GiB minus 1,000 bytes already buffered, a further full chunk of
            // 81,920 bytes would pass the limit, so the read throws before copying it.
            if (json.Length + read > MaxDocumentBytes)
                throw new JsonException("A stored document decompresses past the size the reader accepts.");
            json.Write(buffer, 0, read);
        }
        // GetBuffer avoids a second copy, but its array can be longer than the data, so the span
        // is cut to Length. The int cast holds because Length is at most 1 GiB.
        return JsonSerializer.Deserialize<T>(json.GetBuffer().AsSpan(0, (int)json.Length), Options);
    }

    /// <summary>
    /// A flat, settable mirror of HdlSyntaxError. Empty collections are stored as null so that the
    /// serializer omits them.
    /// </summary>
    internal sealed class DiagnosticDocument
    {
        public string FilePath { get; set; } = "";
        public RtlLanguage Language { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public string Message { get; set; } = "";
        public HdlDiagnosticSeverity Severity { get; set; }
        /// <summary>
        /// These nullable members are omitted from the JSON when null and read back as null when
        /// absent.
        /// </summary>
        public string? RuleId { get; set; }
        public string? RuleTitle { get; set; }
        public string? RuleSuggestion { get; set; }
        public string? RuleCategory { get; set; }
        public string? RuleStandard { get; set; }
        public string? DisplayTitle { get; set; }
        public string? InternalId { get; set; }
        public int? Length { get; set; }
        public int? EndLine { get; set; }
        public int? EndColumn { get; set; }
        public string? Details { get; set; }
        public HdlDiagnosticSourceStage SourceStage { get; set; }
        public HdlDiagnosticOrigin Origin { get; set; }
        public bool IsSecondary { get; set; }
        /// <summary>
        /// When absent from the JSON, this reads back as an empty string rather than null.
        /// </summary>
        public string RecoveryEpisodeId { get; set; } = "";
        public List<string>? StableArguments { get; set; }
        public string? ModuleName { get; set; }
        public List<RelatedLocationDocument>? Related { get; set; }

        /// <summary>
        /// Copies every HdlSyntaxError property one to one. Only StableArguments and
        /// RelatedLocations are reshaped: into fresh lists when non-empty, or left null when empty.
        /// </summary>
        public static DiagnosticDocument From(HdlSyntaxError d)
        {
            DiagnosticDocument result = new()
            {
                FilePath = d.FilePath,
                Language = d.Language,
                Line = d.Line,
                Column = d.Column,
                Message = d.Message,
                Severity = d.Severity,
                RuleId = d.RuleId,
                RuleTitle = d.RuleTitle,
                RuleSuggestion = d.RuleSuggestion,
                RuleCategory = d.RuleCategory,
                RuleStandard = d.RuleStandard,
                DisplayTitle = d.DisplayTitle,
                InternalId = d.InternalId,
                Length = d.Length,
                EndLine = d.EndLine,
                EndColumn = d.EndColumn,
                Details = d.Details,
                SourceStage = d.SourceStage,
                Origin = d.Origin,
                IsSecondary = d.IsSecondary,
                RecoveryEpisodeId = d.RecoveryEpisodeId,
                StableArguments = d.StableArguments.Count > 0 ? new List<string>(d.StableArguments) : null,
                ModuleName = d.ModuleName,
            };

            // With no related locations, Related stays null and is not written at all.
            if (d.RelatedLocations.Count > 0)
            {
                result.Related = new List<RelatedLocationDocument>(d.RelatedLocations.Count);
                foreach (var r in d.RelatedLocations)
                    result.Related.Add(new RelatedLocationDocument
                    {
                        Role = r.Role,
                        FilePath = r.FilePath,
                        Line = r.Line,
                        Column = r.Column,
                        Message = r.Message,
                        Length = r.Length,
                        RuleId = r.RuleId,
                    });
            }

            return result;
        }

        /// <summary>
        /// Checks the stored values first, so a document with an empty path or any negative
        /// position never produces an error object.
        /// </summary>
        public HdlSyntaxError ToError()
        {
            // The optional positions are checked only when present. Line = -1 throws, Length =
            // null passes, and EndColumn = -3 throws.
            if (FilePath.Length == 0 || Line < 0 || Column < 0 || (Length is { } length && length < 0)
                || (EndLine is { } endLine && endLine < 0) || (EndColumn is { } endColumn && endColumn < 0))
                throw new JsonException("A stored diagnostic has an empty path or a negative position.");
            // The constructor takes the six required values, and the initializer restores the
            // rest. A missing StableArguments list becomes an empty collection, not null.
            HdlSyntaxError result = new(FilePath, Language, Line, Column, Message, Severity)
            {
                RuleId = RuleId,
                RuleTitle = RuleTitle,
                RuleSuggestion = RuleSuggestion,
                RuleCategory = RuleCategory,
                RuleStandard = RuleStandard,
                DisplayTitle = DisplayTitle,
                InternalId = InternalId,
                Length = Length,
                EndLine = EndLine,
                EndColumn = EndColumn,
                Details = Details,
                SourceStage = SourceStage,
                Origin = Origin,
                IsSecondary = IsSecondary,
                RecoveryEpisodeId = RecoveryEpisodeId,
                StableArguments = StableArguments is { Count: > 0 } ? [.. StableArguments] : [],
                ModuleName = ModuleName,
            };

            // Related locations are appended in stored order to the new error's RelatedLocations
            // collection.
            if (Related is { Count: > 0 })
                foreach (var r in Related)
                    result.RelatedLocations.Add(new HdlRelatedLocation(r.Role, r.FilePath, r.Line, r.Column, r.Message, r.Length, r.RuleId));

            return result;
        }
    }

    /// <summary>
    /// Length is not nullable here, so a stored entry without it reads back as 0. Role and Message
    /// default to empty strings.
    /// </summary>
    internal sealed class RelatedLocationDocument
    {
        public string Role { get; set; } = "";
        public string FilePath { get; set; } = "";
        public int Line { get; set; }
        public int Column { get; set; }
        public string Message { get; set; } = "";
        public int Length { get; set; }
        public string? RuleId { get; set; }
    }

    /// <summary>
    /// Stores the contents of a file's HdlSymbolInfoIndex together with the analysed text length,
    /// keyed by symbol key.
    /// </summary>
    internal sealed class SemanticsDocument
    {
        public string ProjectId { get; set; } = "";
        public string FilePath { get; set; } = "";
        public long AnalysisVersion { get; set; }
        public string? IncludeContextFilePath { get; set; }
        public int AnalyzedTextLength { get; set; }
        /// <summary>
        /// Index entries are serialised as they are, each pointing at a symbol through its
        /// SymbolKey.
        /// </summary>
        public List<HdlSymbolInfoIndex.Entry> Entries { get; set; } = [];
        public Dictionary<string, HdlSymbolInfo> Symbols { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<HdlSymbolReferenceInfo>> References { get; set; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Keys whose GetSymbol lookup returns null are left out of Symbols. Reference lists are
        /// copied into new lists so that later changes to the index do not reach the document.
        /// </summary>
        public static SemanticsDocument From(RtlProjectFileSemantics semantics)
        {
            HdlSymbolInfoIndex index = semantics.Index;
            SemanticsDocument result = new()
            {
                ProjectId = index.ProjectId,
                FilePath = index.FilePath,
                AnalysisVersion = index.AnalysisVersion,
                IncludeContextFilePath = index.IncludeContextFilePath,
                AnalyzedTextLength = semantics.AnalyzedTextLength,
                Entries = [.. index.Entries],
            };
            foreach (string key in index.SymbolKeys)
            {
                HdlSymbolInfo? info = index.GetSymbol(key);
                if (info is not null) result.Symbols[key] = info;
            }
            foreach ((string key, IReadOnlyList<HdlSymbolReferenceInfo> refs) in index.References)
                result.References[key] = [.. refs];
            return result;
        }

        /// <summary>
        /// A non-null analysisVersion replaces the stored one. For example, ToSemantics(42) yields
        /// an index at version 42 whatever value was saved.
        /// </summary>
        public RtlProjectFileSemantics ToSemantics(long? analysisVersion = null)
        {
            // Rejects a document with no file path, a negative text length, or any entry with a
            // negative position or an empty symbol key.
            if (FilePath.Length == 0 || AnalyzedTextLength < 0)
                throw new JsonException("A stored semantic index has no file or a negative length.");
            foreach (var entry in Entries)
                if (entry.Line < 0 || entry.Column < 0 || entry.SymbolKey.Length == 0)
                    throw new JsonException("A stored semantic index entry has a negative position or no key.");
            // The reference lists are rebuilt into an ordinal dictionary of IReadOnlyList values,
            // which is the type the index constructor takes.
            Dictionary<string, IReadOnlyList<HdlSymbolReferenceInfo>> references = new(References.Count, StringComparer.Ordinal);
            foreach ((string key, List<HdlSymbolReferenceInfo> refs) in References)
                references[key] = refs;
            Dictionary<string, HdlSymbolInfo> symbols = new(Symbols.Count, StringComparer.Ordinal);
            // The with expression makes a copy of each symbol with DocumentRevision set to
            // long.MinValue, so no stored revision carries over. The copy, not the deserialised
            // object, goes into the index.
            foreach ((string key, HdlSymbolInfo symbol) in Symbols)
                symbols[key] = symbol with { DocumentRevision = long.MinValue };
            // long.MinValue is passed in the same position as the symbols' DocumentRevision value,
            // and the entries are copied into a new collection.
            HdlSymbolInfoIndex index = new(ProjectId, FilePath, long.MinValue, analysisVersion ?? AnalysisVersion, [.. Entries], symbols, references)
            {
                IncludeContextFilePath = IncludeContextFilePath
            };
            return new RtlProjectFileSemantics(index, AnalyzedTextLength);
        }
    }

    /// <summary>
    /// Stores an HdlScope tree recursively, with each scope's symbols and child scopes in order.
    /// </summary>
    internal sealed class ScopeDocument
    {
        /// <summary>
        /// Deepest scope tree the reader accepts. The rebuild below recurses once per nesting level, so a deeper stored tree is refused
        /// as an incompatible snapshot instead of overflowing the stack.
        /// </summary>
        public const int MaxDepth = 128;

        public HdlScopeKind Kind { get; set; }
        public string Name { get; set; } = "";
        public bool? IsGenerateBranchActive { get; set; }
        /// <summary>
        /// Defaults to true, so a stored scope without this property reads back with a complete
        /// port list.
        /// </summary>
        public bool HasCompletePortList { get; set; } = true;
        public bool IsInterfaceClass { get; set; }
        public List<SymbolDocument> Symbols { get; set; } = [];
        public List<ScopeDocument> Children { get; set; } = [];

        /// <summary>
        /// Recurses once per child with no depth check. A tree written here can therefore be deeper
        /// than ToScope will accept.
        /// </summary>
        public static ScopeDocument From(HdlScope scope)
        {
            ScopeDocument result = new()
            {
                Kind = scope.Kind,
                Name = scope.Name,
                IsGenerateBranchActive = scope.IsGenerateBranchActive,
                HasCompletePortList = scope.HasCompletePortList,
                IsInterfaceClass = scope.IsInterfaceClass,
            };
            foreach (var s in scope.Symbols)
                result.Symbols.Add(SymbolDocument.From(s));
            foreach (var child in scope.Children)
                result.Children.Add(From(child));
            return result;
        }

        /// <summary>
        /// Starts the rebuild at depth 0, so the root plus up to 128 nested levels are accepted.
        /// </summary>
        public HdlScope ToScope(HdlScope? parent)
            => ToScope(parent, 0);

        private HdlScope ToScope(HdlScope? parent, int depth)
        {
            // With the root at depth 0, a scope at depth 129 throws.
            if (depth > MaxDepth)
                throw new JsonException("A stored scope tree is deeper than the reader accepts.");
            // Each scope is constructed with its parent before its symbols and children are added.
            HdlScope result = new(Kind, Name, parent)
            {
                IsGenerateBranchActive = IsGenerateBranchActive,
                HasCompletePortList = HasCompletePortList,
                IsInterfaceClass = IsInterfaceClass,
            };
            // Each symbol is validated by ToSymbol, which throws on bad data. TryDeclare's result
            // is discarded, so a symbol it declines is left out of the scope.
            foreach (var s in Symbols)
                result.TryDeclare(s.ToSymbol(), out _);
            // Each child is built with this scope as its parent. The returned child object is not
            // kept here.
            foreach (var child in Children)
                child.ToScope(result, depth + 1);
            return result;
        }
    }

    /// <summary>
    /// A flat copy of one HdlSymbol. Its text members default to empty strings when absent from the
    /// JSON.
    /// </summary>
    internal sealed class SymbolDocument
    {
        public string Name { get; set; } = "";
        public HdlSymbolKind Kind { get; set; }
        public HdlPortDirection Direction { get; set; }
        public string DataTypeText { get; set; } = "";
        public string RangeText { get; set; } = "";
        public string ValueText { get; set; } = "";
        public bool IsTypeParameter { get; set; }
        public string ModuleName { get; set; } = "";
        public int Line { get; set; }
        public int Column { get; set; }
        public string Source { get; set; } = "";
        public bool IsAutomatic { get; set; }
        public string UnpackedDimensionText { get; set; } = "";

        /// <summary>
        /// Source is always written as an empty string, so symbols rebuilt from a snapshot carry no
        /// source text.
        /// </summary>
        public static SymbolDocument From(HdlSymbol s) => new()
        {
            Name = s.Name,
            Kind = s.Kind,
            Direction = s.Direction,
            DataTypeText = s.DataTypeText,
            RangeText = s.RangeText,
            ValueText = s.ValueText,
            IsTypeParameter = s.IsTypeParameter,
            ModuleName = s.ModuleName,
            Line = s.Line,
            Column = s.Column,
            Source = "",
            IsAutomatic = s.IsAutomatic,
            UnpackedDimensionText = s.UnpackedDimensionText,
        };

        /// <summary>
        /// Refuses a symbol with an empty name or a negative line or column, and otherwise rebuilds
        /// it with IsAutomatic and UnpackedDimensionText set afterwards.
        /// </summary>
        public HdlSymbol ToSymbol()
        {
            if (Line < 0 || Column < 0 || Name.Length == 0)
                throw new JsonException("A stored symbol has no name or a negative position.");
            return new HdlSymbol(Name, Kind, Direction, DataTypeText, RangeText, ModuleName, Line, Column, Source, ValueText, IsTypeParameter)
            {
                IsAutomatic = IsAutomatic,
                UnpackedDimensionText = UnpackedDimensionText,
            };
        }
    }

    /// <summary>
    /// Stores an elaborated instance together with the fields of its instance reference, its
    /// parameter values and its ports.
    /// </summary>
    internal sealed class ElaboratedInstanceDocument
    {
        public string InstancePath { get; set; } = "";
        public string ParentModuleName { get; set; } = "";
        public string InstanceName { get; set; } = "";
        public string InstanceType { get; set; } = "";
        public string? GeneratedScopePath { get; set; }
        public string FilePath { get; set; } = "";
        public int Line { get; set; }
        public Dictionary<string, long?> ParameterValues { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> TypeParameterValues { get; set; } = new(StringComparer.Ordinal);
        public string ElaborationSignature { get; set; } = "";
        public List<PortDocument> Ports { get; set; } = [];
        public string? EnclosingIpComponent { get; set; }

        /// <summary>
        /// Flattens the instance reference into this document and copies the parameter maps and
        /// ports into new collections.
        /// </summary>
        public static ElaboratedInstanceDocument From(RtlProjectElaboratedInstance e)
        {
            RtlProjectInstanceReference r = e.Instance;
            ElaboratedInstanceDocument result = new()
            {
                InstancePath = e.InstancePath,
                ParentModuleName = r.ParentModuleName,
                InstanceName = r.InstanceName,
                InstanceType = r.InstanceType,
                GeneratedScopePath = r.GeneratedScopePath,
                FilePath = r.FilePath,
                Line = r.Line,
                ElaborationSignature = e.ElaborationSignature,
                EnclosingIpComponent = e.EnclosingIpComponent,
            };
            foreach ((string name, long? value) in e.ParameterValues)
                result.ParameterValues[name] = value;
            foreach ((string name, string value) in e.TypeParameterValues)
                result.TypeParameterValues[name] = value;
            foreach (var p in e.Ports)
                result.Ports.Add(new PortDocument { Name = p.Name, Direction = p.Direction, Width = p.Width, Signedness = p.Signedness });
            return result;
        }

        /// <summary>
        /// The instance reference comes from the caller, not from the stored reference fields.
        /// InstanceName and Line are used only in the check below.
        /// </summary>
        public RtlProjectElaboratedInstance ToInstance(RtlProjectInstanceReference reference)
        {
            // A document with an empty instance path, an empty instance name or a negative line is
            // refused.
            if (InstancePath.Length == 0 || InstanceName.Length == 0 || Line < 0)
                throw new JsonException("A stored elaborated instance has no path, no name or a negative line.");
            // The parameter maps are copied into new ordinal dictionaries, so the rebuilt instance
            // shares no mutable state with this document.
            RtlProjectElaboratedInstance result = new(
                reference,
                new Dictionary<string, long?>(ParameterValues, StringComparer.Ordinal),
                InstancePath,
                new Dictionary<string, string>(TypeParameterValues, StringComparer.Ordinal),
                ElaborationSignature)
            {
                EnclosingIpComponent = EnclosingIpComponent,
            };
            foreach (var p in Ports)
                result.Ports.Add(new RtlProjectElaboratedPort(p.Name, p.Direction, p.Width, p.Signedness));
            return result;
        }
    }

    /// <summary>
    /// Unlike the enum-typed members elsewhere, Direction is held as plain text and is read back as
    /// it was stored.
    /// </summary>
    internal sealed class PortDocument
    {
        public string Name { get; set; } = "";
        public string Direction { get; set; } = "";
        public long? Width { get; set; }
        public HdlSignedness Signedness { get; set; }
    }

    /// <summary>
    /// Wraps the structure item list so that it is serialised as a JSON object with an Items member
    /// rather than as a bare array.
    /// </summary>
    internal sealed class StructureDocument
    {
        public List<HdlStructureItem> Items { get; set; } = [];
    }
}
