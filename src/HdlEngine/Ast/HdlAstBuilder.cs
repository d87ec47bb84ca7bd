/*
 * Turns the parser's output for one source file into a tree of AST nodes whose positions point
 * back at the original files. Build walks modules, then packages, then interfaces. Each Build*
 * helper creates one node kind, copies fields from its syntax object, maps preprocessed line and
 * column to original coordinates through the source map, and attaches grammar production data with
 * ApplyGrammarLink. Expressions and statements are built recursively; an expression's status is
 * the worst of its operands' statuses, and its constant flag is derived from them. Generate bodies
 * share PopulateGenerateBody, which takes delegates so one walk can fill regions, loops, case
 * items and both if branches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Grammar;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Ast
{
    /// <summary>
    /// Builds an <see cref="HdlAstNode"/> tree from a <see cref="ParseResult"/>. Every node here is a
    /// projection of the already-final parse; this builder never mutates the parse tree or any
    /// symbol table.
    /// </summary>
    /// <remarks>
    /// Covers modules, packages and interfaces with their ports, declarations, typedefs, enums,
    /// structs, imports, modports, continuous assignments, procedural blocks with their statement
    /// subtrees, module instantiations, task/function declarations, generate regions and defparams.
    /// Source positions are mapped back to original file coordinates through <see cref="HdlSourceMap"/>.
    /// </remarks>
    internal static class HdlAstBuilder
    {
        /// <summary>
        /// Entry point. Returns a result holding the file node with every top-level unit as a
        /// child. Checker instantiations from bind directives are kept in a side dictionary on the
        /// result and are not added to the tree. The file node starts as Partial and nothing here
        /// raises it. Cancellation is checked once before each top-level unit, so one large module
        /// is built without interruption; a cancelled token ends the call with the usual
        /// OperationCanceledException.
        /// </summary>
        public static HdlAstResult Build(ParseResult parse, LexResult lex, HdlSourceMap sourceMap, string filePath, HdlLanguageMode language, System.Threading.CancellationToken cancellationToken = default)
        {
            // A null path becomes the empty string, so every span built below has a non-null
            // fallback path when the source map carries no original file.
            string path = filePath ?? "";
            // langKey selects the grammar tables in ApplyGrammarLink. Any language mode other than
            // SystemVerilog is looked up as "verilog".
            string langKey = language == HdlLanguageMode.SystemVerilog ? "systemverilog" : "verilog";
            HdlSourceFileNode file = new HdlSourceFileNode(path) { Language = language, Status = HdlAstNodeStatus.Partial };
            ApplyGrammarLink(file, HdlAstNodeKind.SourceFile, langKey);

            int maxLine = 1;
            foreach (ModuleDeclarationSyntax module in parse.Modules) maxLine = System.Math.Max(maxLine, System.Math.Max(module.Line, module.EndLine));
            foreach (PackageDeclarationSyntax package in parse.Packages) maxLine = System.Math.Max(maxLine, System.Math.Max(package.Line, package.EndLine));
            foreach (InterfaceDeclarationSyntax iface in parse.Interfaces) maxLine = System.Math.Max(maxLine, System.Math.Max(iface.Line, iface.EndLine));
            // The file end offset is the last token's EndOffset, or 0 when the lexer produced no
            // tokens. Only the file span gets a real end offset; every other span in this builder
            // passes 0.
            int fileEndOffset = lex.Tokens.Count > 0 ? lex.Tokens[lex.Tokens.Count - 1].EndOffset : 0;
            file.Span = MakeSpanFromRange(sourceMap, path, 1, 1, maxLine, 0, fileEndOffset);

            // Children are grouped by kind: all modules, then all packages, then all interfaces.
            // They are not interleaved by source position, so a consumer that needs source order
            // must sort by span.
            foreach (ModuleDeclarationSyntax module in parse.Modules)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each unit builder returns a finished subtree, which is attached here in the
                // order the parser listed the units.
                file.AddChild(BuildModule(module, sourceMap, path, language, langKey));
            }
            foreach (PackageDeclarationSyntax package in parse.Packages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                file.AddChild(BuildPackage(package, sourceMap, path, language, langKey));
            }
            foreach (InterfaceDeclarationSyntax iface in parse.Interfaces)
            {
                cancellationToken.ThrowIfCancellationRequested();
                file.AddChild(BuildInterface(iface, sourceMap, path, language, langKey));
            }

            // The result is created only after the whole tree exists, because the bind entries
            // below are stored on the result and not on the file node.
            HdlAstResult result = new HdlAstResult(file);
            // Binds without a checker instantiation are skipped and leave no trace in the result.
            // The rest are keyed by their own bind syntax object and built with the same
            // BuildInstantiation used for instances inside modules.
            foreach (BindDirectiveSyntax bind in parse.Binds)
            {
                if (bind.CheckerInstantiation != null)
                    result.BindCheckerInstantiations[bind] = BuildInstantiation(bind.CheckerInstantiation, sourceMap, path, language, langKey);
            }
            return result;
        }

        /// <summary>
        /// Copies the matching grammar rule's identity and Safe rule ids onto <paramref name="node"/>.
        /// Missing mapping is allowed - the node keeps
        /// <see cref="HdlAstNode.GrammarProductionName"/> == null.
        /// </summary>
        private static void ApplyGrammarLink(HdlAstNode node, HdlAstNodeKind kind, string langKey, string keywordText = null)
        {
            // The lookup uses the AST kind, the language key and an optional keyword. Always
            // blocks pass their keyword text, so `always_ff` and plain `always` can resolve to
            // different productions. When the lookup returns null, the node keeps no production
            // name and no rule ids.
            string prodName = HdlGrammarParserBridge.TryGetProductionNameForAstKind(kind, langKey, keywordText);
            if (prodName == null) return;
            node.GrammarProductionName = prodName;
            // A production name can resolve without a production object. In that case the name is
            // set but RelatedRuleIds stays untouched. AddRange appends, so linking the same node
            // twice would add its rule ids twice.
            HdlGrammarProduction prod = HdlGrammarParserBridge.TryGetProduction(langKey, prodName);
            if (prod != null) node.RelatedRuleIds.AddRange(prod.SafeRuleIds);
        }

        /// <summary>
        /// Maps a single 1-based <paramref name="line"/> of preprocessed content plus its 1-based
        /// <paramref name="column"/> back to an HdlAstSourceSpan with one resolved original line.
        /// </summary>
        private static HdlAstSourceSpan MakeSpan(HdlSourceMap sourceMap, string fallbackPath, int line, int column)
        {
            // The start and end are the same point and the end offset is 0, so the span marks
            // where a construct begins, not how far it reaches. Extents carry the reach where one
            // is known.
            return MakeSpanFromRange(sourceMap, fallbackPath, line, column, line, column, 0);
        }

        /// <summary>
        /// Builds the start-to-end range of a construct in original coordinates. Unlike a span, an
        /// extent holds no path and no include flag. A non-positive start or end line means the
        /// parser recorded no position, and the result is None.
        /// </summary>
        private static HdlAstSourceExtent MakeExtent(HdlSourceMap sourceMap, int startLine, int startColumn, int endLine, int endColumn)
        {
            if (startLine <= 0 || endLine <= 0) return HdlAstSourceExtent.None;
            HdlPreprocessedLineMapping startMap = sourceMap.Resolve(startLine);
            HdlPreprocessedLineMapping endMap = sourceMap.Resolve(endLine);
            // Each end has its own mapping, so one column can be zeroed as unreliable while the
            // other is kept.
            int outStartCol = startMap.ColumnsReliable ? startColumn : 0;
            int outEndCol = endMap.ColumnsReliable ? endColumn : 0;
            // If the mapped end line comes before the mapped start line, the extent is dropped
            // instead of being reported backwards. Only lines are compared; on a single line the
            // columns are accepted as given.
            if (endMap.OriginalLine < startMap.OriginalLine) return HdlAstSourceExtent.None;
            return new HdlAstSourceExtent(startMap.OriginalLine, outStartCol, endMap.OriginalLine, outEndCol);
        }

        /// <summary>
        /// Maps a preprocessed (start line, start column) .. (end line, end column) range back to an
        /// HdlAstSourceSpan. An <paramref name="endLine"/> of 0 or less falls back to startLine. The
        /// path falls back to <paramref name="fallbackPath"/> when the mapping carries no original
        /// file path, and columns are zeroed where the mapping marks them unreliable.
        /// </summary>
        private static HdlAstSourceSpan MakeSpanFromRange(HdlSourceMap sourceMap, string fallbackPath, int startLine, int startColumn, int endLine, int endColumn, int endOffset)
        {
            // Start and end are resolved on their own, so a range can begin in an included file
            // and end in the main file. The include flag below is set if either end came from an
            // include.
            HdlPreprocessedLineMapping startMap = sourceMap.Resolve(startLine);
            HdlPreprocessedLineMapping endMap = sourceMap.Resolve(endLine <= 0 ? startLine : endLine);
            // Only the start mapping decides the path. An empty OriginalFilePath means the mapping
            // carries no file name, and the caller's path is used instead.
            string path = startMap.OriginalFilePath.Length > 0 ? startMap.OriginalFilePath : fallbackPath;
            int startCol = startMap.ColumnsReliable ? startColumn : 0;
            int endCol = endMap.ColumnsReliable ? endColumn : 0;
            // After the end column come a literal 0 and endOffset. The first flag is set when the
            // start mapping's columns are unreliable, which is the same case in which startCol was
            // zeroed. The second flag is set when either end comes from an include.
            return new HdlAstSourceSpan(path, startMap.OriginalLine, startCol, endMap.OriginalLine, endCol, 0, endOffset, !startMap.ColumnsReliable, startMap.IsFromInclude || endMap.IsFromInclude);
        }

        /// <summary>
        /// The module span runs from the header position to EndLine, or stays on the header line
        /// when EndLine is unset, with end column 0. HeaderSpan is a separate point at the header.
        /// Children are added grouped by kind in a fixed order: ports, stub ports, declarations,
        /// typedefs, enums, structs, imports, continuous assignments, procedural blocks,
        /// instantiations, tasks and functions, generate regions, then defparams. They are not
        /// interleaved by source position.
        /// </summary>
        private static HdlModuleNode BuildModule(ModuleDeclarationSyntax module, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            HdlModuleNode node = new HdlModuleNode(module.Name)
            {
                Language = language,
                Status = HdlAstNodeStatus.Partial,
                Notes = "Body coverage matches what HdlParser currently captures - not a full semantic model.",
                Span = MakeSpanFromRange(sourceMap, path, module.Line, module.Column, module.EndLine > 0 ? module.EndLine : module.Line, 0, 0)
            };
            node.HeaderSpan = MakeSpan(sourceMap, path, module.Line, module.Column);
            node.HasCompletePortList = module.HasCompletePortList;
            // Gate primitives produce no child nodes. The node only records whether the module has
            // at least one.
            node.HasGatePrimitiveDrivers = module.GatePrimitives.Count > 0;
            ApplyGrammarLink(node, HdlAstNodeKind.ModuleDeclaration, langKey);

            // Body-declared and ANSI ports come first, so the stub loop below can find real ports
            // by name before it adds any stubs.
            foreach (PortDeclarationSyntax port in module.Ports)
                node.AddChild(BuildPort(port, sourceMap, path, language, langKey));

            // A non-ANSI header port with no matching body `input`/`output`/`inout` declaration
            // in this module's Ports list gets a direction-less stub port node.
            HashSet<string> declaredPortNames = new HashSet<string>(module.Ports.Select(p => p.Name), System.StringComparer.Ordinal);
            // Names are compared with Ordinal, so a match is case-sensitive. A header name `CLK`
            // and a body declaration `clk` therefore still produce a stub for `CLK`.
            foreach ((string name, int nameLine, int nameCol) in module.PortNames)
            {
                if (!declaredPortNames.Contains(name))
                {
                    // The stub has direction "unknown" and empty type and range text, and is
                    // marked non-ANSI. Its span is a point at the name's position in the header.
                    HdlPortNode stub = new HdlPortNode(name, "unknown", "", "", isAnsiStyle: false)
                    {
                        Language = language,
                        Status = HdlAstNodeStatus.Partial,
                        Notes = "Non-ANSI header port with no matching body direction declaration found.",
                        Span = MakeSpan(sourceMap, path, nameLine, nameCol)
                    };
                    ApplyGrammarLink(stub, HdlAstNodeKind.PortDeclaration, langKey);
                    node.AddChild(stub);
                }
            }

            // Each declaration becomes one node. BuildDeclarationNode chooses among type
            // parameter, type reference, parameter, net, variable or unknown.
            foreach (DeclarationSyntax decl in module.Declarations)
                node.AddChild(BuildDeclarationNode(decl, sourceMap, path, language, langKey));

            foreach (TypedefDeclarationSyntax td in module.Typedefs)
                node.AddChild(BuildTypedef(td, sourceMap, path, language, langKey));
            foreach (EnumDeclarationSyntax ed in module.Enums)
                node.AddChild(BuildEnum(ed, sourceMap, path, language, langKey));
            foreach (StructDeclarationSyntax sd in module.Structs)
                node.AddChild(BuildStruct(sd, sourceMap, path, language, langKey));
            foreach (ImportDeclarationSyntax id in module.Imports)
                node.AddChild(BuildImport(id, sourceMap, path, language, langKey));

            // Continuous assignments keep both their raw text and their parsed expressions. See
            // BuildContinuousAssignment for the case where the right side did not parse.
            foreach (AssignmentSyntax asn in module.Assignments)
                node.AddChild(BuildContinuousAssignment(asn, sourceMap, path, language, langKey));

            foreach (ProceduralBlockSyntax pb in module.ProceduralBlocks)
                node.AddChild(BuildProceduralBlock(pb, sourceMap, path, language, langKey));

            foreach (ModuleInstantiationSyntax inst in module.Instantiations)
                node.AddChild(BuildInstantiation(inst, sourceMap, path, language, langKey));

            foreach (TaskOrFunctionSyntax tf in module.TasksAndFunctions)
                node.AddChild(BuildTaskOrFunction(tf, sourceMap, path, language, langKey));

            foreach (GenerateRegionSyntax gen in module.GenerateRegions)
                node.AddChild(BuildGenerateRegion(gen, sourceMap, path, language, langKey));

            // Defparams come last. Each statement becomes one node that holds all of its target
            // assignments.
            foreach (DefparamStatementSyntax dp in module.Defparams)
                node.AddChild(BuildDefparam(dp, sourceMap, path, language, langKey));

            return node;
        }

        /// <summary>
        /// Builds one node per defparam statement. The node is Complete whatever its values
        /// contain. Each value is built in Parameter context, so its whole expression tree is
        /// marked as requiring a constant.
        /// </summary>
        private static HdlDefparamNode BuildDefparam(DefparamStatementSyntax dp, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            HdlDefparamNode node = new HdlDefparamNode
            {
                Language = language,
                Status = HdlAstNodeStatus.Complete,
                Span = MakeSpan(sourceMap, path, dp.Line, dp.Column),
            };
            ApplyGrammarLink(node, HdlAstNodeKind.DefparamStatement, langKey);
            foreach (DefparamAssignmentSyntax d in dp.Assignments)
            {
                // When the parser captured no value expression, the assignment stores a null
                // expression, not an empty-expression node.
                HdlExpressionAstNode expr = null;
                if (d.ValueExpression != null)
                {
                    expr = BuildExpression(d.ValueExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Parameter);
                    // RawText is replaced with the value text captured by the parser, so consumers
                    // see the source spelling and not a text rebuilt from the tree.
                    expr.RawText = d.ValueText;
                }
                // Only the mapped start line and column are stored in the assignment; the span's
                // path and include flag are not kept.
                HdlAstSourceSpan span = MakeSpan(sourceMap, path, d.Line, d.Column);
                node.AddAssignment(new HdlDefparamAssignment(d.PathSegments, d.TargetText, expr, span.StartLine, span.StartColumn));
            }
            return node;
        }

        /// <summary>
        /// Any direction other than input, output or inout, including a missing one, becomes
        /// "unknown". Such a port is marked Partial, and every other port Complete.
        /// </summary>
        private static HdlPortNode BuildPort(PortDeclarationSyntax port, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            string dir = port.Direction == PortDirection.Input ? "input"
                : port.Direction == PortDirection.Output ? "output"
                : port.Direction == PortDirection.Inout ? "inout"
                : "unknown";
            HdlPortNode node = new HdlPortNode(port.Name, dir, port.TypeText, port.RangeText, port.IsAnsiStyle)
            {
                Language = language,
                Status = dir == "unknown" ? HdlAstNodeStatus.Partial : HdlAstNodeStatus.Complete,
                Span = MakeSpan(sourceMap, path, port.Line, port.Column),
                Extent = MakeExtent(sourceMap, port.Line, port.Column, port.EndLine, port.EndColumn)
            };
            ApplyGrammarLink(node, HdlAstNodeKind.PortDeclaration, langKey);
            // RangeExpression is the port's main packed range. PackedDimensions are copied one by
            // one only when there are two or more. A single `[7:0]` is therefore held once, and
            // `input [3:0][7:0] d` adds both dimensions as well.
            if (port.RangeExpression != null)
                node.SetRangeExpression(BuildRangeExpression(port.RangeExpression, sourceMap, path, language, langKey));
            if (port.PackedDimensions.Count > 1)
                foreach (RangeExpressionSyntax d in port.PackedDimensions)
                    node.AddPackedDimension(BuildRangeExpression(d, sourceMap, path, language, langKey));
            node.UnpackedDimensionText = port.UnpackedDimensionText;
            // Unpacked dimensions are added whatever their count, and their raw text is copied
            // alongside.
            foreach (RangeExpressionSyntax d in port.AllUnpackedDimensions)
                node.AddUnpackedDimension(BuildRangeExpression(d, sourceMap, path, language, langKey));
            node.DefaultValueText = port.DefaultValueText;
            // A default value, as on an ANSI port with `= value`, is built in Parameter context,
            // and its raw source text replaces the RawText of the built node.
            if (port.DefaultValueExpression != null)
            {
                HdlExpressionAstNode expr = BuildExpression(port.DefaultValueExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Parameter);
                expr.RawText = port.DefaultValueText;
                node.SetValueExpression(expr);
            }
            return node;
        }

        /// <summary>
        /// Picks the most precise end point for a declaration - the declarator's own end when one is
        /// recorded (<see cref="DeclaratorGeometry"/>), else the whole-declaration end, else none.
        /// </summary>
        private static HdlAstSourceExtent DeclarationExtent(DeclarationSyntax decl, HdlSourceMap sourceMap)
        {
            // When the parser recorded per-declarator geometry, the first declarator (index 0)
            // starts at the statement start, so its extent includes the type keyword. Later
            // declarators start at their own position. Example: in `wire a, b;` the extent of `a`
            // runs from `wire` to the end of `a`, and the extent of `b` from `b` to the end of
            // `b`.
            DeclaratorGeometry? geo = decl.Geometry;
            if (geo != null && geo.DeclaratorEndLine > 0)
            {
                int startLine = geo.DeclaratorIndex == 0 ? geo.StatementStartLine : decl.Line;
                int startColumn = geo.DeclaratorIndex == 0 ? geo.StatementStartColumn : decl.Column;
                return MakeExtent(sourceMap, startLine, startColumn, geo.DeclaratorEndLine, geo.DeclaratorEndColumn);
            }
            // Without geometry, the whole-declaration end is used. The start is ExtentStartLine
            // and ExtentStartColumn when the parser set them, otherwise the declaration's own
            // position.
            if (decl.EndLine > 0)
                return MakeExtent(sourceMap, decl.ExtentStartLine > 0 ? decl.ExtentStartLine : decl.Line,
                    decl.ExtentStartLine > 0 ? decl.ExtentStartColumn : decl.Column, decl.EndLine, decl.EndColumn);
            return HdlAstSourceExtent.None;
        }

        /// <summary>
        /// Classification is tried in this order: type parameter, then a single-word unknown type
        /// as a user type reference, then the symbol kind from ClassifyDeclaration. All three paths
        /// share the point span and the extent computed first.
        /// </summary>
        private static HdlAstNode BuildDeclarationNode(DeclarationSyntax decl, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            HdlAstSourceSpan span = MakeSpan(sourceMap, path, decl.Line, decl.Column);
            HdlAstSourceExtent extent = DeclarationExtent(decl, sourceMap);
            // A declaration counts as a localparam when its type text begins with "localparam",
            // compared ordinally and therefore case-sensitively.
            if (decl.IsTypeParameter)
            {
                // A type parameter's default is a type, not a value, so it gets its own node kind.
                HdlTypeParameterDeclarationNode tp = new HdlTypeParameterDeclarationNode(decl.Name, decl.ValueText, isLocalParam: decl.TypeText.StartsWith("localparam", System.StringComparison.Ordinal))
                {
                    Language = language,
                    Status = HdlAstNodeStatus.Partial,
                    Notes = "Default type text is captured verbatim, not resolved - full type parameter resolution is future work.",
                    Span = span,
                    Extent = extent
                };
                ApplyGrammarLink(tp, HdlAstNodeKind.TypeParameterDeclaration, langKey);
                return tp;
            }
            // ClassifyDeclaration returns a tuple; only its first item, the symbol kind, is used
            // here.
            HdlSymbolKind kind = HdlSymbolTableBuilder.ClassifyDeclaration(decl.TypeText).Item1;
            // A single unclassified word as the whole type text (`mytype m;`, `mytype mem [7:0]`)
            // is a reference to a user-defined data type.
            if (kind == HdlSymbolKind.Unknown && decl.TypeText.Length > 0 && !decl.TypeText.Contains(' '))
            {
                HdlDataTypeReferenceNode dt = new HdlDataTypeReferenceNode(decl.TypeText, decl.Name)
                {
                    Language = language,
                    Status = HdlAstNodeStatus.Partial,
                    Notes = "Type name is captured verbatim, not resolved against any typedef/parameter/interface declaration.",
                    Span = span,
                    Extent = extent,
                    UnpackedDimensionText = decl.UnpackedDimensionText
                };
                ApplyGrammarLink(dt, HdlAstNodeKind.DataTypeReference, langKey);
                // A type reference with an initializer builds it in Normal context, not Parameter
                // context, because it is a data object and not a parameter.
                if (decl.ValueExpression != null)
                {
                    HdlExpressionAstNode expr = BuildExpression(decl.ValueExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Normal);
                    expr.RawText = decl.ValueText;
                    dt.SetValueExpression(expr);
                }
                if (decl.UnpackedDimensionExpression != null)
                    dt.SetUnpackedDimensionExpression(BuildRangeExpression(decl.UnpackedDimensionExpression, sourceMap, path, language, langKey));
                return dt;
            }
            // Integer and Variable both become variable nodes that keep their own type text.
            // Genvar and event get a fixed spelling in place of the type text. Any other kind,
            // Unknown included, becomes a generic node of kind Unknown.
            HdlAstNode node = kind switch
            {
                HdlSymbolKind.Parameter => new HdlParameterNode(decl.Name, decl.ValueText, decl.RangeText),
                HdlSymbolKind.LocalParam => new HdlLocalparamNode(decl.Name, decl.ValueText, decl.RangeText),
                HdlSymbolKind.Net => new HdlNetDeclarationNode(decl.TypeText, decl.Name, decl.RangeText),
                // A genvar declaration reuses HdlVariableDeclarationNode via an explicit "genvar"
                // data type spelling rather than a node kind of its own.
                HdlSymbolKind.Genvar => new HdlVariableDeclarationNode("genvar", decl.Name, decl.RangeText),
                HdlSymbolKind.Variable or HdlSymbolKind.Integer => new HdlVariableDeclarationNode(decl.TypeText, decl.Name, decl.RangeText),
                // Reuses HdlVariableDeclarationNode via an explicit "event" data type spelling
                // rather than adding a dedicated node kind.
                HdlSymbolKind.Event => new HdlVariableDeclarationNode("event", decl.Name, decl.RangeText),
                _ => new HdlGenericAstNode(HdlAstNodeKind.Unknown)
            };
            node.Language = language;
            node.Span = span;
            node.Extent = extent;
            // Unclassified declarations are marked Unknown and carry their type text in Notes.
            // Every classified one is Partial, never Complete.
            if (kind == HdlSymbolKind.Unknown)
            {
                node.Status = HdlAstNodeStatus.Unknown;
                node.Notes = $"Declaration type text '{decl.TypeText}' could not be classified.";
            }
            else
            {
                node.Status = HdlAstNodeStatus.Partial;
            }
            // node.Kind is used, so a generic Unknown node is linked through the Unknown kind and
            // may get no production at all.
            ApplyGrammarLink(node, node.Kind, langKey);
            // Parameter and localparam values require a constant. Net and variable initializers
            // are only checked for whether they are constant.
            HdlExpressionParseContext valueContext = kind is HdlSymbolKind.Parameter or HdlSymbolKind.LocalParam
                ? HdlExpressionParseContext.Parameter
                : HdlExpressionParseContext.Normal;
            // The switch names the four node types that take a value expression. A generic Unknown
            // node has no branch, so an Unknown declaration keeps no value expression.
            if (decl.ValueExpression != null)
            {
                HdlExpressionAstNode expr = BuildExpression(decl.ValueExpression, sourceMap, path, language, langKey, valueContext);
                expr.RawText = decl.ValueText;
                switch (node)
                {
                    case HdlParameterNode p: p.SetValueExpression(expr); break;
                    case HdlLocalparamNode p: p.SetValueExpression(expr); break;
                    case HdlNetDeclarationNode p: p.SetValueExpression(expr); break;
                    case HdlVariableDeclarationNode p: p.SetValueExpression(expr); break;
                }
            }
            // Range expressions attach to parameter, net and variable nodes. A localparam node
            // keeps only the RangeText passed to its constructor.
            if (decl.RangeExpression != null)
            {
                HdlRangeExpressionNode range = BuildRangeExpression(decl.RangeExpression, sourceMap, path, language, langKey);
                switch (node)
                {
                    case HdlParameterNode p: p.SetRangeExpression(range); break;
                    case HdlNetDeclarationNode p: p.SetRangeExpression(range); break;
                    case HdlVariableDeclarationNode p: p.SetRangeExpression(range); break;
                }
            }
            // Unpacked dimension text and expressions apply only to net and variable nodes.
            if (decl.UnpackedDimensionText.Length > 0)
            {
                switch (node)
                {
                    case HdlNetDeclarationNode p: p.UnpackedDimensionText = decl.UnpackedDimensionText; break;
                    case HdlVariableDeclarationNode p: p.UnpackedDimensionText = decl.UnpackedDimensionText; break;
                }
            }
            if (decl.UnpackedDimensionExpression != null)
            {
                HdlRangeExpressionNode range = BuildRangeExpression(decl.UnpackedDimensionExpression, sourceMap, path, language, langKey);
                switch (node)
                {
                    case HdlNetDeclarationNode p: p.SetUnpackedDimensionExpression(range); break;
                    case HdlVariableDeclarationNode p: p.SetUnpackedDimensionExpression(range); break;
                }
            }
            return node;
        }

        /// <summary>
        /// A typedef with a name is Partial; one whose name is empty is Unknown. Its underlying
        /// type stays text, and only an optional packed range is built as an expression.
        /// </summary>
        private static HdlTypedefDeclarationNode BuildTypedef(TypedefDeclarationSyntax td, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            HdlTypedefDeclarationNode node = new HdlTypedefDeclarationNode(td.Name, td.UnderlyingTypeText, td.RangeText)
            {
                Language = language,
                Status = td.Name.Length > 0 ? HdlAstNodeStatus.Partial : HdlAstNodeStatus.Unknown,
                Notes = "Underlying type is captured as text, not resolved - full type resolution is future work.",
                Span = MakeSpan(sourceMap, path, td.Line, td.Column)
            };
            ApplyGrammarLink(node, HdlAstNodeKind.TypedefDeclaration, langKey);
            if (td.RangeExpression != null)
                node.SetRangeExpression(BuildRangeExpression(td.RangeExpression, sourceMap, path, language, langKey));
            return node;
        }

        /// <summary>
        /// The enum is Partial only when it has a declared name and at least one literal; otherwise
        /// it is Unknown. Each literal becomes a child node whose explicit value, if any, is built
        /// in Constant context.
        /// </summary>
        private static HdlEnumDeclarationNode BuildEnum(EnumDeclarationSyntax ed, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            HdlEnumDeclarationNode node = new HdlEnumDeclarationNode(ed.DeclaredName, ed.IsTypedef, ed.BaseTypeText)
            {
                Language = language,
                Status = ed.DeclaredName.Length > 0 && ed.Literals.Count > 0 ? HdlAstNodeStatus.Partial : HdlAstNodeStatus.Unknown,
                Notes = "Enum literal values are not semantically validated (uniqueness, range fit) this version.",
                Span = MakeSpan(sourceMap, path, ed.Line, ed.Column)
            };
            ApplyGrammarLink(node, HdlAstNodeKind.EnumDeclaration, langKey);
            foreach (EnumLiteralSyntax lit in ed.Literals)
            {
                HdlEnumLiteralNode litNode = new HdlEnumLiteralNode(lit.Name, lit.ValueText)
                {
                    Language = language,
                    Status = HdlAstNodeStatus.Partial,
                    Span = MakeSpan(sourceMap, path, lit.Line, lit.Column)
                };
                ApplyGrammarLink(litNode, HdlAstNodeKind.EnumLiteral, langKey);
                if (lit.ValueExpression != null)
                    litNode.SetValueExpression(BuildExpression(lit.ValueExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Constant));
                node.AddChild(litNode);
            }
            return node;
        }

        /// <summary>
        /// The struct is Partial only when it has a declared name and at least one field; otherwise
        /// it is Unknown. Fields become children that keep type, range and name as text, with no
        /// expressions.
        /// </summary>
        private static HdlStructDeclarationNode BuildStruct(StructDeclarationSyntax sd, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            HdlStructDeclarationNode node = new HdlStructDeclarationNode(sd.DeclaredName, sd.IsTypedef, sd.IsPacked)
            {
                Language = language,
                Status = sd.DeclaredName.Length > 0 && sd.Fields.Count > 0 ? HdlAstNodeStatus.Partial : HdlAstNodeStatus.Unknown,
                Notes = "Field types are captured as text, not resolved.",
                Span = MakeSpan(sourceMap, path, sd.Line, sd.Column)
            };
            ApplyGrammarLink(node, HdlAstNodeKind.StructDeclaration, langKey);
            foreach (StructFieldSyntax field in sd.Fields)
            {
                HdlStructFieldNode fieldNode = new HdlStructFieldNode(field.TypeText, field.RangeText, field.Name)
                {
                    Language = language,
                    Status = HdlAstNodeStatus.Partial,
                    Span = MakeSpan(sourceMap, path, field.Line, field.Column)
                };
                ApplyGrammarLink(fieldNode, HdlAstNodeKind.StructField, langKey);
                node.AddChild(fieldNode);
            }
            return node;
        }

        private static HdlImportDeclarationNode BuildImport(ImportDeclarationSyntax id, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            // Each import item becomes a (package, member) pair copied as written. An import
            // statement that lists several items gives one node holding all of them.
            List<(string Package, string Symbol)> imports = id.Imports.Select(i => (i.PackageName, i.MemberName)).ToList();
            HdlImportDeclarationNode node = new HdlImportDeclarationNode(imports) { Language = language };
            // An import with no parsed items is Unknown; otherwise it is Complete.
            node.Status = imports.Count > 0 ? HdlAstNodeStatus.Complete : HdlAstNodeStatus.Unknown;
            node.Span = MakeSpan(sourceMap, path, id.Line, id.Column);
            ApplyGrammarLink(node, HdlAstNodeKind.ImportDeclaration, langKey);
            return node;
        }

        private static HdlModportDeclarationNode BuildModport(ModportDeclarationSyntax md, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            // Modport entries are copied as (direction, name) text pairs. A modport with none is
            // Unknown; otherwise it is Complete.
            List<(string Direction, string Name)> entries = md.Entries.Select(e => (e.Direction, e.Name)).ToList();
            HdlModportDeclarationNode node = new HdlModportDeclarationNode(md.Name, entries) { Language = language };
            node.Status = entries.Count > 0 ? HdlAstNodeStatus.Complete : HdlAstNodeStatus.Unknown;
            node.Span = MakeSpan(sourceMap, path, md.Line, md.Column);
            ApplyGrammarLink(node, HdlAstNodeKind.ModportDeclaration, langKey);
            return node;
        }

        /// <summary>
        /// Packages get only declarations, typedefs, enums, structs and imports as children. The
        /// span runs to EndLine, or stays on the header line when EndLine is unset.
        /// </summary>
        private static HdlPackageDeclarationNode BuildPackage(PackageDeclarationSyntax pkg, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            HdlPackageDeclarationNode node = new HdlPackageDeclarationNode(pkg.Name)
            {
                Language = language,
                Status = HdlAstNodeStatus.Partial,
                Notes = "Package item coverage matches what HdlParser currently captures - multi-file package compilation order is not modeled.",
                Span = MakeSpanFromRange(sourceMap, path, pkg.Line, pkg.Column, pkg.EndLine > 0 ? pkg.EndLine : pkg.Line, 0, 0)
            };
            ApplyGrammarLink(node, HdlAstNodeKind.PackageDeclaration, langKey);
            foreach (DeclarationSyntax decl in pkg.Declarations)
                node.AddChild(BuildDeclarationNode(decl, sourceMap, path, language, langKey));
            foreach (TypedefDeclarationSyntax td in pkg.Typedefs)
                node.AddChild(BuildTypedef(td, sourceMap, path, language, langKey));
            foreach (EnumDeclarationSyntax ed in pkg.Enums)
                node.AddChild(BuildEnum(ed, sourceMap, path, language, langKey));
            foreach (StructDeclarationSyntax sd in pkg.Structs)
                node.AddChild(BuildStruct(sd, sourceMap, path, language, langKey));
            foreach (ImportDeclarationSyntax id in pkg.Imports)
                node.AddChild(BuildImport(id, sourceMap, path, language, langKey));
            return node;
        }

        /// <summary>
        /// Interfaces mirror modules for ports, stub ports and data items, add modports, and
        /// include no instantiations, defparams or gate-primitive flag. Their child order differs
        /// from modules: tasks, functions and generate regions come before continuous assignments
        /// and procedural blocks.
        /// </summary>
        private static HdlInterfaceDeclarationNode BuildInterface(InterfaceDeclarationSyntax iface, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            HdlInterfaceDeclarationNode node = new HdlInterfaceDeclarationNode(iface.Name)
            {
                Language = language,
                Status = HdlAstNodeStatus.Partial,
                Notes = "Body coverage matches what HdlParser currently captures - not a full semantic model.",
                Span = MakeSpanFromRange(sourceMap, path, iface.Line, iface.Column, iface.EndLine > 0 ? iface.EndLine : iface.Line, 0, 0)
            };
            ApplyGrammarLink(node, HdlAstNodeKind.InterfaceDeclaration, langKey);

            foreach (PortDeclarationSyntax port in iface.Ports)
                node.AddChild(BuildPort(port, sourceMap, path, language, langKey));

            // This uses the same Ordinal, case-sensitive stub rule as BuildModule: any header name
            // with no matching body port gets a direction-less stub.
            HashSet<string> declaredPortNames = new HashSet<string>(iface.Ports.Select(p => p.Name), System.StringComparer.Ordinal);
            foreach ((string name, int nameLine, int nameCol) in iface.PortNames)
            {
                if (!declaredPortNames.Contains(name))
                {
                    HdlPortNode stub = new HdlPortNode(name, "unknown", "", "", isAnsiStyle: false)
                    {
                        Language = language,
                        Status = HdlAstNodeStatus.Partial,
                        Notes = "Non-ANSI header port with no matching body direction declaration found.",
                        Span = MakeSpan(sourceMap, path, nameLine, nameCol)
                    };
                    ApplyGrammarLink(stub, HdlAstNodeKind.PortDeclaration, langKey);
                    node.AddChild(stub);
                }
            }

            foreach (DeclarationSyntax decl in iface.Declarations)
                node.AddChild(BuildDeclarationNode(decl, sourceMap, path, language, langKey));
            foreach (TypedefDeclarationSyntax td in iface.Typedefs)
                node.AddChild(BuildTypedef(td, sourceMap, path, language, langKey));
            foreach (EnumDeclarationSyntax ed in iface.Enums)
                node.AddChild(BuildEnum(ed, sourceMap, path, language, langKey));
            foreach (StructDeclarationSyntax sd in iface.Structs)
                node.AddChild(BuildStruct(sd, sourceMap, path, language, langKey));
            foreach (ImportDeclarationSyntax id in iface.Imports)
                node.AddChild(BuildImport(id, sourceMap, path, language, langKey));
            foreach (ModportDeclarationSyntax md in iface.Modports)
                node.AddChild(BuildModport(md, sourceMap, path, language, langKey));

            foreach (TaskOrFunctionSyntax tf in iface.TasksAndFunctions)
                node.AddChild(BuildTaskOrFunction(tf, sourceMap, path, language, langKey));
            foreach (GenerateRegionSyntax gen in iface.GenerateRegions)
                node.AddChild(BuildGenerateRegion(gen, sourceMap, path, language, langKey));
            foreach (AssignmentSyntax asn in iface.Assignments)
                node.AddChild(BuildContinuousAssignment(asn, sourceMap, path, language, langKey));
            foreach (ProceduralBlockSyntax pb in iface.ProceduralBlocks)
                node.AddChild(BuildProceduralBlock(pb, sourceMap, path, language, langKey));

            return node;
        }

        /// <summary>
        /// Parameter, constant and range contexts require a constant expression; every other
        /// context only records whether an expression is constant.
        /// </summary>
        private static bool IsConstantRequiredContext(HdlExpressionParseContext context) =>
            context is HdlExpressionParseContext.Parameter or HdlExpressionParseContext.Constant
                or HdlExpressionParseContext.Range;

        /// <summary>
        /// Any parser key kind without a branch, Positional included, maps to Positional.
        /// </summary>
        private static TalnoLor.HdlEngine.Ast.HdlAssignmentPatternKeyKind MapPatternKeyKind(AssignmentPatternKeyKind kind) => kind switch
        {
            AssignmentPatternKeyKind.Member => TalnoLor.HdlEngine.Ast.HdlAssignmentPatternKeyKind.Member,
            AssignmentPatternKeyKind.Index => TalnoLor.HdlEngine.Ast.HdlAssignmentPatternKeyKind.Index,
            AssignmentPatternKeyKind.Type => TalnoLor.HdlEngine.Ast.HdlAssignmentPatternKeyKind.Type,
            AssignmentPatternKeyKind.Default => TalnoLor.HdlEngine.Ast.HdlAssignmentPatternKeyKind.Default,
            _ => TalnoLor.HdlEngine.Ast.HdlAssignmentPatternKeyKind.Positional,
        };

        /// <summary>Combines two statuses by keeping the more severe one (the higher enum value).</summary>
        private static HdlAstNodeStatus Worse(HdlAstNodeStatus a, HdlAstNodeStatus b) => (HdlAstNodeStatus)System.Math.Max((int)a, (int)b);

        /// <summary>
        /// Recursive expression builder. The context passes unchanged to every operand, so a whole
        /// tree is marked RequiresConstant when its root is. IsConstantExpression makes no symbol
        /// lookup: literals are constant and identifiers are not. So `8-1` is constant, but
        /// `WIDTH-1` is not even when WIDTH is a parameter. Selects, member access, calls, casts,
        /// patterns and streaming are always marked non-constant.
        /// </summary>
        private static HdlExpressionAstNode BuildExpression(ExpressionSyntax? expr, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey, HdlExpressionParseContext context)
        {
            bool requiresConstant = IsConstantRequiredContext(context);
            // A null input gives an empty-expression node with status Unknown and an unknown span.
            // It is the only case that makes no call to MakeSpan.
            if (expr == null)
            {
                HdlEmptyExpressionNode empty = new HdlEmptyExpressionNode
                {
                    Language = language,
                    Status = HdlAstNodeStatus.Unknown,
                    Span = HdlAstSourceSpan.Unknown,
                    RequiresConstant = requiresConstant,
                };
                ApplyGrammarLink(empty, HdlAstNodeKind.EmptyExpression, langKey);
                return empty;
            }
            // Every other case uses a point span at the expression's own start, not its full
            // range.
            HdlAstSourceSpan span = MakeSpan(sourceMap, path, expr!.Line, expr.Column);
            switch (expr)
            {
                case LiteralExpressionSyntax lit:
                    {
                        // Token kinds map to kind strings. Any other token kind gives "unknown",
                        // but the literal node is still Complete and constant.
                        string litKind = lit.Token.Kind switch
                        {
                            TokenKind.IntegerLiteral => "integer",
                            TokenKind.BasedIntegerLiteral => "based",
                            TokenKind.RealLiteral => "real",
                            TokenKind.TimeLiteral => "time",
                            TokenKind.StringLiteral or TokenKind.TripleQuotedString => "string",
                            _ => "unknown"
                        };
                        HdlLiteralExpressionNode litNode = new HdlLiteralExpressionNode(litKind)
                        {
                            Language = language,
                            Status = HdlAstNodeStatus.Complete,
                            Span = span,
                            RawText = lit.Token.Text,
                            IsConstantExpression = true,
                            RequiresConstant = requiresConstant
                        };
                        ApplyGrammarLink(litNode, HdlAstNodeKind.LiteralExpression, langKey);
                        return litNode;
                    }
                case IdentifierExpressionSyntax idExpr:
                    {
                        // Escaped identifiers get their own node type. Both kinds keep the parsed
                        // name as RawText and are never constant.
                        HdlExpressionAstNode idNode = idExpr.IsEscaped
                            ? new HdlEscapedIdentifierExpressionNode(idExpr.Name)
                            : new HdlIdentifierExpressionNode(idExpr.Name);
                        idNode.Language = language;
                        idNode.Status = HdlAstNodeStatus.Complete;
                        idNode.Span = span;
                        idNode.RawText = idExpr.Name;
                        idNode.IsConstantExpression = false;
                        idNode.RequiresConstant = requiresConstant;
                        ApplyGrammarLink(idNode, idNode.Kind, langKey);
                        return idNode;
                    }
                case UnaryExpressionSyntax unary:
                    {
                        // Worse(Complete, x) equals x for any status at or above Complete. The
                        // unary node therefore takes its operand's status and its constant flag
                        // unchanged.
                        HdlUnaryExpressionNode unaryNode = new HdlUnaryExpressionNode { Language = language, Span = span, OperatorText = unary.OpText, RequiresConstant = requiresConstant };
                        HdlExpressionAstNode operand = BuildExpression(unary.Operand, sourceMap, path, language, langKey, context);
                        unaryNode.SetOperand(operand);
                        unaryNode.IsConstantExpression = operand.IsConstantExpression;
                        unaryNode.Status = Worse(HdlAstNodeStatus.Complete, operand.Status);
                        ApplyGrammarLink(unaryNode, HdlAstNodeKind.UnaryExpression, langKey);
                        return unaryNode;
                    }
                case BinaryExpressionSyntax binary:
                    {
                        // The left operand is built before the right. The node is constant only
                        // when both sides are, so `4*2` is constant and `N*2` is not.
                        HdlBinaryExpressionNode binNode = new HdlBinaryExpressionNode { Language = language, Span = span, OperatorText = binary.OpText, RequiresConstant = requiresConstant };
                        HdlExpressionAstNode left = BuildExpression(binary.Left, sourceMap, path, language, langKey, context);
                        HdlExpressionAstNode right = BuildExpression(binary.Right, sourceMap, path, language, langKey, context);
                        binNode.SetLeft(left);
                        binNode.SetRight(right);
                        binNode.IsConstantExpression = left.IsConstantExpression && right.IsConstantExpression;
                        binNode.Status = Worse(left.Status, right.Status);
                        ApplyGrammarLink(binNode, HdlAstNodeKind.BinaryExpression, langKey);
                        return binNode;
                    }
                case ConditionalExpressionSyntax cond:
                    {
                        // A conditional is constant only when the condition and both branches are
                        // constant. Its status is the worst of the three.
                        HdlConditionalExpressionNode condNode = new HdlConditionalExpressionNode { Language = language, Span = span, OperatorText = "?:", RequiresConstant = requiresConstant };
                        HdlExpressionAstNode condExpr = BuildExpression(cond.Condition, sourceMap, path, language, langKey, context);
                        HdlExpressionAstNode trueExpr = BuildExpression(cond.TrueExpression, sourceMap, path, language, langKey, context);
                        HdlExpressionAstNode falseExpr = BuildExpression(cond.FalseExpression, sourceMap, path, language, langKey, context);
                        condNode.SetCondition(condExpr);
                        condNode.SetTrue(trueExpr);
                        condNode.SetFalse(falseExpr);
                        condNode.IsConstantExpression = condExpr.IsConstantExpression && trueExpr.IsConstantExpression && falseExpr.IsConstantExpression;
                        condNode.Status = Worse(Worse(condExpr.Status, trueExpr.Status), falseExpr.Status);
                        ApplyGrammarLink(condNode, HdlAstNodeKind.ConditionalExpression, langKey);
                        return condNode;
                    }
                case ConcatenationExpressionSyntax conc:
                    {
                        // Example: `{1'b0, 2'b01}` is constant, and `{a, 2'b01}` is not because
                        // `a` is an identifier. The status is the worst over all items.
                        HdlConcatenationExpressionNode concNode = new HdlConcatenationExpressionNode { Language = language, Span = span, RequiresConstant = requiresConstant };
                        bool allConst = true;
                        HdlAstNodeStatus worst = HdlAstNodeStatus.Complete;
                        foreach (ExpressionSyntax item in conc.Items)
                        {
                            HdlExpressionAstNode itemNode = BuildExpression(item, sourceMap, path, language, langKey, context);
                            concNode.AddChild(itemNode);
                            allConst &= itemNode.IsConstantExpression;
                            worst = Worse(worst, itemNode.Status);
                        }
                        // The `Count > 0` test stops empty braces from being marked constant,
                        // since allConst starts true and no item clears it.
                        concNode.IsConstantExpression = allConst && conc.Items.Count > 0;
                        // Empty braces are Recovered, not the vacuously-true Complete an empty
                        // child set would otherwise yield.
                        concNode.Status = conc.Items.Count == 0 ? HdlAstNodeStatus.Recovered : worst;
                        ApplyGrammarLink(concNode, HdlAstNodeKind.ConcatenationExpression, langKey);
                        return concNode;
                    }
                case ReplicationExpressionSyntax rep:
                    {
                        // The body is cast to a concatenation node. Only
                        // ConcatenationExpressionSyntax yields that type, so rep.Body must be one;
                        // otherwise the cast throws InvalidCastException. Example: `{4{1'b0}}` is
                        // constant, and `{N{1'b0}}` is not.
                        HdlReplicationExpressionNode repNode = new HdlReplicationExpressionNode { Language = language, Span = span, RequiresConstant = requiresConstant };
                        HdlExpressionAstNode countNode = BuildExpression(rep.Count, sourceMap, path, language, langKey, context);
                        HdlConcatenationExpressionNode bodyNode = (HdlConcatenationExpressionNode)BuildExpression(rep.Body, sourceMap, path, language, langKey, context);
                        repNode.SetCount(countNode);
                        repNode.SetBody(bodyNode);
                        repNode.IsConstantExpression = countNode.IsConstantExpression && bodyNode.IsConstantExpression;
                        repNode.Status = Worse(countNode.Status, bodyNode.Status);
                        ApplyGrammarLink(repNode, HdlAstNodeKind.ReplicationExpression, langKey);
                        return repNode;
                    }
                case BitSelectExpressionSyntax bit:
                    {
                        // A bit select is never marked constant, even with constant operands as in
                        // `P[0]`. Target and index are still built so that their statuses count.
                        HdlBitSelectExpressionNode bitNode = new HdlBitSelectExpressionNode { Language = language, Span = span, RequiresConstant = requiresConstant };
                        HdlExpressionAstNode target = BuildExpression(bit.Target, sourceMap, path, language, langKey, context);
                        HdlExpressionAstNode index = BuildExpression(bit.Index, sourceMap, path, language, langKey, context);
                        bitNode.SetTarget(target);
                        bitNode.SetIndex(index);
                        bitNode.IsConstantExpression = false;
                        bitNode.Status = Worse(target.Status, index.Status);
                        ApplyGrammarLink(bitNode, HdlAstNodeKind.BitSelectExpression, langKey);
                        return bitNode;
                    }
                case MemberAccessExpressionSyntax member:
                    {
                        // A member access is at best Partial whatever the status of its target,
                        // and it is never constant.
                        HdlMemberAccessExpressionNode memNode = new HdlMemberAccessExpressionNode(member.MemberName) { Language = language, Span = span, RequiresConstant = requiresConstant };
                        HdlExpressionAstNode target = BuildExpression(member.Target, sourceMap, path, language, langKey, context);
                        memNode.SetTarget(target);
                        memNode.IsConstantExpression = false;
                        memNode.Status = Worse(target.Status, HdlAstNodeStatus.Partial);
                        ApplyGrammarLink(memNode, HdlAstNodeKind.MemberAccessExpression, langKey);
                        return memNode;
                    }
                case PartSelectExpressionSyntax ps:
                    {
                        // Target, MSB and LSB are built in that order, and the status is the worst
                        // of the three.
                        HdlPartSelectExpressionNode psNode = new HdlPartSelectExpressionNode { Language = language, Span = span, RequiresConstant = requiresConstant };
                        HdlExpressionAstNode target = BuildExpression(ps.Target, sourceMap, path, language, langKey, context);
                        HdlExpressionAstNode msb = BuildExpression(ps.Msb, sourceMap, path, language, langKey, context);
                        HdlExpressionAstNode lsb = BuildExpression(ps.Lsb, sourceMap, path, language, langKey, context);
                        psNode.SetTarget(target);
                        psNode.SetMsb(msb);
                        psNode.SetLsb(lsb);
                        psNode.IsConstantExpression = false;
                        psNode.Status = Worse(Worse(target.Status, msb.Status), lsb.Status);
                        ApplyGrammarLink(psNode, HdlAstNodeKind.PartSelectExpression, langKey);
                        return psNode;
                    }
                case IndexedPartSelectExpressionSyntax ips:
                    {
                        // IsPlus chooses between "+:" and "-:" both for the node's constructor
                        // argument and for its operator text. Target, base and width are built in
                        // order.
                        HdlIndexedPartSelectExpressionNode ipsNode = new HdlIndexedPartSelectExpressionNode(ips.IsPlus) { Language = language, Span = span };
                        ipsNode.OperatorText = ips.IsPlus ? "+:" : "-:";
                        ipsNode.RequiresConstant = requiresConstant;
                        HdlExpressionAstNode target = BuildExpression(ips.Target, sourceMap, path, language, langKey, context);
                        HdlExpressionAstNode baseExpr = BuildExpression(ips.Base, sourceMap, path, language, langKey, context);
                        HdlExpressionAstNode widthExpr = BuildExpression(ips.Width, sourceMap, path, language, langKey, context);
                        ipsNode.SetTarget(target);
                        ipsNode.SetBase(baseExpr);
                        ipsNode.SetWidth(widthExpr);
                        ipsNode.IsConstantExpression = false;
                        ipsNode.Status = Worse(Worse(target.Status, baseExpr.Status), widthExpr.Status);
                        ApplyGrammarLink(ipsNode, HdlAstNodeKind.IndexedPartSelectExpression, langKey);
                        return ipsNode;
                    }
                case CallExpressionSyntax call:
                    {
                        // System calls such as `$clog2` and user function calls get different node
                        // types. Arguments become children in order and only feed the status; a
                        // call is always non-constant, even `$clog2(8)` in a parameter.
                        HdlExpressionAstNode callNode = call.IsSystemCall
                            ? new HdlSystemFunctionCallExpressionNode(call.Name)
                            : new HdlFunctionCallExpressionNode(call.Name);
                        callNode.Language = language;
                        callNode.Span = span;
                        callNode.RequiresConstant = requiresConstant;
                        HdlAstNodeStatus worst = HdlAstNodeStatus.Complete;
                        foreach (ExpressionSyntax arg in call.Arguments)
                        {
                            HdlExpressionAstNode argNode = BuildExpression(arg, sourceMap, path, language, langKey, context);
                            callNode.AddChild(argNode);
                            worst = Worse(worst, argNode.Status);
                        }
                        callNode.IsConstantExpression = false;
                        callNode.Status = worst;
                        ApplyGrammarLink(callNode, callNode.Kind, langKey);
                        return callNode;
                    }
                case ParenthesizedExpressionSyntax paren:
                    {
                        // Parentheses add nothing: the node copies its inner expression's status
                        // and constant flag.
                        HdlParenthesizedExpressionNode parenNode = new HdlParenthesizedExpressionNode { Language = language, Span = span, RequiresConstant = requiresConstant };
                        HdlExpressionAstNode inner = BuildExpression(paren.Inner, sourceMap, path, language, langKey, context);
                        parenNode.SetInner(inner);
                        parenNode.IsConstantExpression = inner.IsConstantExpression;
                        parenNode.Status = inner.Status;
                        ApplyGrammarLink(parenNode, HdlAstNodeKind.ParenthesizedExpression, langKey);
                        return parenNode;
                    }
                case MissingExpressionSyntax:
                    {
                        // A missing operand, left by parser recovery, becomes an error node marked
                        // Recovered at the position where the parser noticed the gap.
                        HdlErrorExpressionNode errNode = new HdlErrorExpressionNode
                        {
                            Language = language,
                            Status = HdlAstNodeStatus.Recovered,
                            Span = span,
                            IsConstantExpression = false,
                            RequiresConstant = requiresConstant
                        };
                        ApplyGrammarLink(errNode, HdlAstNodeKind.ErrorExpression, langKey);
                        return errNode;
                    }
                case CastExpressionSyntax cast:
                    {
                        // The type name and signing keyword are copied as text. An optional size
                        // expression, as in `8'(x)`, is built before the operand, and both feed
                        // the status.
                        HdlCastExpressionNode castNode = new HdlCastExpressionNode
                        {
                            Language = language,
                            Span = span,
                            RequiresConstant = requiresConstant,
                            TypeName = cast.TypeName,
                            SigningKeyword = cast.SigningKeyword
                        };
                        HdlAstNodeStatus worst = HdlAstNodeStatus.Complete;
                        if (cast.SizeExpr != null)
                        {
                            HdlExpressionAstNode sizeNode = BuildExpression(cast.SizeExpr, sourceMap, path, language, langKey, context);
                            castNode.SetSizeExpr(sizeNode);
                            worst = Worse(worst, sizeNode.Status);
                        }
                        HdlExpressionAstNode operandNode = BuildExpression(cast.Operand, sourceMap, path, language, langKey, context);
                        castNode.SetOperand(operandNode);
                        castNode.IsConstantExpression = false;
                        castNode.Status = Worse(worst, operandNode.Status);
                        ApplyGrammarLink(castNode, HdlAstNodeKind.CastExpression, langKey);
                        return castNode;
                    }
                case AssignmentPatternExpressionSyntax pattern:
                    {
                        // Status starts at Partial, so a pattern is never better than Partial even
                        // when every entry is Complete; each entry is held to Partial in the same
                        // way. Key text and key kind come from the parser unchanged, and each
                        // entry gets its own point span.
                        HdlAssignmentPatternNode patternNode = new HdlAssignmentPatternNode
                        {
                            Language = language,
                            Span = span,
                            RequiresConstant = requiresConstant,
                            TypeName = pattern.TypeName
                        };
                        HdlAstNodeStatus worst = HdlAstNodeStatus.Partial;
                        foreach (AssignmentPatternEntrySyntax entry in pattern.Entries)
                        {
                            HdlAssignmentPatternEntryNode entryNode = new HdlAssignmentPatternEntryNode
                            {
                                Language = language,
                                Span = MakeSpan(sourceMap, path, entry.Line, entry.Column),
                                RequiresConstant = requiresConstant,
                                KeyText = entry.KeyText,
                                KeyKind = MapPatternKeyKind(entry.KeyKind),
                            };
                            HdlExpressionAstNode valueNode = BuildExpression(entry.Value, sourceMap, path, language, langKey, context);
                            entryNode.SetValue(valueNode);
                            entryNode.Status = Worse(HdlAstNodeStatus.Partial, valueNode.Status);
                            entryNode.IsConstantExpression = valueNode.IsConstantExpression;
                            patternNode.AddChild(entryNode);
                            worst = Worse(worst, valueNode.Status);
                        }
                        patternNode.IsConstantExpression = false;
                        patternNode.Status = worst;
                        patternNode.Notes = "Assignment patterns are recognized and spanned; RTLStation does not elaborate structure or array literals.";
                        ApplyGrammarLink(patternNode, HdlAstNodeKind.AssignmentPattern, langKey);
                        return patternNode;
                    }
                case StreamingConcatenationExpressionSyntax sc:
                    {
                        // Direction and slice-size type text are copied. The optional slice size
                        // is built first. The items must be a concatenation, because of the cast
                        // below, which throws InvalidCastException otherwise.
                        HdlStreamingConcatenationExpressionNode scNode = new HdlStreamingConcatenationExpressionNode
                        {
                            Language = language,
                            Span = span,
                            RequiresConstant = requiresConstant,
                            IsLeftToRight = sc.IsLeftToRight,
                            SliceSizeTypeText = sc.SliceSizeTypeText
                        };
                        HdlAstNodeStatus worst = HdlAstNodeStatus.Complete;
                        if (sc.SliceSize != null)
                        {
                            HdlExpressionAstNode sizeNode = BuildExpression(sc.SliceSize, sourceMap, path, language, langKey, context);
                            scNode.SetSliceSize(sizeNode);
                            worst = Worse(worst, sizeNode.Status);
                        }
                        HdlConcatenationExpressionNode itemsNode = (HdlConcatenationExpressionNode)BuildExpression(sc.Items, sourceMap, path, language, langKey, context);
                        scNode.SetItems(itemsNode);
                        scNode.IsConstantExpression = false;
                        scNode.Status = Worse(worst, itemsNode.Status);
                        ApplyGrammarLink(scNode, HdlAstNodeKind.StreamingConcatenationExpression, langKey);
                        return scNode;
                    }
                default:
                    {
                        // Any expression syntax without a case above becomes an Unknown node with
                        // no children. Its subexpressions, if it has any, are not built.
                        HdlUnknownExpressionNode unknownNode = new HdlUnknownExpressionNode { Language = language, Status = HdlAstNodeStatus.Unknown, Span = span, RequiresConstant = requiresConstant };
                        ApplyGrammarLink(unknownNode, HdlAstNodeKind.UnknownExpression, langKey);
                        return unknownNode;
                    }
            }
        }

        /// <summary>
        /// Range bounds are always built in Range context, and the node itself always requires a
        /// constant. The operator text is "+:" or "-:" only for indexed ranges and empty otherwise.
        /// </summary>
        private static HdlRangeExpressionNode BuildRangeExpression(RangeExpressionSyntax range, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            HdlAstSourceSpan span = MakeSpan(sourceMap, path, range.Line, range.Column);
            string opText = range.IndexedOp == TokenKind.PlusColon ? "+:" : range.IndexedOp == TokenKind.MinusColon ? "-:" : "";
            HdlRangeExpressionNode node = new HdlRangeExpressionNode(range.IsIndexed, opText) { Language = language, Span = span, RequiresConstant = true };
            HdlExpressionAstNode msb = BuildExpression(range.Msb, sourceMap, path, language, langKey, HdlExpressionParseContext.Range);
            node.SetMsb(msb);
            HdlAstNodeStatus worst = msb.Status;
            // The LSB is optional, as for an array range written `[N]`. When it is absent, only
            // the MSB decides status and constness.
            if (range.Lsb != null)
            {
                HdlExpressionAstNode lsb = BuildExpression(range.Lsb, sourceMap, path, language, langKey, HdlExpressionParseContext.Range);
                node.SetLsb(lsb);
                worst = Worse(worst, lsb.Status);
            }
            node.Status = worst;
            // Example: `[7:0]` is constant; `[N-1:0]` is not, because N is an identifier; `[i +:
            // 4]` is not, because of `i`.
            node.IsConstantExpression = msb.IsConstantExpression && (range.Lsb == null || (node.Lsb?.IsConstantExpression ?? false));
            ApplyGrammarLink(node, HdlAstNodeKind.RangeExpression, langKey);
            return node;
        }

        /// <summary>
        /// Always Complete, whatever its expressions contain. The left side is built in Lhs context
        /// and the right side in Rhs context, and each keeps its raw source text. The extent runs
        /// from the assignment's start to its recorded end.
        /// </summary>
        private static HdlContinuousAssignmentNode BuildContinuousAssignment(AssignmentSyntax asn, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            HdlAstSourceSpan span = MakeSpan(sourceMap, path, asn.Line, asn.Column);
            HdlContinuousAssignmentNode node = new HdlContinuousAssignmentNode(asn.LhsText, asn.RhsText)
            {
                Language = language,
                Status = HdlAstNodeStatus.Complete,
                Span = span,
                Extent = MakeExtent(sourceMap, asn.Line, asn.Column, asn.EndLine, asn.EndColumn)
            };
            ApplyGrammarLink(node, HdlAstNodeKind.ContinuousAssignment, langKey);
            if (asn.LhsExpression != null)
            {
                HdlExpressionAstNode lhs = BuildExpression(asn.LhsExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Lhs);
                lhs.RawText = asn.LhsText;
                node.SetLeftExpression(lhs);
            }
            if (asn.RhsExpression != null)
            {
                HdlExpressionAstNode rhs = BuildExpression(asn.RhsExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Rhs);
                rhs.RawText = asn.RhsText;
                node.SetRightExpression(rhs);
            }
            // If the RHS never parsed into an expression, still record whatever raw text was
            // captured rather than leaving the AST node empty.
            else if (!string.IsNullOrEmpty(asn.RhsText))
            {
                // The fallback is added as an ordinary child, not through SetRightExpression, so
                // consumers must look among the children for it. Its span is the assignment's
                // start, not the start of the right side.
                HdlExpressionNode rawExpr = new HdlExpressionNode(asn.RhsText)
                {
                    Language = language,
                    Status = HdlAstNodeStatus.Partial,
                    Span = span
                };
                ApplyGrammarLink(rawExpr, HdlAstNodeKind.Expression, langKey);
                node.AddChild(rawExpr);
            }
            return node;
        }

        /// <summary>
        /// Initial blocks get their own node type. Every other kind, `final` included, becomes an
        /// always-style node whose keyword text tells the kinds apart. A null body gives a block
        /// node with no child.
        /// </summary>
        private static HdlAstNode BuildProceduralBlock(ProceduralBlockSyntax pb, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            HdlAstSourceSpan span = MakeSpanFromRange(sourceMap, path, pb.Line, pb.Column, pb.EndLine > 0 ? pb.EndLine : pb.Line, 0, 0);
            if (pb.Kind == ProceduralBlockKind.Initial)
            {
                HdlInitialBlockNode initNode = new HdlInitialBlockNode { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                ApplyGrammarLink(initNode, HdlAstNodeKind.InitialBlock, langKey);
                HdlAstNode? initChild = BuildStatement(pb.Body, sourceMap, path, language, langKey);
                if (initChild != null) initNode.AddChild(initChild);
                return initNode;
            }

            string kindText = pb.Kind switch
            {
                ProceduralBlockKind.AlwaysFf => "always_ff",
                ProceduralBlockKind.AlwaysComb => "always_comb",
                ProceduralBlockKind.AlwaysLatch => "always_latch",
                ProceduralBlockKind.Final => "final",
                _ => "always"
            };
            HdlAlwaysBlockNode alwaysNode = new HdlAlwaysBlockNode(kindText, pb.HeaderText, pb.IsStarSensitivity, pb.SensitivityEntries)
            {
                Language = language,
                Status = HdlAstNodeStatus.Partial,
                Span = span
            };
            // The keyword text is passed so that each always variant can link to its own
            // production.
            ApplyGrammarLink(alwaysNode, HdlAstNodeKind.AlwaysBlock, langKey, kindText);
            HdlAstNode? alwaysChild = BuildStatement(pb.Body, sourceMap, path, language, langKey);
            if (alwaysChild != null) alwaysNode.AddChild(alwaysChild);
            return alwaysNode;
        }

        /// <summary>
        /// Builds an HdlAstNode subtree from one <see cref="StatementSyntax"/>. Each statement kind
        /// gets its own node; unrecognized kinds become an Unknown generic node.
        /// </summary>
        private static HdlAstNode? BuildStatement(StatementSyntax? stmt, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            // Returns null only for a null statement, and every caller skips null children. Each
            // case uses a point span at the statement's start.
            if (stmt == null) return null;
            HdlAstSourceSpan span = MakeSpan(sourceMap, path, stmt.Line, stmt.Column);
            switch (stmt)
            {
                case BlockStatementSyntax block:
                    {
                        // The block name is copied when present. Child statements are added in
                        // source order.
                        HdlBlockStatementNode blockNode = new HdlBlockStatementNode { Language = language, Status = HdlAstNodeStatus.Partial, Span = span, BlockName = block.BlockName };
                        ApplyGrammarLink(blockNode, HdlAstNodeKind.BeginEndBlock, langKey);
                        foreach (StatementSyntax child in block.Statements)
                        {
                            HdlAstNode? childNode = BuildStatement(child, sourceMap, path, language, langKey);
                            if (childNode != null) blockNode.AddChild(childNode);
                        }
                        return blockNode;
                    }
                case IfStatementSyntax ifStmt:
                    {
                        // The condition keeps its raw text. Then and else branches are optional.
                        // An else branch that is itself an if statement goes through this case
                        // again and becomes a nested if node.
                        HdlIfStatementNode ifNode = new HdlIfStatementNode(ifStmt.ConditionText) { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(ifNode, HdlAstNodeKind.IfStatement, langKey);
                        if (ifStmt.ConditionExpression != null)
                        {
                            HdlExpressionAstNode cond = BuildExpression(ifStmt.ConditionExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Condition);
                            cond.RawText = ifStmt.ConditionText;
                            ifNode.SetConditionExpression(cond);
                        }
                        HdlAstNode? thenChild = BuildStatement(ifStmt.ThenStatement, sourceMap, path, language, langKey);
                        if (thenChild != null) ifNode.SetThen(thenChild);
                        HdlAstNode? elseChild = BuildStatement(ifStmt.ElseStatement, sourceMap, path, language, langKey);
                        if (elseChild != null) ifNode.SetElse(elseChild);
                        return ifNode;
                    }
                case CaseStatementSyntax caseStmt:
                    {
                        // The item count and the default flag are computed before the items are
                        // built, so they describe the syntax even though no item's status affects
                        // them. Labels are built in Condition context.
                        bool hasDefaultItem = caseStmt.CaseItems.Any(i => i.IsDefault);
                        HdlCaseStatementNode caseNode = new HdlCaseStatementNode(caseStmt.KindText, caseStmt.ExpressionText, caseStmt.CaseItems.Count, hasDefaultItem, caseStmt.QualifierText) { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(caseNode, HdlAstNodeKind.CaseStatement, langKey);
                        if (caseStmt.SelectorExpression != null)
                        {
                            HdlExpressionAstNode selector = BuildExpression(caseStmt.SelectorExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Condition);
                            selector.RawText = caseStmt.ExpressionText;
                            caseNode.SetSelectorExpression(selector);
                        }
                        foreach (CaseItemSyntax item in caseStmt.CaseItems)
                        {
                            // Each item gets a point span at its own position, and its body, when
                            // present, is set as a single child statement.
                            HdlCaseItemNode itemNode = new HdlCaseItemNode(item.IsDefault) { Language = language, Status = HdlAstNodeStatus.Partial, Span = MakeSpan(sourceMap, path, item.Line, item.Column) };
                            foreach (ExpressionSyntax label in item.LabelExpressions)
                            {
                                HdlExpressionAstNode labelNode = BuildExpression(label, sourceMap, path, language, langKey, HdlExpressionParseContext.Condition);
                                itemNode.AddLabelExpression(labelNode);
                            }
                            HdlAstNode? bodyChild = BuildStatement(item.Statement, sourceMap, path, language, langKey);
                            if (bodyChild != null) itemNode.SetBody(bodyChild);
                            caseNode.AddItem(itemNode);
                        }
                        return caseNode;
                    }
                case ProceduralAssignmentSyntax procAsn:
                    {
                        // Marked Complete even when one side failed to parse. An unparsed right
                        // side with captured text falls back to a raw expression child, as in
                        // continuous assignments.
                        HdlProceduralAssignmentNode asnNode = new HdlProceduralAssignmentNode(procAsn.OperatorText, procAsn.LeftText, procAsn.RightText) { Language = language, Status = HdlAstNodeStatus.Complete, Span = span, CompoundOperatorText = procAsn.CompoundOperatorText };
                        ApplyGrammarLink(asnNode, HdlAstNodeKind.ProceduralAssignment, langKey);
                        if (procAsn.LeftExpression != null)
                        {
                            HdlExpressionAstNode lhs = BuildExpression(procAsn.LeftExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Lhs);
                            lhs.RawText = procAsn.LeftText;
                            asnNode.SetLeftExpression(lhs);
                        }
                        if (procAsn.RightExpression != null)
                        {
                            HdlExpressionAstNode rhs = BuildExpression(procAsn.RightExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Rhs);
                            rhs.RawText = procAsn.RightText;
                            asnNode.SetRightExpression(rhs);
                        }
                        else if (!string.IsNullOrEmpty(procAsn.RightText))
                        {
                            HdlExpressionNode rawExpr = new HdlExpressionNode(procAsn.RightText) { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                            ApplyGrammarLink(rawExpr, HdlAstNodeKind.Expression, langKey);
                            asnNode.AddChild(rawExpr);
                        }
                        return asnNode;
                    }
                case ProceduralContinuousAssignmentSyntax procCont:
                    {
                        // The kind is copied from the parser. Unlike ordinary procedural
                        // assignments, an unparsed right side gets no raw-text fallback here.
                        HdlProceduralContinuousAssignmentNode contNode = new HdlProceduralContinuousAssignmentNode(procCont.Kind, procCont.LeftText, procCont.RightText) { Language = language, Status = HdlAstNodeStatus.Complete, Span = span };
                        ApplyGrammarLink(contNode, HdlAstNodeKind.ProceduralContinuousAssignment, langKey);
                        if (procCont.LeftExpression != null)
                        {
                            HdlExpressionAstNode lhs = BuildExpression(procCont.LeftExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Lhs);
                            lhs.RawText = procCont.LeftText;
                            contNode.SetLeftExpression(lhs);
                        }
                        if (procCont.RightExpression != null)
                        {
                            HdlExpressionAstNode rhs = BuildExpression(procCont.RightExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Rhs);
                            rhs.RawText = procCont.RightText;
                            contNode.SetRightExpression(rhs);
                        }
                        return contNode;
                    }
                case VoidCastStatementSyntax voidCast:
                    {
                        HdlVoidCastStatementNode voidNode = new HdlVoidCastStatementNode(voidCast.ExpressionText) { Language = language, Status = HdlAstNodeStatus.Complete, Span = span };
                        ApplyGrammarLink(voidNode, HdlAstNodeKind.VoidCastStatement, langKey);
                        if (voidCast.Expression != null)
                        {
                            HdlExpressionAstNode expr = BuildExpression(voidCast.Expression, sourceMap, path, language, langKey, HdlExpressionParseContext.Rhs);
                            expr.RawText = voidCast.ExpressionText;
                            voidNode.SetExpression(expr);
                        }
                        return voidNode;
                    }
                case AssertStatementSyntax assertStmt:
                    {
                        // The node keeps only the assertion kind and its condition, built in
                        // Condition context.
                        HdlAssertStatementNode assertNode = new HdlAssertStatementNode(assertStmt.Kind) { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(assertNode, HdlAstNodeKind.AssertStatement, langKey);
                        if (assertStmt.Condition != null)
                            assertNode.SetCondition(BuildExpression(assertStmt.Condition, sourceMap, path, language, langKey, HdlExpressionParseContext.Condition));
                        return assertNode;
                    }
                case DisableStatementSyntax disableStmt:
                    {
                        HdlDisableStatementNode node = new HdlDisableStatementNode(disableStmt.TargetName, disableStmt.IsFork) { Language = language, Status = HdlAstNodeStatus.Complete, Span = span };
                        ApplyGrammarLink(node, HdlAstNodeKind.DisableStatement, langKey);
                        return node;
                    }
                case EventTriggerStatementSyntax trig:
                    {
                        // An event trigger is Complete only when its target parsed; otherwise it
                        // keeps just the target text and is Partial.
                        HdlEventTriggerStatementNode node = new HdlEventTriggerStatementNode(trig.TargetText, trig.IsNonBlocking) { Language = language, Status = trig.Target != null ? HdlAstNodeStatus.Complete : HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(node, HdlAstNodeKind.EventTriggerStatement, langKey);
                        if (trig.Target != null)
                            node.SetTarget(BuildExpression(trig.Target, sourceMap, path, language, langKey, HdlExpressionParseContext.Normal));
                        return node;
                    }
                case BreakStatementSyntax:
                    {
                        HdlBreakStatementNode node = new HdlBreakStatementNode { Language = language, Status = HdlAstNodeStatus.Complete, Span = span };
                        ApplyGrammarLink(node, HdlAstNodeKind.BreakStatement, langKey);
                        return node;
                    }
                case ContinueStatementSyntax:
                    {
                        HdlContinueStatementNode node = new HdlContinueStatementNode { Language = language, Status = HdlAstNodeStatus.Complete, Span = span };
                        ApplyGrammarLink(node, HdlAstNodeKind.ContinueStatement, langKey);
                        return node;
                    }
                case ForkJoinStatementSyntax forkJoin:
                    {
                        // JoinAny and JoinNone map to their keywords, and every other kind maps to
                        // "join". Branches are added through AddStatement, not AddChild.
                        HdlForkJoinStatementNode node = new HdlForkJoinStatementNode
                        {
                            Language = language,
                            Status = HdlAstNodeStatus.Partial,
                            Span = span,
                            JoinKindText = forkJoin.Kind switch
                            {
                                ForkJoinKind.JoinAny => "join_any",
                                ForkJoinKind.JoinNone => "join_none",
                                _ => "join",
                            },
                        };
                        ApplyGrammarLink(node, HdlAstNodeKind.ForkJoinStatement, langKey);
                        foreach (StatementSyntax child in forkJoin.Statements)
                        {
                            HdlAstNode? childNode = BuildStatement(child, sourceMap, path, language, langKey);
                            if (childNode != null) node.AddStatement(childNode);
                        }
                        return node;
                    }
                case WaitStatementSyntax waitStmt:
                    {
                        // The condition keeps its raw text, and an optional body follows as one
                        // child.
                        HdlWaitStatementNode waitNode = new HdlWaitStatementNode(waitStmt.ConditionText) { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(waitNode, HdlAstNodeKind.WaitStatement, langKey);
                        if (waitStmt.ConditionExpression != null)
                        {
                            HdlExpressionAstNode cond = BuildExpression(waitStmt.ConditionExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Condition);
                            cond.RawText = waitStmt.ConditionText;
                            waitNode.SetConditionExpression(cond);
                        }
                        HdlAstNode? bodyChild = BuildStatement(waitStmt.Body, sourceMap, path, language, langKey);
                        if (bodyChild != null) waitNode.SetBody(bodyChild);
                        return waitNode;
                    }
                case ForStatementSyntax forStmt:
                    {
                        // The header is rebuilt from three text parts. Example: "i = 0", "i < 8"
                        // and "i++" give "i = 0; i < 8; i++". Only the condition is built as an
                        // expression; the init and step stay as text.
                        string loopHeader = $"{forStmt.InitText}; {forStmt.ConditionText}; {forStmt.StepText}";
                        HdlLoopStatementNode forNode = new HdlLoopStatementNode("for", loopHeader) { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(forNode, HdlAstNodeKind.LoopStatement, langKey);
                        if (forStmt.ConditionExpression != null)
                        {
                            HdlExpressionAstNode cond = BuildExpression(forStmt.ConditionExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Condition);
                            forNode.SetConditionExpression(cond);
                        }
                        HdlAstNode? forChild = BuildStatement(forStmt.Body, sourceMap, path, language, langKey);
                        if (forChild != null) forNode.AddChild(forChild);
                        return forNode;
                    }
                case WhileStatementSyntax whileStmt:
                    {
                        // While, repeat, do-while, forever and foreach all share the loop node
                        // type, told apart by a keyword string and a header text.
                        HdlLoopStatementNode whileNode = new HdlLoopStatementNode("while", whileStmt.ConditionText) { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(whileNode, HdlAstNodeKind.LoopStatement, langKey);
                        if (whileStmt.ConditionExpression != null)
                        {
                            HdlExpressionAstNode cond = BuildExpression(whileStmt.ConditionExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Condition);
                            whileNode.SetConditionExpression(cond);
                        }
                        HdlAstNode? whileChild = BuildStatement(whileStmt.Body, sourceMap, path, language, langKey);
                        if (whileChild != null) whileNode.AddChild(whileChild);
                        return whileNode;
                    }
                case RepeatStatementSyntax repeatStmt:
                    {
                        // The repeat count is stored through SetConditionExpression and built in
                        // Normal context, not Condition context.
                        HdlLoopStatementNode repeatNode = new HdlLoopStatementNode("repeat", repeatStmt.CountExpressionText) { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(repeatNode, HdlAstNodeKind.LoopStatement, langKey);
                        if (repeatStmt.CountExpression != null)
                        {
                            HdlExpressionAstNode count = BuildExpression(repeatStmt.CountExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Normal);
                            repeatNode.SetConditionExpression(count);
                        }
                        HdlAstNode? repeatChild = BuildStatement(repeatStmt.Body, sourceMap, path, language, langKey);
                        if (repeatChild != null) repeatNode.AddChild(repeatChild);
                        return repeatNode;
                    }
                case DoWhileStatementSyntax doWhileStmt:
                    {
                        HdlLoopStatementNode doWhileNode = new HdlLoopStatementNode("do-while", doWhileStmt.ConditionText) { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(doWhileNode, HdlAstNodeKind.LoopStatement, langKey);
                        if (doWhileStmt.ConditionExpression != null)
                        {
                            HdlExpressionAstNode cond = BuildExpression(doWhileStmt.ConditionExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Condition);
                            doWhileNode.SetConditionExpression(cond);
                        }
                        HdlAstNode? doWhileChild = BuildStatement(doWhileStmt.Body, sourceMap, path, language, langKey);
                        if (doWhileChild != null) doWhileNode.AddChild(doWhileChild);
                        return doWhileNode;
                    }
                case ForeverStatementSyntax foreverStmt:
                    {
                        // Forever has no header and no condition, only its body.
                        HdlLoopStatementNode foreverNode = new HdlLoopStatementNode("forever", "") { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(foreverNode, HdlAstNodeKind.LoopStatement, langKey);
                        HdlAstNode? foreverChild = BuildStatement(foreverStmt.Body, sourceMap, path, language, langKey);
                        if (foreverChild != null) foreverNode.AddChild(foreverChild);
                        return foreverNode;
                    }
                case ForeachStatementSyntax foreachStmt:
                    {
                        // Example: array text "mem" with iterators `i` and `j` gives the header
                        // "mem[i, j]". No expression is built.
                        string foreachHeader = foreachStmt.ArrayText + "[" + string.Join(", ", foreachStmt.IteratorNames) + "]";
                        HdlLoopStatementNode foreachNode = new HdlLoopStatementNode("foreach", foreachHeader) { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(foreachNode, HdlAstNodeKind.LoopStatement, langKey);
                        HdlAstNode? foreachChild = BuildStatement(foreachStmt.Body, sourceMap, path, language, langKey);
                        if (foreachChild != null) foreachNode.AddChild(foreachChild);
                        return foreachNode;
                    }
                case LocalDeclarationStatementSyntax localDecl:
                    {
                        // A single declarator returns its declaration node directly. An empty
                        // declaration list falls through to a wrapper with no children.
                        if (localDecl.Declarations.Count == 1)
                            return BuildDeclarationNode(localDecl.Declarations[0], sourceMap, path, language, langKey);
                        // `reg a = 1, b = 2;` - wrap multiple declarators in a single placeholder
                        // node; a single one is the common case and needs no wrapper at all.
                        HdlGenericAstNode multiNode = new HdlGenericAstNode(HdlAstNodeKind.Unknown) { Language = language, Status = HdlAstNodeStatus.Partial, Notes = "Wrapper for a comma-separated local declaration statement with more than one name.", Span = span };
                        foreach (DeclarationSyntax decl in localDecl.Declarations)
                            multiNode.AddChild(BuildDeclarationNode(decl, sourceMap, path, language, langKey));
                        return multiNode;
                    }
                case TaskCallStatementSyntax callStmt:
                    {
                        // Arguments are built in Normal context and added as children in order.
                        HdlTaskCallStatementNode callNode = new HdlTaskCallStatementNode(callStmt.Name) { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(callNode, HdlAstNodeKind.TaskCallStatement, langKey);
                        foreach (ExpressionSyntax arg in callStmt.Arguments)
                        {
                            HdlExpressionAstNode bodyArg = BuildExpression(arg, sourceMap, path, language, langKey, HdlExpressionParseContext.Normal);
                            callNode.AddChild(bodyArg);
                        }
                        return callNode;
                    }
                case EventControlStatementSyntax eventCtrl:
                    {
                        // Star sensitivity and the sensitivity entries are copied as given. The
                        // controlled statement, when present, becomes the node's single statement.
                        HdlEventControlStatementNode ctrlNode = new HdlEventControlStatementNode(eventCtrl.IsStarSensitivity, eventCtrl.SensitivityEntries) { Language = language, Status = HdlAstNodeStatus.Partial, Span = span };
                        ApplyGrammarLink(ctrlNode, HdlAstNodeKind.EventControlStatement, langKey);
                        HdlAstNode? ctrlChild = BuildStatement(eventCtrl.Statement, sourceMap, path, language, langKey);
                        if (ctrlChild != null) ctrlNode.SetStatement(ctrlChild);
                        return ctrlNode;
                    }
                default:
                    // Any statement kind without a case above becomes an Unknown generic node.
                    return new HdlGenericAstNode(HdlAstNodeKind.Unknown) { Language = language, Status = HdlAstNodeStatus.Unknown, Span = span };
            }
        }

        /// <summary>
        /// Builds one module/interface/checker instantiation node: its parameter overrides, an
        /// optional array range, and one instance node holding the port connections.
        /// </summary>
        internal static HdlModuleInstantiationNode BuildInstantiation(ModuleInstantiationSyntax inst, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            // Internal, so Build can reuse it for bind checker instantiations. Each call makes one
            // instantiation node with exactly one instance child. The extent starts at
            // ExtentStartLine and ExtentStartColumn, not at the span's position.
            HdlAstSourceSpan span = MakeSpan(sourceMap, path, inst.Line, inst.Column);
            HdlModuleInstantiationNode instNode = new HdlModuleInstantiationNode(inst.ModuleType, inst.ParameterOverrideText)
            {
                Language = language,
                Status = HdlAstNodeStatus.Partial,
                Notes = "Parameter override text is captured as raw text (v0.2.33); not validated against the target module's actual parameter list.",
                Span = span,
                Extent = MakeExtent(sourceMap, inst.ExtentStartLine, inst.ExtentStartColumn, inst.EndLine, inst.EndColumn),
                HasWildcardConnection = inst.HasWildcardConnection,
                HasCompleteConnectionList = inst.HasCompleteConnectionList
            };
            // The callee type name's own position, mapped back to original coordinates.
            HdlAstSourceSpan typeNameSpan = MakeSpan(sourceMap, path, inst.TypeNameLine, inst.TypeNameColumn);
            // Only the mapped line and column of the type name are kept, not its path.
            instNode.TypeNameLine = typeNameSpan.StartLine;
            instNode.TypeNameColumn = typeNameSpan.StartColumn;
            ApplyGrammarLink(instNode, HdlAstNodeKind.ModuleInstantiation, langKey);
            // An instance array such as `u[3:0]` stores its range as a constant-required range
            // expression.
            if (inst.ArrayRange != null)
                instNode.SetArrayRange(BuildRangeExpression(inst.ArrayRange, sourceMap, path, language, langKey));

            // Each override value is built in Parameter context. Its raw text and the type-like
            // flag are passed along too, so a type-valued override keeps its spelling.
            foreach (ParameterOverrideSyntax ovr in inst.ParameterOverrides)
            {
                HdlExpressionAstNode valueNode = BuildExpression(ovr.ValueExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Parameter);
                valueNode.RawText = ovr.ValueText;
                instNode.AddParameterOverride(ovr.Name, valueNode, ovr.ValueText, ovr.IsTypeLikeValue);
            }

            // An instance with no port connections is marked Unsupported; otherwise it is Partial.
            HdlModuleInstanceNode instanceNode = new HdlModuleInstanceNode(inst.InstanceName)
            {
                Language = language,
                Status = inst.PortConnections.Count > 0 ? HdlAstNodeStatus.Partial : HdlAstNodeStatus.Unsupported,
                Span = span
            };
            ApplyGrammarLink(instanceNode, HdlAstNodeKind.ModuleInstance, langKey);
            foreach (PortConnectionSyntax conn in inst.PortConnections)
            {
                // Each connection is Complete, even without a parsed actual. Actuals are built in
                // PortConnection context, keep their raw text, and each has its own point span.
                HdlPortConnectionNode connNode = new HdlPortConnectionNode(conn.FormalName, conn.ActualText)
                {
                    Language = language,
                    Status = HdlAstNodeStatus.Complete,
                    Span = MakeSpan(sourceMap, path, conn.Line, conn.Column)
                };
                ApplyGrammarLink(connNode, HdlAstNodeKind.PortConnection, langKey);
                if (conn.ActualExpression != null)
                {
                    HdlExpressionAstNode actualExpr = BuildExpression(conn.ActualExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.PortConnection);
                    actualExpr.RawText = conn.ActualText;
                    connNode.SetExpression(actualExpr);
                }
                instanceNode.AddChild(connNode);
            }
            instNode.AddChild(instanceNode);
            return instNode;
        }

        private static HdlAstNode BuildTaskOrFunction(TaskOrFunctionSyntax tf, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            HdlAstSourceSpan span = MakeSpanFromRange(sourceMap, path, tf.Line, tf.Column, tf.EndLine > 0 ? tf.EndLine : tf.Line, 0, 0);
            // Only function nodes keep a reference to the syntax object and the list of formal
            // names; task nodes keep just the name.
            HdlAstNode node = tf.IsFunction
                ? new HdlFunctionNode(tf.Name) { Declaration = tf, Formals = tf.Parameters.Select(p => p.Name).ToList() }
                : new HdlTaskNode(tf.Name);
            node.Language = language;
            // The body's statement tree lives on TaskOrFunctionSyntax.Body; this node stays
            // shallow and Partial.
            node.Status = HdlAstNodeStatus.Partial;
            node.Notes = tf.IsFunction
                ? "v0.3.13: the body is now structurally parsed into real statement nodes (assignments, if/else, begin/end, local declarations, loops, task/function calls) - see TaskOrFunctionSyntax.Body. Still Partial, not Complete: a few body constructs (fork/join, wait, disable, do-while, break/continue) are not modeled as their own statement kind and recover silently with no diagnostic, the same documented limitation always/initial blocks already have. This AST node itself stays shallow (no body children) - the real statement tree lives on the parser-layer TaskOrFunctionSyntax.Body, which HdlSemanticAnalyzer/HdlReferenceGraphBuilder/HdlSymbolTableBuilder consume directly."
                : "v0.3.13: the body is now structurally parsed into real statement nodes (assignments, if/else, begin/end, local declarations, loops, task/function calls) - see TaskOrFunctionSyntax.Body. Still Partial, not Complete: a few body constructs (fork/join, wait, disable, do-while, break/continue) are not modeled as their own statement kind and recover silently with no diagnostic, the same documented limitation always/initial blocks already have. This AST node itself stays shallow (no body children) - the real statement tree lives on the parser-layer TaskOrFunctionSyntax.Body, which HdlSemanticAnalyzer/HdlReferenceGraphBuilder/HdlSymbolTableBuilder consume directly.";
            node.Span = span;
            // node.Kind is used so that tasks and functions each link to their own production.
            ApplyGrammarLink(node, node.Kind, langKey);
            return node;
        }

        private static HdlGenerateBlockNode BuildGenerateRegion(GenerateRegionSyntax gen, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            // A region that fell back to opaque parsing is Partial; otherwise it is Complete. The
            // span runs to EndLine, or stays on the header line when EndLine is unset.
            HdlGenerateBlockNode node = new HdlGenerateBlockNode
            {
                Language = language,
                Status = gen.IsOpaqueFallback ? HdlAstNodeStatus.Partial : HdlAstNodeStatus.Complete,
                Notes = gen.IsOpaqueFallback
                    ? "'endgenerate' was never found - only the content parsed before the parser gave up is modeled; the region's true boundary is unconfirmed."
                    : "Declarations, assigns, procedural blocks, instances, typedefs, and nested generate-if/for/case are modeled - see this node's own Declarations/Assignments/ProceduralBlocks/Instantiations/NestedForLoops/NestedConditionals/NestedCases.",
                Span = MakeSpanFromRange(sourceMap, path, gen.Line, gen.Column, gen.EndLine > 0 ? gen.EndLine : gen.Line, 0, 0),
            };
            ApplyGrammarLink(node, HdlAstNodeKind.GenerateBlock, langKey);
            // No defparam delegate is passed, so PopulateGenerateBody skips defparams here. The
            // loop below adds them as plain children after the body items.
            PopulateGenerateBody(gen.Body, sourceMap, path, language, langKey,
                node.AddDeclaration, node.AddAssignment, node.AddProceduralBlock, node.AddInstantiation,
                node.AddNestedForLoop, node.AddNestedConditional, node.AddNestedCase);
            foreach (DefparamStatementSyntax dp in gen.Body.Defparams)
            {
                node.AddChild(BuildDefparam(dp, sourceMap, path, language, langKey));
            }

            return node;
        }

        private static HdlGenerateCaseNode BuildGenerateCase(GenerateCaseSyntax gen, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            // The case node and its items get no Span here. The case expression and item labels
            // are built in Constant context.
            HdlGenerateCaseNode node = new HdlGenerateCaseNode { Language = language, Status = HdlAstNodeStatus.Complete, CaseKeyword = gen.CaseKeyword };
            if (gen.CaseExpression != null)
                node.SetCaseExpression(BuildExpression(gen.CaseExpression, sourceMap, path, language, langKey, HdlExpressionParseContext.Constant));
            foreach (GenerateCaseItemSyntax item in gen.Items)
            {
                HdlGenerateCaseItemNode itemNode = new HdlGenerateCaseItemNode(item.IsDefault, item.BlockLabel) { Language = language, Status = HdlAstNodeStatus.Complete };
                foreach (ExpressionSyntax label in item.Labels)
                    itemNode.AddLabel(BuildExpression(label, sourceMap, path, language, langKey, HdlExpressionParseContext.Constant));
                // Each item's body is filled through the item's own delegates, defparams included,
                // so nested generate constructs recurse through PopulateGenerateBody.
                PopulateGenerateBody(item.Body, sourceMap, path, language, langKey,
                    itemNode.AddDeclaration, itemNode.AddAssignment, itemNode.AddProceduralBlock, itemNode.AddInstantiation,
                    itemNode.AddNestedForLoop, itemNode.AddNestedConditional, itemNode.AddNestedCase, itemNode.AddDefparam);
                node.AddItem(itemNode);
            }
            return node;
        }

        private static HdlGenerateForNode BuildGenerateFor(GenerateForSyntax gen, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            // The genvar name, compare operator, step operator and label are copied as text. Init,
            // bound and step values are each optional and are built in Constant context.
            HdlGenerateForNode node = new HdlGenerateForNode(gen.GenVar, gen.CompareOp, gen.StepOp, gen.BlockLabel) { Language = language, Status = HdlAstNodeStatus.Complete };
            if (gen.InitValue != null)
                node.SetInitValue(BuildExpression(gen.InitValue, sourceMap, path, language, langKey, HdlExpressionParseContext.Constant));
            if (gen.BoundValue != null)
                node.SetBoundValue(BuildExpression(gen.BoundValue, sourceMap, path, language, langKey, HdlExpressionParseContext.Constant));
            if (gen.StepValue != null)
                node.SetStepValue(BuildExpression(gen.StepValue, sourceMap, path, language, langKey, HdlExpressionParseContext.Constant));
            PopulateGenerateBody(gen.Body, sourceMap, path, language, langKey,
                node.AddDeclaration, node.AddAssignment, node.AddProceduralBlock, node.AddInstantiation,
                node.AddNestedForLoop, node.AddNestedConditional, node.AddNestedCase, node.AddDefparam);
            return node;
        }

        private static HdlGenerateIfNode BuildGenerateIf(GenerateIfSyntax gen, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey)
        {
            // Then and else labels are copied. The condition is built in Constant context.
            HdlGenerateIfNode node = new HdlGenerateIfNode(gen.ThenLabel, gen.ElseLabel) { Language = language, Status = HdlAstNodeStatus.Complete };
            if (gen.Condition != null)
                node.SetCondition(BuildExpression(gen.Condition, sourceMap, path, language, langKey, HdlExpressionParseContext.Constant));
            // The two branches are filled separately with their own delegate sets. ElseBody is
            // passed even when no else was written, so it must be non-null; an empty body adds
            // nothing.
            PopulateGenerateBody(gen.ThenBody, sourceMap, path, language, langKey,
                node.AddThenDeclaration, node.AddThenAssignment, node.AddThenProceduralBlock, node.AddThenInstantiation,
                node.AddThenNestedForLoop, node.AddThenNestedConditional, node.AddThenNestedCase, node.AddThenDefparam);
            PopulateGenerateBody(gen.ElseBody, sourceMap, path, language, langKey,
                node.AddElseDeclaration, node.AddElseAssignment, node.AddElseProceduralBlock, node.AddElseInstantiation,
                node.AddElseNestedForLoop, node.AddElseNestedConditional, node.AddElseNestedCase, node.AddElseDefparam);
            return node;
        }

        /// <summary>
        /// Works with BuildGenerateFor, BuildGenerateIf and BuildGenerateCase, which call it for
        /// their own bodies, so nesting can go to any depth. The delegates decide which list on
        /// which node receives each built child. The same walk thus fills a region, a loop, a case
        /// item, or either branch of an if.
        /// </summary>
        private static void PopulateGenerateBody(
            GenerateBodySyntax bodySyntax, HdlSourceMap sourceMap, string path, HdlLanguageMode language, string langKey,
            Action<HdlAstNode> addDeclaration,
            Action<HdlContinuousAssignmentNode> addAssignment,
            Action<HdlAstNode> addProceduralBlock,
            Action<HdlModuleInstantiationNode> addInstantiation,
            Action<HdlGenerateForNode> addNestedFor,
            Action<HdlGenerateIfNode> addNestedIf,
            Action<HdlGenerateCaseNode> addNestedCase,
            Action<HdlDefparamNode>? addDefparam = null)
        {
            // Defparams are built first, and only when a delegate is supplied. The top-level
            // region passes none and attaches its defparams itself.
            if (addDefparam != null)
            {
                foreach (DefparamStatementSyntax dp in bodySyntax.Defparams)
                {
                    addDefparam(BuildDefparam(dp, sourceMap, path, language, langKey));
                }
            }

            // After defparams the order is fixed: declarations, assignments, procedural blocks,
            // instantiations, nested for loops, nested ifs, nested cases.
            foreach (DeclarationSyntax decl in bodySyntax.Declarations)
                addDeclaration(BuildDeclarationNode(decl, sourceMap, path, language, langKey));
            foreach (AssignmentSyntax asn in bodySyntax.Assignments)
                addAssignment(BuildContinuousAssignment(asn, sourceMap, path, language, langKey));
            foreach (ProceduralBlockSyntax pb in bodySyntax.ProceduralBlocks)
                addProceduralBlock(BuildProceduralBlock(pb, sourceMap, path, language, langKey));
            foreach (ModuleInstantiationSyntax inst in bodySyntax.Instantiations)
                addInstantiation(BuildInstantiation(inst, sourceMap, path, language, langKey));
            foreach (GenerateForSyntax gen in bodySyntax.NestedForLoops)
                addNestedFor(BuildGenerateFor(gen, sourceMap, path, language, langKey));
            foreach (GenerateIfSyntax gen in bodySyntax.NestedConditionals)
                addNestedIf(BuildGenerateIf(gen, sourceMap, path, language, langKey));
            foreach (GenerateCaseSyntax gen in bodySyntax.NestedCases)
                addNestedCase(BuildGenerateCase(gen, sourceMap, path, language, langKey));
        }
    }
}
