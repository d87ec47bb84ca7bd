/*
 * Turns one HDL file's structural record into compact JSON bytes and back again. Write emits the
 * header members, the include tables and the design-unit lists, then passes the tree to a Writer.
 * The Writer encodes each node depth-first and gives every source path an id in its file table;
 * that table is written after the tree because the ids exist only once the walk is done. Read
 * parses the whole document, loads the file table first, and has a Reader rebuild the nodes,
 * attaching each child by the role string the Writer stored. Both directions return null on
 * failure, so the caller rebuilds the file from source.
 */
using System.IO;
using System.Text.Json;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.WorkspaceCache;

/// <summary>
/// One HDL file's structural record as a compact JSON stream.
///
/// The format is compact JSON written with <see cref="Utf8JsonWriter"/>. Object property names are short, every
/// node is a JSON object that carries `k` and the shared <c>s</c>/<c>lg</c>/<c>st</c> members, per-node extras
/// sit directly on the node object, and a child's <c>r</c> is the role the reader uses to place it under its
/// parent. A record that fails to write or read is not an error — the file is simply rebuilt from the source.
///
/// Every source span is written the same way: [fileId, startLine, startColumn, endLine, endColumn, startOffset,
/// endOffset, macroFlag] with file ids restored against a single
/// per-file table read before any tree. A tree that cannot be said this way — a module that declares a
/// function, or a node of a kind the writer has no branch for — is not written at all.
/// </summary>
internal static class HdlStructuralRecordJson
{
    /// <summary>
    /// Read compares the stored "v" with this value and returns null on any other number. A change
    /// to the layout of any member below therefore needs this raised, so that a record in the older
    /// layout is refused as a miss instead of being read with the wrong shape.
    /// </summary>
    public const int FormatVersion = 4;

    /// <summary>
    /// The reader's nesting allowance before a parse is refused. A record nested deeper than this fails to
    /// parse with a <see cref="JsonException"/>, so the file is rebuilt rather than read back.
    /// </summary>
    public const int ReaderMaxDepth = 2048;

    // ------------------------------------------------------------------ writing

    /// <summary>
    /// The record's JSON encoding, or <see langword="null"/> when some node cannot be encoded — such a file is
    /// kept live rather than stored.
    /// </summary>
    public static byte[]? Write(HdlStructuralRecord record)
    {
        // Everything goes into one in-memory buffer. A node that throws partway through leaves
        // only a partial buffer, which is dropped; the caller never receives a truncated record.
        try
        {
            using var stream = new MemoryStream();
            // SkipValidation is off, so the writer checks that each start has its matching end and
            // that property names and values alternate. A mismatch throws
            // InvalidOperationException, which the second catch turns into null. The inner using
            // scope closes before ToArray so that disposing the writer flushes its buffered bytes
            // into the stream first.
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false, SkipValidation = false }))
            {
                // One Writer serves the whole record. Its Files list collects every path the
                // tree's spans mention, so the same instance must write the tree and later supply
                // the "files" array.
                var nodeWriter = new Writer(writer);
                writer.WriteStartObject();
                // The version is written first in the object, and Read checks it before looking at
                // any other member.
                writer.WriteNumber("v", FormatVersion);
                writer.WriteString("app", AppInfo.Version);
                writer.WriteString("path", record.NormalizedPath);
                writer.WriteNumber("lang", (int)record.Language);
                writer.WriteString("fp", record.ContentFingerprint);

                writer.WriteStartObject("inc");
                // Sorting the keys with ordinal comparison makes the property order depend only on
                // the keys, not on the dictionary's enumeration order. The same fingerprints
                // therefore always produce the same bytes.
                foreach (var (path, hash) in record.IncludeFingerprints.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                    writer.WriteString(path, hash);
                writer.WriteEndObject();

                writer.WriteStartArray("incs");
                // Each resolved include is an object with short fixed names. "req" and "rs" may be
                // written as JSON null; Read turns them back into null through NullableStr and
                // ReadResolution.
                foreach (var include in record.Includes)
                {
                    writer.WriteStartObject();
                    writer.WriteString("raw", include.RawPath);
                    writer.WriteString("res", include.ResolvedFilePath);
                    writer.WriteNumber("ol", include.OriginalLine);
                    writer.WriteString("fp", include.ContentFingerprint);
                    WriteNullableString(writer, "req", include.RequestingFilePath);
                    WriteResolution(writer, "rs", include.Resolution);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                writer.WriteStartArray("unres");
                // An unresolved include keeps the reason text and the expanded line ("el") next to
                // the original line ("ol"). Read looks each member up by name, so the order inside
                // the object does not matter.
                foreach (var fail in record.UnresolvedIncludes)
                {
                    writer.WriteStartObject();
                    writer.WriteString("raw", fail.RawPath);
                    writer.WriteNumber("ol", fail.OriginalLine);
                    writer.WriteString("rsn", fail.Reason);
                    WriteNullableString(writer, "req", fail.RequestingFilePath);
                    WriteResolution(writer, "rs", fail.Resolution);
                    writer.WriteNumber("el", fail.ExpandedLine);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                writer.WriteStartArray("inst");
                // Include instances are positional arrays, not objects. Read takes fields 0 to 5
                // in exactly this order, so a field added here has to be added at the same index
                // there.
                foreach (var instance in record.IncludeInstances)
                {
                    writer.WriteStartArray();
                    writer.WriteStringValue(instance.ResolvedFilePath);
                    writer.WriteStringValue(instance.RequestingFilePath);
                    writer.WriteNumberValue(instance.RequestingLine);
                    writer.WriteNumberValue(instance.FirstExpandedLine);
                    writer.WriteNumberValue(instance.LastExpandedLine);
                    writer.WriteNumberValue(instance.TextLength);
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();

                writer.WriteNumber("prot", record.ProtectedRegionCount);
                writer.WriteBoolean("hm", record.HasModuleSyntax);

                // The three unit lists share one shape, an array of [name, line, column] triples,
                // which ReadUnits reads back.
                WriteUnits(writer, "prim", record.Primitives);
                WriteUnits(writer, "chk", record.Checkers);
                WriteUnits(writer, "prog", record.Programs);

                // The tree comes before "files" because FileId assigns ids only as spans are met;
                // a table written earlier would lack those paths. The null role keeps the root
                // object free of an "r" member.
                writer.WritePropertyName("ast");
                nodeWriter.WriteNode(record.Ast.Root, null);
                // JsonDocument gives Read random access to members, so Read can load this table
                // before decoding the tree even though it comes last in the bytes.
                writer.WriteStartArray("files");
                foreach (var path in nodeWriter.Files) writer.WriteStringValue(path);
                writer.WriteEndArray();

                writer.WriteEndObject();
            }
            return stream.ToArray();
        }
        catch (UncacheableException)
        {
            // Reached when a module declares a function or a node kind has no writer branch. The
            // record is not stored, and the file stays live.
            return null;
        }
        // A tree nested deeper than the writer allows fails with an InvalidOperationException; such a file is
        // kept live as well.
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes an explicit JSON null instead of leaving the member out. NullableStr calls
    /// GetProperty, which throws KeyNotFoundException for a missing name, so an omitted member
    /// would make the record unreadable.
    /// </summary>
    private static void WriteNullableString(Utf8JsonWriter w, string name, string? value)
    {
        if (value is null) w.WriteNull(name);
        else w.WriteString(name, value);
    }

    /// <summary>
    /// Writes an array of [name, line, column] triples. An empty list gives an empty array, and
    /// ReadUnits turns that back into an empty list.
    /// </summary>
    private static void WriteUnits(Utf8JsonWriter w, string name, IReadOnlyList<HdlDesignUnitName> units)
    {
        w.WriteStartArray(name);
        foreach (var unit in units)
        {
            w.WriteStartArray();
            w.WriteStringValue(unit.Name);
            w.WriteNumberValue(unit.Line);
            w.WriteNumberValue(unit.Column);
            w.WriteEndArray();
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// A null resolution becomes a JSON null member. Otherwise each candidate is a positional array
    /// of source, directory, candidate path, outcome and include-directory index, with both enums
    /// stored as int values. ReadResolution reads them back in this order.
    /// </summary>
    private static void WriteResolution(Utf8JsonWriter w, string name, HdlIncludeResolution? resolution)
    {
        if (resolution is null) { w.WriteNull(name); return; }
        w.WriteStartObject(name);
        w.WriteString("rp", resolution.RequestedPath);
        w.WriteString("ip", resolution.IncludingFilePath);
        w.WriteNumber("dl", resolution.DirectiveLine);
        w.WriteStartArray("c");
        foreach (var candidate in resolution.Candidates)
        {
            w.WriteStartArray();
            w.WriteNumberValue((int)candidate.Source);
            w.WriteStringValue(candidate.DirectoryPath);
            w.WriteStringValue(candidate.CandidatePath);
            w.WriteNumberValue((int)candidate.Outcome);
            w.WriteNumberValue(candidate.IncludeDirectoryIndex);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// The reason text is carried but never read. Write catches this type and returns null, so an
    /// uncacheable tree stops the whole write at the first node that cannot be encoded.
    /// </summary>
    private sealed class UncacheableException(string reason) : Exception(reason);

    /// <summary>
    /// Depth-first encoder. Property names are short and every object's shared fields — span, language, status
    /// — are emitted once, by <see cref="WriteBase"/>.
    /// </summary>
    private sealed class Writer
    {
        private readonly Utf8JsonWriter _w;
        /// <summary>
        /// Maps each path to its index in Files. Ordinal comparison means two paths that differ
        /// only in case get separate ids.
        /// </summary>
        private readonly Dictionary<string, int> _fileIndex = new(StringComparer.Ordinal);
        /// <summary>
        /// Paths in id order: a path's id is its index here, and ReadSpan indexes into the same
        /// list read back from "files".
        /// </summary>
        public readonly List<string> Files = new();

        public Writer(Utf8JsonWriter w) => _w = w;

        /// <summary>
        /// Ids are handed out in first-seen order. Spans in a.sv, then inc.vh, then a.sv again get
        /// ids 0, 1 and 0, and Files ends as [a.sv, inc.vh].
        /// </summary>
        private int FileId(string path)
        {
            if (!_fileIndex.TryGetValue(path, out var id))
            {
                id = Files.Count;
                Files.Add(path);
                _fileIndex[path] = id;
            }
            return id;
        }

        /// <summary>
        /// Writes eight numbers in the order ReadSpan expects. The last one packs two flags into
        /// bits: macro expansion is 1 and include is 2. A span from a macro inside an included file
        /// stores 3; a span from neither stores 0.
        /// </summary>
        private void WriteSpan(string name, HdlAstSourceSpan s)
        {
            _w.WriteStartArray(name);
            _w.WriteNumberValue(FileId(s.FilePath));
            _w.WriteNumberValue(s.StartLine);
            _w.WriteNumberValue(s.StartColumn);
            _w.WriteNumberValue(s.EndLine);
            _w.WriteNumberValue(s.EndColumn);
            _w.WriteNumberValue(s.StartOffset);
            _w.WriteNumberValue(s.EndOffset);
            _w.WriteNumberValue((s.IsFromMacroExpansion ? 1 : 0) | (s.IsFromInclude ? 2 : 0));
            _w.WriteEndArray();
        }

        /// <summary>
        /// ReadNode reads these four members back for any node that is an HdlExpressionAstNode.
        /// Every expression branch below calls this, so a new expression kind must call it too, or
        /// its record will fail to read.
        /// </summary>
        private void WriteExpressionBase(HdlExpressionAstNode e)
        {
            _w.WriteString("ot", e.OperatorText);
            _w.WriteString("rw", e.RawText);
            _w.WriteBoolean("ic", e.IsConstantExpression);
            _w.WriteBoolean("rc", e.RequiresConstant);
        }

        /// <summary>
        /// A null node is skipped, so an absent optional sub-expression is written as nothing and
        /// its setter is never called on read. Calling this again for the same node replaces the
        /// earlier role; the last call wins.
        /// </summary>
        private static void Role(Dictionary<HdlAstNode, string> roles, HdlAstNode? node, string role)
        {
            if (node is not null) roles[node] = role;
        }

        /// <summary>
        /// Gives one role to every node of a list. The list's order need not match Children; the
        /// child loop in WriteNode decides the order.
        /// </summary>
        private static void Roles(Dictionary<HdlAstNode, string> roles, IEnumerable<HdlAstNode> nodes, string role)
        {
            foreach (var node in nodes) roles[node] = role;
        }

        /// <summary>
        /// Gives the declaration role to the defparams among a block's declarations; other declarations get no
        /// role from this list.
        /// </summary>
        private static void DefparamRoles(Dictionary<HdlAstNode, string> roles, IEnumerable<HdlAstNode> declarations, string role)
        {
            // Declarations that are not defparams are skipped here. Under the generate kinds,
            // which set no literal child list, such a child then has neither a role nor a literal
            // slot, so it is not written.
            foreach (var declaration in declarations)
                if (declaration is HdlDefparamNode) roles[declaration] = role;
        }

        /// <summary>
        /// Writes one node object. It holds an optional "r", then "k" and the kind's own members,
        /// then the shared span, language and status, then "c" with the children in their Children
        /// order. Recursion follows the tree, so depth in JSON grows with depth in the tree.
        /// </summary>
        public void WriteNode(HdlAstNode node, string? role)
        {
            _w.WriteStartObject();
            // Literal children get no "r" at all rather than a null one. The Reader treats a
            // missing "r" as the empty role and calls AddChild.
            if (role is not null) _w.WriteString("r", role);

            // Child roles. The role is what places a child back under its parent, and list order is the child
            // order.
            Dictionary<HdlAstNode, string>? roles = null;
            // Stays false for most kinds. For those, a child is written only if it has a role in
            // the map.
            var allChildrenLiteral = false;

            // Per-kind encoding: the kind tag plus the node's scalar members — text, names, flags. Kinds that set
            // allChildrenLiteral also write their children of writable kinds without a role.
            switch (node)
            {
                // The source-file root keeps all its writable children as a literal list. It is
                // also the only kind Read accepts at the top of "ast".
                case HdlSourceFileNode f:
                    _w.WriteString("k", "F");
                    _w.WriteString("path", f.FilePath);
                    allChildrenLiteral = true;
                    break;
                case HdlModuleNode m:
                    // The function check runs after some members are already written. That does no
                    // harm, because the exception abandons the whole buffer.
                    _w.WriteString("k", "M");
                    _w.WriteString("n", m.Name);
                    WriteSpan("hs", m.HeaderSpan);
                    _w.WriteBoolean("cpl", m.HasCompletePortList);
                    _w.WriteBoolean("gpd", m.HasGatePrimitiveDrivers);
                    // A module that declares a function cannot be written as a record.
                    if (m.Children.OfType<HdlFunctionNode>().Any())
                        throw new UncacheableException("declares a function");
                    allChildrenLiteral = true;
                    break;
                case HdlInterfaceDeclarationNode i:
                    _w.WriteString("k", "IF");
                    _w.WriteString("n", i.Name);
                    allChildrenLiteral = true;
                    break;
                case HdlPackageDeclarationNode pk:
                    _w.WriteString("k", "PK");
                    _w.WriteString("n", pk.Name);
                    allChildrenLiteral = true;
                    break;
                case HdlPortNode p:
                    _w.WriteString("k", "P");
                    _w.WriteString("n", p.Name);
                    _w.WriteString("d", p.Direction);
                    _w.WriteString("tt", p.TypeText);
                    _w.WriteString("rt", p.RangeText);
                    _w.WriteBoolean("ansi", p.IsAnsiStyle);
                    _w.WriteString("udt", p.UnpackedDimensionText);
                    _w.WriteString("dvt", p.DefaultValueText);
                    // Range, packed dimensions, unpacked dimensions and value are routed by role.
                    // On read, "range", "pd" and "ud" must be range expressions (checked by
                    // Range), while "val" may be any expression (checked by Expr). A child of the
                    // wrong type makes the whole record unreadable.
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, p.RangeExpression, "range");
                    Roles(roles, p.PackedDimensions, "pd");
                    Roles(roles, p.UnpackedDimensions, "ud");
                    Role(roles, p.ValueExpression, "val");
                    break;
                case HdlParameterNode p:
                    _w.WriteString("k", "PR");
                    _w.WriteString("n", p.Name);
                    _w.WriteString("vt", p.ValueText);
                    _w.WriteString("rt", p.RangeText);
                    // Both sub-expressions are optional; a missing one is skipped by Role and
                    // leaves its setter unused on read.
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, p.ValueExpression, "val");
                    Role(roles, p.RangeExpression, "range");
                    break;
                case HdlLocalparamNode p:
                    _w.WriteString("k", "LP");
                    _w.WriteString("n", p.Name);
                    _w.WriteString("vt", p.ValueText);
                    _w.WriteString("rt", p.RangeText);
                    // Only the value has a role here. The range survives only as the "rt" text,
                    // and Attach takes no "range" role under a localparam.
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, p.ValueExpression, "val");
                    break;
                case HdlNetDeclarationNode n:
                    _w.WriteString("k", "N");
                    _w.WriteString("dk", n.DeclarationKindText);
                    _w.WriteString("n", n.Name);
                    _w.WriteString("rt", n.RangeText);
                    _w.WriteString("udt", n.UnpackedDimensionText);
                    // The unpacked dimension is a single range expression here, unlike a port's
                    // list of "ud" children.
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, n.RangeExpression, "range");
                    Role(roles, n.ValueExpression, "val");
                    Role(roles, n.UnpackedDimensionExpression, "ud");
                    break;
                case HdlVariableDeclarationNode v:
                    _w.WriteString("k", "V");
                    _w.WriteString("dk", v.DeclarationKindText);
                    _w.WriteString("n", v.Name);
                    _w.WriteString("rt", v.RangeText);
                    _w.WriteString("udt", v.UnpackedDimensionText);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, v.RangeExpression, "range");
                    Role(roles, v.ValueExpression, "val");
                    Role(roles, v.UnpackedDimensionExpression, "ud");
                    break;
                case HdlDataTypeReferenceNode d:
                    _w.WriteString("k", "DR");
                    _w.WriteString("tn", d.TypeName);
                    _w.WriteString("n", d.Name);
                    _w.WriteString("udt", d.UnpackedDimensionText);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, d.UnpackedDimensionExpression, "ud");
                    Role(roles, d.ValueExpression, "val");
                    break;
                // A type parameter has no role map and no literal list, so it is written with an
                // empty "c" array. It reads back with no children.
                case HdlTypeParameterDeclarationNode tp:
                    _w.WriteString("k", "TP");
                    _w.WriteString("n", tp.Name);
                    _w.WriteString("dt", tp.DefaultTypeText);
                    _w.WriteBoolean("lp", tp.IsLocalParam);
                    break;
                case HdlDefparamNode d:
                    _w.WriteString("k", "DP");
                    // Assignments are an inline array. Each value is a full node object written
                    // without a role, and ReadNode decodes it directly instead of through Attach.
                    _w.WriteStartArray("as");
                    foreach (var a in d.Assignments)
                    {
                        _w.WriteStartObject();
                        _w.WriteStartArray("ps");
                        foreach (var s in a.PathSegments) _w.WriteStringValue(s);
                        _w.WriteEndArray();
                        _w.WriteString("tt", a.TargetText);
                        _w.WriteNumber("l", a.Line);
                        _w.WriteNumber("c", a.Column);
                        if (a.ValueExpression is null) _w.WriteNull("v");
                        else { _w.WritePropertyName("v"); WriteNode(a.ValueExpression, null); }
                        _w.WriteEndObject();
                    }
                    _w.WriteEndArray();
                    // The base members are written here because this branch returns before the
                    // shared WriteBase call below.
                    WriteBase(node);
                    _w.WriteEndObject();
                    return; // a defparam writes no child list
                case HdlGenerateBlockNode g:
                    _w.WriteString("k", "GB");
                    // A generate block takes no literal children; each child appears only under
                    // one of these roles.
                    roles = new Dictionary<HdlAstNode, string>();
                    DefparamRoles(roles, g.Declarations, "decl");
                    Roles(roles, g.Instantiations, "inst");
                    Roles(roles, g.NestedForLoops, "for");
                    Roles(roles, g.NestedConditionals, "if");
                    Roles(roles, g.NestedCases, "case");
                    break;
                case HdlGenerateForNode g:
                    _w.WriteString("k", "GF");
                    _w.WriteString("gv", g.GenVar);
                    _w.WriteString("cmp", g.CompareOp);
                    _w.WriteString("step", g.StepOp);
                    WriteNullableString(_w, "lbl", g.BlockLabel);
                    // Order matters here. DefparamRoles first gives "decl" to each defparam among
                    // the Declarations; Roles for Defparams then overwrites that with "dp" for any
                    // node in both lists. Such a defparam is read back only through AddDefparam.
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, g.InitValue, "init");
                    Role(roles, g.BoundValue, "bound");
                    Role(roles, g.StepValue, "stepv");
                    Roles(roles, g.Instantiations, "inst");
                    DefparamRoles(roles, g.Declarations, "decl");
                    Roles(roles, g.Defparams, "dp");
                    Roles(roles, g.NestedForLoops, "for");
                    Roles(roles, g.NestedConditionals, "if");
                    Roles(roles, g.NestedCases, "case");
                    break;
                case HdlGenerateIfNode g:
                    _w.WriteString("k", "GI");
                    WriteNullableString(_w, "tl", g.ThenLabel);
                    WriteNullableString(_w, "el", g.ElseLabel);
                    // Then and else branches are told apart by the "t" and "e" prefixes on
                    // otherwise parallel roles. Reading "tinst" calls AddThenInstantiation, and
                    // reading "einst" calls AddElseInstantiation.
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, g.Condition, "cond");
                    Roles(roles, g.ThenInstantiations, "tinst");
                    Roles(roles, g.ElseInstantiations, "einst");
                    DefparamRoles(roles, g.ThenDeclarations, "tdecl");
                    DefparamRoles(roles, g.ElseDeclarations, "edecl");
                    Roles(roles, g.ThenDefparams, "tdp");
                    Roles(roles, g.ElseDefparams, "edp");
                    Roles(roles, g.ThenNestedForLoops, "tfor");
                    Roles(roles, g.ThenNestedConditionals, "tif");
                    Roles(roles, g.ThenNestedCases, "tcase");
                    Roles(roles, g.ElseNestedForLoops, "efor");
                    Roles(roles, g.ElseNestedConditionals, "eif");
                    Roles(roles, g.ElseNestedCases, "ecase");
                    break;
                case HdlGenerateCaseNode g:
                    _w.WriteString("k", "GC");
                    _w.WriteString("kw", g.CaseKeyword);
                    // The case expression gets "expr", and each item gets "item"; on read, items
                    // must be HdlGenerateCaseItemNode.
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, g.CaseExpression, "expr");
                    Roles(roles, g.Items, "item");
                    break;
                case HdlGenerateCaseItemNode g:
                    _w.WriteString("k", "GCI");
                    _w.WriteBoolean("def", g.IsDefault);
                    WriteNullableString(_w, "lbl", g.BlockLabel);
                    // Labels are expressions; on read, Attach passes them through Expr.
                    roles = new Dictionary<HdlAstNode, string>();
                    Roles(roles, g.Labels, "label");
                    Roles(roles, g.Instantiations, "inst");
                    DefparamRoles(roles, g.Declarations, "decl");
                    Roles(roles, g.Defparams, "dp");
                    Roles(roles, g.NestedForLoops, "for");
                    Roles(roles, g.NestedConditionals, "if");
                    Roles(roles, g.NestedCases, "case");
                    break;
                case HdlModuleInstantiationNode mi:
                    _w.WriteString("k", "MI");
                    _w.WriteString("mt", mi.ModuleType);
                    _w.WriteString("pot", mi.ParameterOverrideText);
                    // The three override arrays run in parallel: index n of "pn", "prt" and "pit"
                    // describes the n-th override. "pn" keeps a JSON null for an override without
                    // a name, for example [null, "W"] for two overrides where only the second is
                    // named.
                    _w.WriteStartArray("pn");
                    foreach (var name in mi.ParameterOverrideNames)
                    {
                        if (name is null) _w.WriteNullValue(); else _w.WriteStringValue(name);
                    }
                    _w.WriteEndArray();
                    _w.WriteStartArray("prt");
                    foreach (var raw in mi.ParameterOverrideRawTexts) _w.WriteStringValue(raw);
                    _w.WriteEndArray();
                    _w.WriteStartArray("pit");
                    foreach (var isType in mi.ParameterOverrideIsType) _w.WriteBooleanValue(isType);
                    _w.WriteEndArray();
                    _w.WriteBoolean("wc", mi.HasWildcardConnection);
                    _w.WriteBoolean("ccl", mi.HasCompleteConnectionList);
                    _w.WriteNumber("tl", mi.TypeNameLine);
                    _w.WriteNumber("tc", mi.TypeNameColumn);
                    // Override expressions get "ov" and are matched to the arrays above by their
                    // order on read. The array range gets "ar". Instance nodes are not in the map
                    // and go out through the literal list.
                    roles = new Dictionary<HdlAstNode, string>();
                    Roles(roles, mi.ParameterOverrideExpressions, "ov");
                    Role(roles, mi.ArrayRange, "ar");
                    allChildrenLiteral = true;
                    break;
                case HdlModuleInstanceNode mi:
                    _w.WriteString("k", "IN");
                    _w.WriteString("n", mi.InstanceName);
                    allChildrenLiteral = true;
                    break;
                case HdlPortConnectionNode pc:
                    _w.WriteString("k", "PC");
                    // A port connection without a formal name writes a JSON null; the Reader's
                    // NullableStr keeps it null.
                    WriteNullableString(_w, "fn", pc.FormalName);
                    _w.WriteString("at", pc.ActualText);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, pc.Expression, "expr");
                    break;
                case HdlModportDeclarationNode mp:
                    _w.WriteString("k", "MP");
                    _w.WriteString("n", mp.Name);
                    // Entries are written as two-element arrays of strings; the Reader rebuilds
                    // each one as a tuple in the same order.
                    _w.WriteStartArray("e");
                    foreach (var (pm, sig) in mp.Entries)
                    {
                        _w.WriteStartArray();
                        _w.WriteStringValue(pm);
                        _w.WriteStringValue(sig);
                        _w.WriteEndArray();
                    }
                    _w.WriteEndArray();
                    break;
                case HdlImportDeclarationNode im:
                    _w.WriteString("k", "IM");
                    // Imports use the same pair shape as modport entries: package, then item.
                    _w.WriteStartArray("im");
                    foreach (var (pkg, item) in im.Imports)
                    {
                        _w.WriteStartArray();
                        _w.WriteStringValue(pkg);
                        _w.WriteStringValue(item);
                        _w.WriteEndArray();
                    }
                    _w.WriteEndArray();
                    break;
                case HdlTypedefDeclarationNode td:
                    _w.WriteString("k", "TD");
                    _w.WriteString("n", td.Name);
                    _w.WriteString("ut", td.UnderlyingTypeText);
                    _w.WriteString("rt", td.RangeText);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, td.RangeExpression, "range");
                    break;
                case HdlEnumDeclarationNode en:
                    _w.WriteString("k", "EN");
                    _w.WriteString("n", en.Name);
                    _w.WriteBoolean("td", en.IsTypedef);
                    _w.WriteString("bt", en.BaseTypeText);
                    // An enum's literal children go out through the literal list, and each EL node
                    // carries its own "val" role.
                    allChildrenLiteral = true;
                    break;
                case HdlEnumLiteralNode el:
                    _w.WriteString("k", "EL");
                    _w.WriteString("n", el.Name);
                    _w.WriteString("vt", el.ValueText);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, el.ValueExpression, "val");
                    break;
                case HdlStructDeclarationNode st:
                    _w.WriteString("k", "ST");
                    _w.WriteString("n", st.Name);
                    _w.WriteBoolean("td", st.IsTypedef);
                    _w.WriteBoolean("pk", st.IsPacked);
                    // Struct fields go out as literal children; each SF node carries only text
                    // members and no sub-nodes.
                    allChildrenLiteral = true;
                    break;
                case HdlStructFieldNode sf:
                    _w.WriteString("k", "SF");
                    _w.WriteString("tt", sf.TypeText);
                    _w.WriteString("rt", sf.RangeText);
                    _w.WriteString("n", sf.Name);
                    break;
                case HdlLiteralExpressionNode e:
                    _w.WriteString("k", "l");
                    // Leaf kinds write no role map and set no literal list, so their "c" array is
                    // always empty.
                    _w.WriteString("lk", e.LiteralKindText);
                    WriteExpressionBase(e);
                    break; // leaf
                case HdlIdentifierExpressionNode e:
                    _w.WriteString("k", "i");
                    _w.WriteString("n", e.Name);
                    WriteExpressionBase(e);
                    break; // leaf
                case HdlEscapedIdentifierExpressionNode e:
                    _w.WriteString("k", "ei");
                    _w.WriteString("n", e.Name);
                    WriteExpressionBase(e);
                    break; // leaf
                case HdlFunctionCallExpressionNode e:
                    _w.WriteString("k", "fc");
                    _w.WriteString("n", e.Name);
                    WriteExpressionBase(e);
                    // Call arguments have no roles; they are written as literal children in
                    // argument order and come back through AddChild.
                    allChildrenLiteral = true;
                    break;
                case HdlSystemFunctionCallExpressionNode e:
                    _w.WriteString("k", "sf");
                    _w.WriteString("n", e.Name);
                    WriteExpressionBase(e);
                    allChildrenLiteral = true;
                    break;
                case HdlUnaryExpressionNode e:
                    _w.WriteString("k", "u");
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, e.Operand, "op");
                    break;
                case HdlBinaryExpressionNode e:
                    _w.WriteString("k", "b");
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, e.Left, "l");
                    Role(roles, e.Right, "r");
                    break;
                case HdlConditionalExpressionNode e:
                    _w.WriteString("k", "c");
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, e.Condition, "cond");
                    Role(roles, e.TrueExpression, "t");
                    Role(roles, e.FalseExpression, "f");
                    break;
                case HdlConcatenationExpressionNode e:
                    _w.WriteString("k", "cc");
                    WriteExpressionBase(e);
                    // Concatenation items are literal children. A concatenation may also be the
                    // body of a replication or the items of a streaming concatenation; in those
                    // places the role sits on the concatenation node itself.
                    allChildrenLiteral = true;
                    break;
                case HdlAssignmentPatternEntryNode e:
                    _w.WriteString("k", "ape");
                    WriteNullableString(_w, "kt", e.KeyText);
                    // The key kind is stored as its int value and cast back on read.
                    _w.WriteNumber("kk", (int)e.KeyKind);
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, e.Value, "val");
                    break;
                case HdlAssignmentPatternNode e:
                    _w.WriteString("k", "ap");
                    WriteNullableString(_w, "tn", e.TypeName);
                    WriteExpressionBase(e);
                    allChildrenLiteral = true;
                    break;
                case HdlReplicationExpressionNode e:
                    _w.WriteString("k", "r");
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    // On read, "body" must be an HdlConcatenationExpressionNode; any other
                    // expression makes the record unreadable.
                    Role(roles, e.Count, "cnt");
                    Role(roles, e.Body, "body");
                    break;
                case HdlBitSelectExpressionNode e:
                    _w.WriteString("k", "bs");
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, e.Target, "tgt");
                    Role(roles, e.Index, "idx");
                    break;
                case HdlMemberAccessExpressionNode e:
                    _w.WriteString("k", "ma");
                    _w.WriteString("mn", e.MemberName);
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, e.Target, "tgt");
                    break;
                case HdlPartSelectExpressionNode e:
                    _w.WriteString("k", "ps");
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, e.Target, "tgt");
                    Role(roles, e.Msb, "msb");
                    Role(roles, e.Lsb, "lsb");
                    break;
                case HdlIndexedPartSelectExpressionNode e:
                    _w.WriteString("k", "ips");
                    _w.WriteBoolean("plus", e.IsPlus);
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, e.Target, "tgt");
                    Role(roles, e.Base, "base");
                    Role(roles, e.Width, "w");
                    break;
                case HdlParenthesizedExpressionNode e:
                    _w.WriteString("k", "pa");
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, e.Inner, "in");
                    break;
                case HdlRangeExpressionNode e:
                    _w.WriteString("k", "rg");
                    _w.WriteBoolean("ix", e.IsIndexed);
                    _w.WriteString("iot", e.IndexedOperatorText);
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, e.Msb, "msb");
                    Role(roles, e.Lsb, "lsb");
                    break;
                case HdlEmptyExpressionNode e:
                    _w.WriteString("k", "e");
                    WriteExpressionBase(e);
                    break; // leaf
                case HdlUnknownExpressionNode e:
                    _w.WriteString("k", "un");
                    WriteExpressionBase(e);
                    break; // leaf
                case HdlErrorExpressionNode e:
                    _w.WriteString("k", "er");
                    WriteExpressionBase(e);
                    break; // leaf
                case HdlCastExpressionNode e:
                    _w.WriteString("k", "ca");
                    WriteNullableString(_w, "tn", e.TypeName);
                    WriteNullableString(_w, "sk", e.SigningKeyword);
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, e.SizeExpr, "size");
                    Role(roles, e.Operand, "op");
                    break;
                case HdlStreamingConcatenationExpressionNode e:
                    _w.WriteString("k", "sc");
                    _w.WriteBoolean("ltr", e.IsLeftToRight);
                    WriteNullableString(_w, "sst", e.SliceSizeTypeText);
                    WriteExpressionBase(e);
                    roles = new Dictionary<HdlAstNode, string>();
                    Role(roles, e.SliceSize, "slice");
                    // "items" is a single node here, not a list; on read it must be a
                    // concatenation.
                    Role(roles, e.Items, "items");
                    break;
                default:
                    // Any node kind without a branch above makes the whole file uncacheable
                    // instead of being dropped.
                    throw new UncacheableException($"unsupported node kind {node.Kind}");
            }

            // Written after the kind's own members, so "s", "lg" and "st" always sit near the end
            // of the object, before "c".
            WriteBase(node);

            _w.WriteStartArray("c");
            // Children are visited in their stored order, so the Reader's adders get them in the
            // same order and role lists come back in source order.
            foreach (var child in node.Children)
            {
                // A child with a role is written under it; the others only where this kind writes its literal
                // child list, and only if they are of a writable kind.
                if (roles is not null && roles.TryGetValue(child, out var childRole)) WriteNode(child, childRole);
                else if (allChildrenLiteral && IsWritableKind(child)) WriteNode(child, null);
            }
            _w.WriteEndArray();
            _w.WriteEndObject();
        }

        /// <summary>
        /// Writes the same three members for every node. ReadNode reads them before any other
        /// attachment and refuses language or status numbers that its enums do not define.
        /// </summary>
        public void WriteBase(HdlAstNode node)
        {
            WriteSpan("s", node.Span);
            _w.WriteNumber("lg", (int)node.Language);
            _w.WriteNumber("st", (int)node.Status);
        }

        /// <summary>
        /// Matching HdlExpressionAstNode accepts every expression subclass. An expression kind with
        /// no branch in WriteNode passes this check and then reaches the default branch, which
        /// makes the file uncacheable. Any literal child of a kind not listed here is left out
        /// without an error.
        /// </summary>
        private static bool IsWritableKind(HdlAstNode child) => child switch
        {
            HdlModuleNode or HdlInterfaceDeclarationNode or HdlPackageDeclarationNode or HdlPortNode
            or HdlParameterNode or HdlLocalparamNode or HdlNetDeclarationNode or HdlVariableDeclarationNode
            or HdlDataTypeReferenceNode or HdlTypeParameterDeclarationNode or HdlDefparamNode
            or HdlGenerateBlockNode or HdlGenerateForNode or HdlGenerateIfNode or HdlGenerateCaseNode
            or HdlGenerateCaseItemNode or HdlModuleInstantiationNode or HdlModuleInstanceNode
            or HdlPortConnectionNode or HdlModportDeclarationNode or HdlImportDeclarationNode
            or HdlTypedefDeclarationNode or HdlEnumDeclarationNode or HdlEnumLiteralNode
            or HdlStructDeclarationNode or HdlStructFieldNode or HdlExpressionAstNode => true,
            _ => false,
        };
    }

    /// <summary>
    /// The member must exist, since GetProperty throws KeyNotFoundException otherwise, and it must
    /// be a string or null. JSON null becomes the empty string, so a member that may hold null has
    /// to be read with NullableStr to keep null distinct from "".
    /// </summary>
    private static string Str(JsonElement e, string name) => e.GetProperty(name).GetString() ?? "";

    /// <summary>
    /// Unlike Str, this keeps JSON null as null; a number or other non-string still throws from
    /// GetString.
    /// </summary>
    private static string? NullableStr(JsonElement e, string name)
    {
        var v = e.GetProperty(name);
        return v.ValueKind == JsonValueKind.Null ? null : v.GetString();
    }

    /// <summary>
    /// Each entry must have at least three elements. A shorter one throws
    /// ArgumentOutOfRangeException from the list indexer, and Read catches it as an
    /// ArgumentException.
    /// </summary>
    private static List<HdlDesignUnitName> ReadUnits(JsonElement array)
    {
        var result = new List<HdlDesignUnitName>();
        foreach (var e in array.EnumerateArray())
        {
            var parts = e.EnumerateArray().ToList();
            result.Add(new HdlDesignUnitName(parts[0].GetString() ?? "", parts[1].GetInt32(), parts[2].GetInt32()));
        }
        return result;
    }

    /// <summary>
    /// A JSON null gives a null resolution. Otherwise the candidates are read in the order
    /// WriteResolution wrote them, and both enum values are cast from their ints.
    /// </summary>
    private static HdlIncludeResolution? ReadResolution(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Null) return null;
        var candidates = new List<HdlIncludeCandidate>();
        foreach (var c in e.GetProperty("c").EnumerateArray())
        {
            var parts = c.EnumerateArray().ToList();
            candidates.Add(new HdlIncludeCandidate((HdlIncludeCandidateSource)parts[0].GetInt32(),
                parts[1].GetString() ?? "", parts[2].GetString() ?? "",
                (HdlIncludeCandidateOutcome)parts[3].GetInt32(), parts[4].GetInt32()));
        }
        // The constructor takes the requested path, the including path, the directive line and the
        // candidates, matching the "rp", "ip", "dl" and "c" members.
        return new HdlIncludeResolution(Str(e, "rp"), Str(e, "ip"), e.GetProperty("dl").GetInt32(), candidates);
    }

    // ------------------------------------------------------------------ reading

    public static HdlStructuralRecord? Read(Stream stream)
    {
        // JsonDocument reads the whole stream into one document before any member is looked at.
        // That is what lets members be fetched by name in any order.
        try
        {
            // The document is disposed when Read returns; every value the record keeps is copied
            // out as a string, number or new node before then.
            using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = ReaderMaxDepth });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A missing or different "v" returns null directly, without throwing. A "v" that is
            // not a number throws from GetInt32 and is caught below.
            if (!root.TryGetProperty("v", out var version) || version.GetInt32() != FormatVersion) return null;

            // A record of another format version or with an unknown language is a cache miss, not a fault.
            var files = root.GetProperty("files").EnumerateArray().Select(f => f.GetString() ?? "").ToList();
            var normalizedPath = root.GetProperty("path").GetString() ?? "";
            // Casting an int to an enum accepts any number, so IsDefined does the refusing, for
            // example of a stored 99 that names no language member.
            var language = (RtlLanguage)root.GetProperty("lang").GetInt32();
            if (!Enum.IsDefined(language)) return null;
            var fingerprint = root.GetProperty("fp").GetString() ?? "";
            // Lookups by include path ignore case here. If two stored keys differ only in case,
            // the indexer keeps the later one.
            var includeFingerprints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in root.GetProperty("inc").EnumerateObject())
                includeFingerprints[pair.Name] = pair.Value.GetString() ?? "";

            var includes = new List<HdlIncludeRecord>();
            foreach (var e in root.GetProperty("incs").EnumerateArray())
            {
                // HdlIncludeRecord takes the resolution before the requesting path, the reverse of
                // the JSON member order; names, not positions, tie the two together.
                includes.Add(new HdlIncludeRecord(Str(e, "raw"), Str(e, "res"), e.GetProperty("ol").GetInt32(),
                    Str(e, "fp"), ReadResolution(e.GetProperty("rs")), NullableStr(e, "req")));
            }

            var unresolved = new List<HdlUnresolvedIncludeRecord>();
            foreach (var e in root.GetProperty("unres").EnumerateArray())
            {
                unresolved.Add(new HdlUnresolvedIncludeRecord(Str(e, "raw"), e.GetProperty("ol").GetInt32(), Str(e, "rsn"),
                    NullableStr(e, "req"), ReadResolution(e.GetProperty("rs")), e.GetProperty("el").GetInt32()));
            }

            var instances = new List<HdlIncludeInstance>();
            foreach (var e in root.GetProperty("inst").EnumerateArray())
            {
                // Positional fields, in the order Write emitted them: resolved path, requesting
                // path, requesting line, first and last expanded line, text length.
                var fields = e.EnumerateArray().ToList();
                instances.Add(new HdlIncludeInstance(fields[0].GetString() ?? "", fields[1].GetString() ?? "",
                    fields[2].GetInt32(), fields[3].GetInt32(), fields[4].GetInt32(), fields[5].GetInt32()));
            }

            var protectedRegionCount = root.GetProperty("prot").GetInt32();
            var hasModuleSyntax = root.GetProperty("hm").GetBoolean();
            var primitives = ReadUnits(root.GetProperty("prim"));
            var checkers = ReadUnits(root.GetProperty("chk"));
            var programs = ReadUnits(root.GetProperty("prog"));

            // The root must decode to a source-file node. Any other kind becomes an
            // InvalidDataException, which the catch below treats as a malformed record.
            var tree = new Reader(files).ReadNode(root.GetProperty("ast")) as HdlSourceFileNode
                ?? throw new InvalidDataException("root is not a source file node");

            // FromDisk marks the record as read back rather than built from source.
            return new HdlStructuralRecord(normalizedPath, language, fingerprint, includeFingerprints, includes,
                unresolved, instances, protectedRegionCount, hasModuleSyntax, primitives, checkers, programs,
                new HdlAstResult(tree)) { FromDisk = true };
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or InvalidCastException
            or KeyNotFoundException or ArgumentException or IndexOutOfRangeException or InvalidOperationException
            or FormatException or OverflowException or NullReferenceException)
        {
            // A malformed record: a member missing or of the wrong type, an unknown node kind, a child whose
            // role its parent does not take, a span outside the file table, or an unknown language mode or
            // status. The file is rebuilt from its source instead. Other exceptions are not caught.
            return null;
        }
    }

    /// <summary>
    /// Depth-first decoder. Each child is attached to its parent through the setter its role names.
    /// </summary>
    private sealed class Reader
    {
        /// <summary>
        /// The table from "files"; spans refer to entries by index.
        /// </summary>
        private readonly List<string> _files;

        public Reader(List<string> files) => _files = files;

        private HdlAstSourceSpan ReadSpan(JsonElement e)
        {
            // This is the reverse of WriteSpan. Field 0 is looked up in the file table; an id past
            // its end throws ArgumentOutOfRangeException, which Read catches as an
            // ArgumentException. Bit 1 of field 7 is the macro flag and bit 2 the include flag, so
            // a stored 2 gives false, then true.
            var fields = e.EnumerateArray().ToList();
            var flags = fields[7].GetInt32();
            return new HdlAstSourceSpan(_files[fields[0].GetInt32()], fields[1].GetInt32(), fields[2].GetInt32(),
                fields[3].GetInt32(), fields[4].GetInt32(), fields[5].GetInt32(), fields[6].GetInt32(),
                (flags & 1) != 0, (flags & 2) != 0);
        }

        private void ReadExpressionBase(JsonElement e, HdlExpressionAstNode node)
        {
            // Runs only for expression nodes and fills the four members WriteExpressionBase wrote.
            node.OperatorText = Str(e, "ot");
            node.RawText = Str(e, "rw");
            node.IsConstantExpression = e.GetProperty("ic").GetBoolean();
            node.RequiresConstant = e.GetProperty("rc").GetBoolean();
        }

        /// <summary>
        /// Expr, Range and As check that a decoded child has the kind its role needs. A mismatch
        /// throws InvalidDataException, so the record is refused instead of a wrong node being
        /// attached.
        /// </summary>
        private static HdlExpressionAstNode Expr(HdlAstNode? n) => n as HdlExpressionAstNode
            ?? throw new InvalidDataException("expression expected");

        private static HdlRangeExpressionNode Range(HdlAstNode? n) => n as HdlRangeExpressionNode
            ?? throw new InvalidDataException("range expected");

        private static T As<T>(HdlAstNode? n) where T : HdlAstNode
            => n as T ?? throw new InvalidDataException(typeof(T).Name + " expected");

        public HdlAstNode ReadNode(JsonElement e)
        {
            // The kind tag must be present and a string; a missing "k" throws
            // KeyNotFoundException.
            var kind = Str(e, "k");
            // Only the kind and the scalars the constructors take are set here; sub-nodes are
            // attached later from "c". Tags are case-sensitive, so "c" and "cc" are different
            // kinds, and an unknown tag throws.
            HdlAstNode node = kind switch
            {
                "F" => new HdlSourceFileNode(Str(e, "path")),
                "M" => new HdlModuleNode(Str(e, "n"))
                {
                    HeaderSpan = ReadSpan(e.GetProperty("hs")),
                    HasCompletePortList = e.GetProperty("cpl").GetBoolean(),
                    HasGatePrimitiveDrivers = e.GetProperty("gpd").GetBoolean()
                },
                "IF" => new HdlInterfaceDeclarationNode(Str(e, "n")),
                "PK" => new HdlPackageDeclarationNode(Str(e, "n")),
                "P" => new HdlPortNode(Str(e, "n"), Str(e, "d"), Str(e, "tt"), Str(e, "rt"), e.GetProperty("ansi").GetBoolean())
                {
                    UnpackedDimensionText = Str(e, "udt"),
                    DefaultValueText = Str(e, "dvt")
                },
                "PR" => new HdlParameterNode(Str(e, "n"), Str(e, "vt"), Str(e, "rt")),
                "LP" => new HdlLocalparamNode(Str(e, "n"), Str(e, "vt"), Str(e, "rt")),
                "N" => new HdlNetDeclarationNode(Str(e, "dk"), Str(e, "n"), Str(e, "rt"))
                {
                    UnpackedDimensionText = Str(e, "udt")
                },
                "V" => new HdlVariableDeclarationNode(Str(e, "dk"), Str(e, "n"), Str(e, "rt"))
                {
                    UnpackedDimensionText = Str(e, "udt")
                },
                "DR" => new HdlDataTypeReferenceNode(Str(e, "tn"), Str(e, "n"))
                {
                    UnpackedDimensionText = Str(e, "udt")
                },
                "TP" => new HdlTypeParameterDeclarationNode(Str(e, "n"), Str(e, "dt"), e.GetProperty("lp").GetBoolean()),
                "DP" => new HdlDefparamNode(),
                "GB" => new HdlGenerateBlockNode(),
                "GF" => new HdlGenerateForNode(Str(e, "gv"), Str(e, "cmp"), Str(e, "step"), NullableStr(e, "lbl")),
                "GI" => new HdlGenerateIfNode(NullableStr(e, "tl"), NullableStr(e, "el")),
                "GC" => new HdlGenerateCaseNode { CaseKeyword = Str(e, "kw") },
                "GCI" => new HdlGenerateCaseItemNode(e.GetProperty("def").GetBoolean(), NullableStr(e, "lbl")),
                "MI" => new HdlModuleInstantiationNode(Str(e, "mt"), Str(e, "pot"))
                {
                    HasWildcardConnection = e.GetProperty("wc").GetBoolean(),
                    HasCompleteConnectionList = e.GetProperty("ccl").GetBoolean(),
                    TypeNameLine = e.GetProperty("tl").GetInt32(),
                    TypeNameColumn = e.GetProperty("tc").GetInt32()
                },
                "IN" => new HdlModuleInstanceNode(Str(e, "n")),
                "PC" => new HdlPortConnectionNode(NullableStr(e, "fn"), Str(e, "at")),
                "MP" => new HdlModportDeclarationNode(Str(e, "n"),
                    e.GetProperty("e").EnumerateArray().Select(x =>
                    {
                        // Each entry must be an array of at least two elements; a shorter one
                        // throws and is caught by Read.
                        var pair = x.EnumerateArray().ToList();
                        return (pair[0].GetString() ?? "", pair[1].GetString() ?? "");
                    }).ToList()),
                "IM" => new HdlImportDeclarationNode(e.GetProperty("im").EnumerateArray().Select(x =>
                {
                    var pair = x.EnumerateArray().ToList();
                    return (pair[0].GetString() ?? "", pair[1].GetString() ?? "");
                }).ToList()),
                "TD" => new HdlTypedefDeclarationNode(Str(e, "n"), Str(e, "ut"), Str(e, "rt")),
                "EN" => new HdlEnumDeclarationNode(Str(e, "n"), e.GetProperty("td").GetBoolean(), Str(e, "bt")),
                "EL" => new HdlEnumLiteralNode(Str(e, "n"), Str(e, "vt")),
                "ST" => new HdlStructDeclarationNode(Str(e, "n"), e.GetProperty("td").GetBoolean(), e.GetProperty("pk").GetBoolean()),
                "SF" => new HdlStructFieldNode(Str(e, "tt"), Str(e, "rt"), Str(e, "n")),
                "l" => new HdlLiteralExpressionNode(Str(e, "lk")),
                "i" => new HdlIdentifierExpressionNode(Str(e, "n")),
                "ei" => new HdlEscapedIdentifierExpressionNode(Str(e, "n")),
                "fc" => new HdlFunctionCallExpressionNode(Str(e, "n")),
                "sf" => new HdlSystemFunctionCallExpressionNode(Str(e, "n")),
                "u" => new HdlUnaryExpressionNode(),
                "b" => new HdlBinaryExpressionNode(),
                "c" => new HdlConditionalExpressionNode(),
                "cc" => new HdlConcatenationExpressionNode(),
                "ape" => new HdlAssignmentPatternEntryNode { KeyText = NullableStr(e, "kt"), KeyKind = (HdlAssignmentPatternKeyKind)e.GetProperty("kk").GetInt32() },
                "ap" => new HdlAssignmentPatternNode { TypeName = NullableStr(e, "tn") },
                "r" => new HdlReplicationExpressionNode(),
                "bs" => new HdlBitSelectExpressionNode(),
                "ma" => new HdlMemberAccessExpressionNode(Str(e, "mn")),
                "ps" => new HdlPartSelectExpressionNode(),
                "ips" => new HdlIndexedPartSelectExpressionNode(e.GetProperty("plus").GetBoolean()),
                "pa" => new HdlParenthesizedExpressionNode(),
                "rg" => new HdlRangeExpressionNode(e.GetProperty("ix").GetBoolean(), Str(e, "iot")),
                "e" => new HdlEmptyExpressionNode(),
                "un" => new HdlUnknownExpressionNode(),
                "er" => new HdlErrorExpressionNode(),
                "ca" => new HdlCastExpressionNode { TypeName = NullableStr(e, "tn"), SigningKeyword = NullableStr(e, "sk") },
                "sc" => new HdlStreamingConcatenationExpressionNode { IsLeftToRight = e.GetProperty("ltr").GetBoolean(), SliceSizeTypeText = NullableStr(e, "sst") },
                _ => throw new InvalidDataException($"unknown node tag '{kind}'"),
            };

            // Span, language and status are set on every kind right after construction, before any
            // child is attached.
            node.Span = ReadSpan(e.GetProperty("s"));
            node.Language = (HdlLanguageMode)e.GetProperty("lg").GetInt32();
            node.Status = (HdlAstNodeStatus)e.GetProperty("st").GetInt32();

            // A language mode or status number outside its enum marks the record as corrupt rather than being
            // handed on to the consumers keyed on it.
            if (!Enum.IsDefined(node.Language) || !Enum.IsDefined(node.Status))
                throw new JsonException("A record node carries an unknown language mode or status.");

            if (node is HdlExpressionAstNode exprNode) ReadExpressionBase(e, exprNode);

            // A defparam's assignments are written inline rather than as a child list.
            if (node is HdlDefparamNode defparamNode)
            {
                // Each assignment rebuilds its path segments, target text, line and column. Its
                // value, if not null, is decoded in place and must be an expression.
                foreach (var assignment in e.GetProperty("as").EnumerateArray())
                {
                    var pathSegments = assignment.GetProperty("ps").EnumerateArray().Select(s => s.GetString() ?? "").ToList();
                    var value = assignment.GetProperty("v");
                    var valueExpression = value.ValueKind == JsonValueKind.Null ? null : Expr(ReadNode(value));
                    defparamNode.AddAssignment(new HdlDefparamAssignment(pathSegments, Str(assignment, "tt"),
                        valueExpression, assignment.GetProperty("l").GetInt32(), assignment.GetProperty("c").GetInt32()));
                }
                // This returns before the child loop. The writer emits no "c" for a defparam, so
                // looking it up would throw.
                return node;
            }

            // An instantiation's parameter overrides are matched, in order, with their names, raw texts and
            // type flags.
            var overrideNames = (List<string?>?)null;
            // The override arrays are read only for instantiations; for every other kind they stay
            // null, and Attach never uses them because only an instantiation takes "ov".
            var overrideRaw = (List<string>?)null;
            var overrideIsType = (List<bool>?)null;
            if (node is HdlModuleInstantiationNode)
            {
                overrideNames = e.GetProperty("pn").EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Null ? null : x.GetString()).ToList();
                overrideRaw = e.GetProperty("prt").EnumerateArray().Select(x => x.GetString() ?? "").ToList();
                overrideIsType = e.GetProperty("pit").EnumerateArray().Select(x => x.GetBoolean()).ToList();
            }
            // Counts the "ov" children seen so far under this node. It is passed by reference so
            // that each Attach call advances it.
            var overrideIndex = 0;

            // Children are read and attached one at a time, in stored order, so each child's whole
            // subtree is built before its next sibling is read.
            foreach (var child in e.GetProperty("c").EnumerateArray())
            {
                // A missing "r" becomes the empty role, which Attach treats as the literal child
                // list.
                var role = child.TryGetProperty("r", out var r) ? r.GetString() ?? "" : "";
                Attach(node, role, ReadNode(child), ref overrideIndex, overrideNames, overrideRaw, overrideIsType);
            }

            return node;
        }

        /// <summary>
        /// Places one decoded child under its parent by role. An empty role goes to AddChild; a
        /// known role goes to its setter or adder after the child's type is checked; any other role
        /// falls through to the throw at the end.
        /// </summary>
        private static void Attach(HdlAstNode parent, string role, HdlAstNode child, ref int overrideIndex, List<string?>? overrideNames, List<string>? overrideRaw, List<bool>? overrideIsType)
        {
            if (role.Length == 0)
            {
                // A child without a role belongs to its parent's literal child list.
                parent.AddChild(child);
                return;
            }

            // Ports are checked before the main switch. A port with an unknown role falls through
            // it, matches no case there, and reaches the throw.
            if (parent is HdlPortNode p)
            {
                switch (role)
                {
                    case "range": p.SetRangeExpression(Range(child)); return;
                    case "pd": p.AddPackedDimension(Range(child)); return;
                    case "ud": p.AddUnpackedDimension(Range(child)); return;
                    case "val": p.SetValueExpression(Expr(child)); return;
                }
            }

            switch (parent)
            {
                case HdlParameterNode pr:
                    switch (role)
                    {
                        case "val": pr.SetValueExpression(Expr(child)); return;
                        case "range": pr.SetRangeExpression(Range(child)); return;
                    }
                    break;
                // A guarded case matches only its one role; a localparam child with any other role
                // falls to the throw.
                case HdlLocalparamNode lp when role == "val":
                    lp.SetValueExpression(Expr(child));
                    return;
                case HdlNetDeclarationNode n:
                    switch (role)
                    {
                        case "range": n.SetRangeExpression(Range(child)); return;
                        case "val": n.SetValueExpression(Expr(child)); return;
                        case "ud": n.SetUnpackedDimensionExpression(Range(child)); return;
                    }
                    break;
                case HdlVariableDeclarationNode v:
                    switch (role)
                    {
                        case "range": v.SetRangeExpression(Range(child)); return;
                        case "val": v.SetValueExpression(Expr(child)); return;
                        case "ud": v.SetUnpackedDimensionExpression(Range(child)); return;
                    }
                    break;
                case HdlDataTypeReferenceNode d:
                    switch (role)
                    {
                        case "ud": d.SetUnpackedDimensionExpression(Range(child)); return;
                        case "val": d.SetValueExpression(Expr(child)); return;
                    }
                    break;
                case HdlTypedefDeclarationNode t when role == "range":
                    t.SetRangeExpression(Range(child));
                    return;
                case HdlEnumLiteralNode el when role == "val":
                    el.SetValueExpression(Expr(child));
                    return;
                case HdlPortConnectionNode pc when role == "expr":
                    pc.SetExpression(Expr(child));
                    return;
                case HdlModuleInstantiationNode mi:
                    switch (role)
                    {
                        case "ov":
                            // The override arrays pair up with "ov" children by position. With
                            // "pn" holding two names and three "ov" children, the first two go
                            // through AddParameterOverride with names 0 and 1 and their raw texts
                            // and type flags; the third, with no entry left, goes through
                            // AddParameterOverrideExpression.
                            var index = overrideIndex++;
                            if (overrideNames is not null && index < overrideNames.Count)
                            {
                                mi.AddParameterOverride(overrideNames[index]!, Expr(child), overrideRaw![index],
                                    overrideIsType![index]);
                                return;
                            }
                            mi.AddParameterOverrideExpression(Expr(child));
                            return;
                        case "ar": mi.SetArrayRange(Range(child)); return;
                    }
                    break;
                case HdlGenerateBlockNode g:
                    switch (role)
                    {
                        // "decl" accepts any node kind; only "inst", "for", "if" and "case" are
                        // type-checked.
                        case "decl": g.AddDeclaration(child); return;
                        case "inst": g.AddInstantiation(As<HdlModuleInstantiationNode>(child)); return;
                        case "for": g.AddNestedForLoop(As<HdlGenerateForNode>(child)); return;
                        case "if": g.AddNestedConditional(As<HdlGenerateIfNode>(child)); return;
                        case "case": g.AddNestedCase(As<HdlGenerateCaseNode>(child)); return;
                    }
                    break;
                case HdlGenerateForNode g:
                    switch (role)
                    {
                        case "init": g.SetInitValue(Expr(child)); return;
                        case "bound": g.SetBoundValue(Expr(child)); return;
                        case "stepv": g.SetStepValue(Expr(child)); return;
                        case "inst": g.AddInstantiation(As<HdlModuleInstantiationNode>(child)); return;
                        case "decl": g.AddDeclaration(child); return;
                        case "dp": g.AddDefparam(As<HdlDefparamNode>(child)); return;
                        case "for": g.AddNestedForLoop(As<HdlGenerateForNode>(child)); return;
                        case "if": g.AddNestedConditional(As<HdlGenerateIfNode>(child)); return;
                        case "case": g.AddNestedCase(As<HdlGenerateCaseNode>(child)); return;
                    }
                    break;
                case HdlGenerateIfNode g:
                    switch (role)
                    {
                        case "cond": g.SetCondition(Expr(child)); return;
                        case "tinst": g.AddThenInstantiation(As<HdlModuleInstantiationNode>(child)); return;
                        case "einst": g.AddElseInstantiation(As<HdlModuleInstantiationNode>(child)); return;
                        // Then and else declarations, like "decl" in the other generate kinds,
                        // take a child of any kind.
                        case "tdecl": g.AddThenDeclaration(child); return;
                        case "edecl": g.AddElseDeclaration(child); return;
                        case "tdp": g.AddThenDefparam(As<HdlDefparamNode>(child)); return;
                        case "edp": g.AddElseDefparam(As<HdlDefparamNode>(child)); return;
                        case "tfor": g.AddThenNestedForLoop(As<HdlGenerateForNode>(child)); return;
                        case "tif": g.AddThenNestedConditional(As<HdlGenerateIfNode>(child)); return;
                        case "tcase": g.AddThenNestedCase(As<HdlGenerateCaseNode>(child)); return;
                        case "efor": g.AddElseNestedForLoop(As<HdlGenerateForNode>(child)); return;
                        case "eif": g.AddElseNestedConditional(As<HdlGenerateIfNode>(child)); return;
                        case "ecase": g.AddElseNestedCase(As<HdlGenerateCaseNode>(child)); return;
                    }
                    break;
                case HdlGenerateCaseNode g:
                    switch (role)
                    {
                        case "expr": g.SetCaseExpression(Expr(child)); return;
                        case "item": g.AddItem(As<HdlGenerateCaseItemNode>(child)); return;
                    }
                    break;
                case HdlGenerateCaseItemNode g:
                    switch (role)
                    {
                        case "label": g.AddLabel(Expr(child)); return;
                        case "inst": g.AddInstantiation(As<HdlModuleInstantiationNode>(child)); return;
                        case "decl": g.AddDeclaration(child); return;
                        case "dp": g.AddDefparam(As<HdlDefparamNode>(child)); return;
                        case "for": g.AddNestedForLoop(As<HdlGenerateForNode>(child)); return;
                        case "if": g.AddNestedConditional(As<HdlGenerateIfNode>(child)); return;
                        case "case": g.AddNestedCase(As<HdlGenerateCaseNode>(child)); return;
                    }
                    break;
                case HdlUnaryExpressionNode u when role == "op":
                    u.SetOperand(Expr(child));
                    return;
                case HdlBinaryExpressionNode b:
                    switch (role)
                    {
                        case "l": b.SetLeft(Expr(child)); return;
                        case "r": b.SetRight(Expr(child)); return;
                    }
                    break;
                case HdlConditionalExpressionNode c:
                    switch (role)
                    {
                        case "cond": c.SetCondition(Expr(child)); return;
                        case "t": c.SetTrue(Expr(child)); return;
                        case "f": c.SetFalse(Expr(child)); return;
                    }
                    break;
                case HdlAssignmentPatternEntryNode a when role == "val":
                    a.SetValue(Expr(child));
                    return;
                case HdlReplicationExpressionNode r:
                    switch (role)
                    {
                        case "cnt": r.SetCount(Expr(child)); return;
                        // A replication body must be a concatenation, matching the only shape the
                        // writer stores under "body".
                        case "body": r.SetBody(As<HdlConcatenationExpressionNode>(child)); return;
                    }
                    break;
                case HdlBitSelectExpressionNode bs:
                    switch (role)
                    {
                        case "tgt": bs.SetTarget(Expr(child)); return;
                        case "idx": bs.SetIndex(Expr(child)); return;
                    }
                    break;
                case HdlMemberAccessExpressionNode ma when role == "tgt":
                    ma.SetTarget(Expr(child));
                    return;
                case HdlPartSelectExpressionNode ps:
                    switch (role)
                    {
                        case "tgt": ps.SetTarget(Expr(child)); return;
                        case "msb": ps.SetMsb(Expr(child)); return;
                        case "lsb": ps.SetLsb(Expr(child)); return;
                    }
                    break;
                case HdlIndexedPartSelectExpressionNode ips:
                    switch (role)
                    {
                        case "tgt": ips.SetTarget(Expr(child)); return;
                        case "base": ips.SetBase(Expr(child)); return;
                        case "w": ips.SetWidth(Expr(child)); return;
                    }
                    break;
                case HdlParenthesizedExpressionNode pa when role == "in":
                    pa.SetInner(Expr(child));
                    return;
                case HdlRangeExpressionNode rg:
                    switch (role)
                    {
                        case "msb": rg.SetMsb(Expr(child)); return;
                        case "lsb": rg.SetLsb(Expr(child)); return;
                    }
                    break;
                case HdlCastExpressionNode ca:
                    switch (role)
                    {
                        case "size": ca.SetSizeExpr(Expr(child)); return;
                        case "op": ca.SetOperand(Expr(child)); return;
                    }
                    break;
                case HdlStreamingConcatenationExpressionNode sc:
                    switch (role)
                    {
                        case "slice": sc.SetSliceSize(Expr(child)); return;
                        // The streaming items child must be a concatenation; a slice size may be
                        // any expression.
                        case "items": sc.SetItems(As<HdlConcatenationExpressionNode>(child)); return;
                    }
                    break;
            }

            // A role this parent kind does not take: the record is corrupt.
            throw new InvalidDataException($"role '{role}' is not valid under {parent.Kind}");
        }
    }
}
