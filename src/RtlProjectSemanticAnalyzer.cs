/*
 * Runs project-wide semantic checks over a module index that has already been built, and collects
 * every finding into one list instead of throwing. Analyze first walks each resolved instantiation
 * and compares its port connections against the target module's declared ports. It then checks
 * package imports. Last, for each primary definition that has an AST and is not a black-box IP
 * module, it runs the output-drive and generate-constant checks. All port checks read the same
 * effective connection list, and cancellation is polled per parent module and per definition, so a
 * cancelled run throws before returning anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;

namespace TalnoLor
{
    /// <summary>
    /// Stateless: every check appends to the caller's list, and the internal checks take role
    /// strings so other callers can label the related locations their own way.
    /// </summary>
    internal static class RtlProjectSemanticAnalyzer
    {
        /// <summary>
        /// Diagnostics come out grouped by stage: connection findings first, then import findings,
        /// then per-definition findings. A new list is returned each call, empty when nothing is
        /// found.
        /// </summary>
        public static List<HdlSyntaxError> Analyze(RtlProjectModuleIndex index, CancellationToken cancellationToken = default)
        {
            var diagnostics = new List<HdlSyntaxError>();
            CheckInstanceConnections(index, diagnostics, cancellationToken);
            CheckPackageImports(index, diagnostics, cancellationToken);
            foreach (var defName in index.DefinitionsByName.Keys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // When a name has several definitions, only the primary one gets the
                // per-definition checks; a null primary skips the name.
                var def = index.GetPrimaryDefinition(defName);
                // The AST is required because both checks below walk module children, and
                // black-box IP modules are excluded since their bodies are not analysed.
                if (def is not null && index.AstByDefinition.TryGetValue(def, out var moduleNode)
                    && !index.IpBlackBoxModules.Contains(defName))
                {
                    CheckOutputNotDriven(index, def, moduleNode, diagnostics);
                    CheckGenerateConstants(def, moduleNode, index, diagnostics);
                }
            }
            return diagnostics;
        }

        static void CheckInstanceConnections(
            RtlProjectModuleIndex index,
            List<HdlSyntaxError> diagnostics,
            CancellationToken cancellationToken = default)
        {
            // Shared by every instance in this run, keyed by instantiation node and port name, so
            // CheckOmittedPorts reports a given omitted port of a given node only once.
            var reportedOmitted = new HashSet<(HdlModuleInstantiationNode, string)>();
            foreach (var instances in index.InstancesByParentModule.Values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var inst in instances)
                {
                    // Instances inside black-box parents are skipped, as are unresolved instances
                    // and those without a syntax node, because there is no declared port list to
                    // compare against.
                    if (index.IpBlackBoxModules.Contains(inst.ParentModuleName)) continue;
                    if (!inst.IsResolved || inst.ResolvedDefinition is null || inst.InstantiationNode is null) continue;
                    var targetDef = inst.ResolvedDefinition;
                    // Only the first instance node under the instantiation is used; with none, the
                    // instance is skipped.
                    var instNode = inst.InstantiationNode
                        .Children.OfType<HdlModuleInstanceNode>().FirstOrDefault();
                    if (instNode is null) continue;

                    // The scope comes from the parent's primary definition, falling back to the
                    // target's definition; if no scope is registered, enclosingScope stays at its
                    // default.
                    index.ScopeByDefinition.TryGetValue(index.GetPrimaryDefinition(inst.ParentModuleName) ?? targetDef, out var enclosingScope);
                    // Every later check reads this list rather than instNode's raw connections;
                    // Effective also receives the diagnostics list so it can add its own findings.
                    var connections = RtlProjectWildcardConnections.Effective(
                        inst.InstantiationNode, instNode, targetDef, enclosingScope, inst, diagnostics);
                    // True only when the instance and target share a file path (compared
                    // case-insensitively), the instance is not under a generate scope and is not
                    // an instance array; in that case only the unknown-port check is skipped.
                    var deferToSingleFileCheck = string.Equals(
                            inst.FilePath, targetDef.FilePath, StringComparison.OrdinalIgnoreCase)
                        && inst.GeneratedScopePath is null
                        && inst.InstantiationNode.ArrayRange is null;
                    CheckNamedPortsExist(
                        inst, targetDef, connections, deferToSingleFileCheck, diagnostics);
                    CheckOrderedPortCount(inst, targetDef, connections, diagnostics);
                    CheckPortDirectionMisuse(inst, targetDef, connections, diagnostics);
                    // The parent's language picks between the SystemVerilog and Verilog codes of
                    // the empty-input and omitted-port checks; the target's language is used when
                    // the parent has no primary definition.
                    var parentLanguage = index.GetPrimaryDefinition(inst.ParentModuleName)?.Language
                                         ?? targetDef.Language;
                    CheckEmptyInputConnection(inst, targetDef, connections, parentLanguage, diagnostics);
                    CheckOmittedPorts(index, inst, targetDef, connections, parentLanguage, diagnostics, reportedOmitted);
                }
            }
        }

        // -- V1364_0077: named port connection must name an existing port -----
        internal static void CheckNamedPortsExist(
            RtlProjectInstanceReference inst,
            RtlProjectModuleDefinition targetDef,
            List<HdlPortConnectionNode> connections,
            bool deferToSingleFileCheck,
            List<HdlSyntaxError> diagnostics,
            string moduleDefRole = "moduleDefinition",
            string instanceRole = "instance")
        {
            // Returns before the port-list test, so a deferred instance yields nothing here
            // whatever its connections are.
            if (deferToSingleFileCheck)
                return;
            // Only check when the target's port list is fully known.
            if (!targetDef.HasCompletePortList) return;
            foreach (var conn in connections)
            {
                // Ordered connections have no formal name and are skipped; names are matched with
                // ordinal, case-sensitive equality.
                if (conn.FormalName is not null)
                {
                    var found = targetDef.Ports.Any(p => p.Name == conn.FormalName);
                    if (!found)
                    {
                        var diag = RtlProjectModuleIndexBuilder.MakeDiagnostic(
                            inst.FilePath, RtlLanguage.Verilog, ConnLine(conn, inst),
                            $"Instance '{inst.DisplayName}' of module '{inst.InstanceType}' connects to port " +
                            $"'{conn.FormalName}', which is not declared on '{inst.InstanceType}' (defined in " +
                            $"'{Path.GetFileName(targetDef.FilePath)}').",
                            "V1364_0077",
                            "Named port connection references unknown port");
                        // Instance name and port name are kept as stable arguments alongside the
                        // formatted message.
                        diag.StableArguments = [inst.DisplayName, conn.FormalName];
                        // Two related locations are attached: the module declaration and the
                        // instance, each with its role string.
                        diag.RelatedLocations.Add(new HdlRelatedLocation(
                            moduleDefRole, targetDef.FilePath, targetDef.Line, targetDef.Column,
                            $"Module '{inst.InstanceType}' declared here."));
                        diag.RelatedLocations.Add(new HdlRelatedLocation(
                            instanceRole, inst.FilePath, inst.Line, inst.Column,
                            $"Instance '{inst.DisplayName}' declared here."));
                        diagnostics.Add(diag);
                    }
                }
            }
        }

        // -- V1364_0078: ordered port list has more connections than ports ----
        internal static void CheckOrderedPortCount(
            RtlProjectInstanceReference inst,
            RtlProjectModuleDefinition targetDef,
            List<HdlPortConnectionNode> connections,
            List<HdlSyntaxError> diagnostics,
            string moduleDefRole = "moduleDefinition")
        {
            // An empty list returns early, and so does any list with a named connection, so mixed
            // named/ordered lists are never counted here.
            if (connections.Count == 0) return;
            // Ordered list: all connections have no FormalName.
            if (connections.Any(c => c.FormalName is not null)) return;
            // Example: a module with 3 ports and 4 ordered connections gives "4 ordered port
            // connection(s) … declares 3 port(s)"; the report uses the instance line, not a
            // connection line.
            var portCount = targetDef.Ports.Count;
            var connCount = connections.Count;
            if (connCount > portCount)
            {
                var diag = RtlProjectModuleIndexBuilder.MakeDiagnostic(
                    inst.FilePath, RtlLanguage.Verilog, inst.Line,
                    $"Instance '{inst.DisplayName}' of module '{inst.InstanceType}' has {connCount} ordered port " +
                    $"connection(s), but '{inst.InstanceType}' declares {portCount} port(s).",
                    "V1364_0078",
                    "Too many ordered port connections");
                diag.RelatedLocations.Add(new HdlRelatedLocation(
                    moduleDefRole, targetDef.FilePath, targetDef.Line, targetDef.Column,
                    $"Module '{inst.InstanceType}' declared here."));
                diagnostics.Add(diag);
            }
            // connCount < portCount is allowed - unconnected ports get warnings.
        }

        // -- PROJ0009: direction misuse (output/inout to non-assignable, input to unknown) ----
        internal static void CheckPortDirectionMisuse(
            RtlProjectInstanceReference inst,
            RtlProjectModuleDefinition targetDef,
            List<HdlPortConnectionNode> connections,
            List<HdlSyntaxError> diagnostics)
        {
            // Named connections find their port by name; unnamed ones by their index i in the
            // whole list. So with 2 ports, a third ordered connection maps to null and is skipped,
            // leaving it to CheckOrderedPortCount.
            var ports = targetDef.Ports;
            for (int i = 0; i < connections.Count; i++)
            {
                var conn = connections[i];
                RtlProjectPortDeclaration? port = conn.FormalName is not null
                    ? ports.FirstOrDefault(p => p.Name == conn.FormalName)
                    : (i < ports.Count ? ports[i] : null);
                if (port is null) continue;

                var actualExpr = conn.Expression;
                // A null expression (an empty connection) is not flagged here; only a present
                // expression that fails IsAssignableShape is.
                if (port.Direction is "output" or "inout")
                {
                    // Output/inout connected to a constant or other non-assignable expression
                    // is clearly wrong.
                    if (actualExpr is not null && !IsAssignableShape(actualExpr))
                    {
                        // Literals get the wording "a constant"; every other rejected shape is
                        // described generically.
                        var shape = actualExpr switch
                        {
                            HdlLiteralExpressionNode => "a constant",
                            _ => "a non-assignable expression",
                        };
                        // Reported as a warning at column 0 on the connection's own line, quoting
                        // the actual text as written.
                        diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                            inst.FilePath, RtlLanguage.Verilog, ConnLine(conn, inst),
                            $"Instance '{inst.DisplayName}' of module '{inst.InstanceType}': {port.Direction} port " +
                            $"'{port.Name}' is connected to {shape} ('{conn.ActualText}'), which cannot be driven.",
                            "PROJ0009", "Port direction misuse", HdlDiagnosticSeverity.Warning, 0));
                    }
                }
                else if (port.Direction == "input")
                {
                    // Input connected to an error or unknown-shape expression.
                    if (actualExpr is HdlErrorExpressionNode or HdlUnknownExpressionNode)
                    {
                        // Only error and unknown expression nodes are flagged for inputs; any
                        // parsed expression, including a literal, is accepted.
                        diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                            inst.FilePath, RtlLanguage.Verilog, ConnLine(conn, inst),
                            $"Instance '{inst.DisplayName}' of module '{inst.InstanceType}': input port '{port.Name}' " +
                            $"is connected to an unrecognized expression ('{conn.ActualText}').",
                            "PROJ0009", "Port direction misuse", HdlDiagnosticSeverity.Warning, 0));
                    }
                }
            }
        }

        // -- SV1800_0227 / V1364_0119: empty input connection (.port()) ----
        internal static void CheckEmptyInputConnection(
            RtlProjectInstanceReference inst,
            RtlProjectModuleDefinition targetDef,
            List<HdlPortConnectionNode> connections,
            RtlLanguage language,
            List<HdlSyntaxError> diagnostics,
            string moduleDefRole = "moduleDefinition",
            string instanceRole = "instance")
        {
            // Without a complete port list, an absent port cannot be told apart from an unknown
            // one, so the check is skipped.
            if (!targetDef.HasCompletePortList) return;
            // Code choice follows the parent's language passed in by the caller, not the target
            // module's.
            var code = language == RtlLanguage.SystemVerilog ? "SV1800_0227" : "V1364_0119";
            foreach (var conn in connections)
            {
                if (conn.FormalName is null) continue; // ordered lists have no empty slot syntax
                // Empty means no actual text and no expression: '.a()' qualifies, while
                // '.a(16'd0)' has text and is skipped.
                if (conn.ActualText.Length > 0 || conn.Expression is not null) continue;
                var port = targetDef.Ports.FirstOrDefault(p => p.Name == conn.FormalName);
                // Only inputs are reported; empty outputs or inouts, and names not on the target,
                // are left alone here.
                if (port is null || port.Direction != "input") continue;

                // Points at the include file the connection was lexed from, when there is one, so
                // the location matches the physical source.
                var file = PhysicalPath(conn.Span, inst.FilePath);
                var diag = RtlProjectModuleIndexBuilder.MakeDiagnostic(
                    file, language, ConnLine(conn, inst),
                    $"Instance '{inst.DisplayName}' of module '{inst.InstanceType}': input port " +
                    $"'{port.Name}' is left unconnected (the connection '.{port.Name}()' is empty).",
                    code,
                    "Input port connection is empty",
                    HdlDiagnosticSeverity.Warning,
                    conn.Span.StartColumn);
                diag.Details = $"'{port.Name}' is declared as an input of module '{inst.InstanceType}', and the " +
                               "named connection supplies no actual at all, so the input has no driver. " +
                               "A connection whose value is zero (for example 16'd0) drives it; an empty '()' " +
                               "leaves it floating. The syntax is legal, so this is a warning you can suppress.";
                diag.StableArguments = [inst.DisplayName, port.Name];
                diag.RelatedLocations.Add(new HdlRelatedLocation(
                    moduleDefRole, targetDef.FilePath, targetDef.Line, targetDef.Column,
                    $"Module '{inst.InstanceType}' declared here."));
                // The instance location also resolves through the include path of the
                // instantiation node when that node exists.
                diag.RelatedLocations.Add(new HdlRelatedLocation(
                    instanceRole, inst.InstantiationNode is null ? inst.FilePath
                        : PhysicalPath(inst.InstantiationNode.Span, inst.FilePath),
                    inst.Line, inst.Column,
                    $"Instance '{inst.DisplayName}' declared here."));
                diagnostics.Add(diag);
            }
        }

        // -- SV1800_0231 / V1364_0122: port omitted from the explicit list --
        //
        // A port the instance never mentions is left unconnected. The syntax is legal, so
        // this is a warning. Wildcard and incomplete connection lists, mixed named/ordered
        // lists, redefinitions whose port lists disagree, ordered lists against non-ANSI
        // headers, unknown port names and ports of unknown direction are left alone.
        internal static void CheckOmittedPorts(
            RtlProjectModuleIndex index,
            RtlProjectInstanceReference inst,
            RtlProjectModuleDefinition targetDef,
            List<HdlPortConnectionNode> connections,
            RtlLanguage language,
            List<HdlSyntaxError> diagnostics,
            HashSet<(HdlModuleInstantiationNode, string)>? reported,
            string moduleDefRole = "moduleDefinition",
            string instanceRole = "instance")
        {
            var node = inst.InstantiationNode;
            // Needs a syntax node with a complete connection list and no wildcard, since otherwise
            // unmentioned ports cannot be identified.
            if (node is null || !node.HasCompleteConnectionList || node.HasWildcardConnection)
                return;
            if (!targetDef.HasCompletePortList) return;

            // When the module is defined more than once, every definition has to carry the
            // same ports, in the same order.
            if (index.DefinitionsByName.TryGetValue(targetDef.Name, out var peers)
                && peers.Count > 1
                && peers.Any(d => !d.Ports.Select(p => p.Name)
                                      .SequenceEqual(targetDef.Ports.Select(p => p.Name), StringComparer.Ordinal)))
            {
                return;
            }

            var namedCount = connections.Count(c => c.FormalName is not null);
            var unnamedCount = connections.Count - namedCount;
            // Mixed named and ordered lists are skipped entirely.
            if (namedCount > 0 && unnamedCount > 0) return;

            List<RtlProjectPortDeclaration> omitted;
            // A complete but empty connection list has no unnamed entries, so it takes the named
            // branch below and every port counts as omitted.
            if (unnamedCount > 0)
            {
                // Ordered list: only the ports past the last connection are omitted, and only
                // when the module's AST is known and all its ports are ANSI-style.
                if (connections.Count >= targetDef.Ports.Count) return;
                // Example: 5 ports and 3 ordered connections omit ports at indices 3 and 4, but
                // only if the module's AST exists and every port node is ANSI-style.
                if (!index.AstByDefinition.TryGetValue(targetDef, out var moduleNode)
                    || moduleNode.Children.OfType<HdlPortNode>().Any(p => !p.IsAnsiStyle))
                {
                    return;
                }
                omitted = targetDef.Ports.Skip(connections.Count).ToList();
            }
            else
            {
                // Duplicate formal names collapse in the set.
                var named = new HashSet<string>(StringComparer.Ordinal);
                foreach (var conn in connections) named.Add(conn.FormalName!);
                // A name with no match is reported as an unknown port (V1364_0077).
                if (named.Any(n => !targetDef.Ports.Any(p => p.Name == n))) return;
                // Example: ports a, b, c with connections .a and .c leave b omitted.
                omitted = targetDef.Ports.Where(p => !named.Contains(p.Name)).ToList();
            }

            var code = language == RtlLanguage.SystemVerilog ? "SV1800_0231" : "V1364_0122";
            // Prefers the instance node's own name, falling back to the name held on the
            // reference.
            var instanceName = node.Children.OfType<HdlModuleInstanceNode>().FirstOrDefault()?.InstanceName
                               ?? inst.InstanceName;
            var file = PhysicalPath(node.Span, inst.FilePath);
            foreach (var port in omitted)
            {
                // Unnamed ports and ports of unknown direction are never reported.
                if (port.Name.Length == 0) continue;
                if (port.Direction == "unknown") continue;
                // An instantiation seen more than once reports each omitted port only once.
                if (reported is not null && !reported.Add((node, port.Name))) continue;
                var diag = RtlProjectModuleIndexBuilder.MakeDiagnostic(
                    file, language, inst.Line,
                    $"Instance '{instanceName}' of module '{inst.InstanceType}' omits {port.Direction} port " +
                    $"'{port.Name}' from its connection list.",
                    code,
                    "Port omitted from instance connection list",
                    HdlDiagnosticSeverity.Warning,
                    inst.Column);
                // "an" is used for input, output and inout; any other direction string gets "a".
                diag.Details = $"'{port.Name}' is declared as {(port.Direction is "input" or "output" or "inout" ? "an" : "a")} " +
                               $"{port.Direction} of module '{inst.InstanceType}', and " +
                               $"instance '{instanceName}' does not mention it, so the port is left unconnected. " +
                               $"Connect it, or write '.{port.Name}()' to leave it open on purpose. The syntax is " +
                               "legal, so this is a warning you can suppress.";
                diag.StableArguments = [instanceName, port.Name];
                // Points at the port's own declaration when its line is known, otherwise at the
                // module header.
                diag.RelatedLocations.Add(new HdlRelatedLocation(
                    moduleDefRole, targetDef.FilePath, port.Line > 0 ? port.Line : targetDef.Line,
                    port.Line > 0 ? port.Column : targetDef.Column,
                    $"Port '{port.Name}' of module '{inst.InstanceType}' declared here."));
                diag.RelatedLocations.Add(new HdlRelatedLocation(
                    instanceRole, file, inst.Line, inst.Column,
                    $"Instance '{instanceName}' declared here."));
                diagnostics.Add(diag);
            }
        }

        // The include file the span was lexed from, falling back to the instantiating file.
        static string PhysicalPath(HdlAstSourceSpan span, string fallback)
        {
            // Include spans with an empty path fall back too; include paths are normalised before
            // use.
            return span.IsFromInclude && span.FilePath.Length > 0
                ? RtlProjectModuleIndexBuilder.NormalizePath(span.FilePath)
                : fallback;
        }

        // The connection's own line, falling back to the instance line.
        internal static int ConnLine(HdlPortConnectionNode conn, RtlProjectInstanceReference inst)
            => conn.Span.StartLine > 0 ? conn.Span.StartLine : inst.Line;

        // -- output port is never driven ---------------------
        static void CheckOutputNotDriven(
            RtlProjectModuleIndex index,
            RtlProjectModuleDefinition def,
            HdlModuleNode moduleNode,
            List<HdlSyntaxError> diagnostics)
        {
            // Modules without an output port skip the drive analysis entirely.
            var hasOutput = def.Ports.Any(p => p.Direction is "output");
            if (!hasOutput) return;

            // Drive facts are computed with the project-wide port index, so drives through child
            // instances can be taken into account.
            var facts = HdlOutputDriveAnalyzer.FindOutputDriveFacts(moduleNode, index.ModulePortIndex);
            foreach (var fact in facts)
            {
                // Only facts proven undriven are reported; uncertain ones produce nothing.
                if (!fact.IsProvenUndriven)
                    continue;
                diagnostics.Add(HdlOutputDriveAnalyzer.BuildDiagnostic(
                    fact, def.FilePath, def.Language, def.Line,
                    HdlDiagnosticSourceStage.ProjectAnalyzer));
            }
        }

        /// <summary>
        /// Uses the node's own start line when known, otherwise the module's declaration line.
        /// </summary>
        static int LineOf(HdlAstNode node, RtlProjectModuleDefinition def)
        {
            if (node.Span.StartLine > 0)
                return node.Span.StartLine;
            return def.Line;
        }

        // -- V1364_0082: generate condition references a non-constant identifier ----
        static void CheckGenerateConstants(
            RtlProjectModuleDefinition def,
            HdlModuleNode moduleNode,
            RtlProjectModuleIndex index,
            List<HdlSyntaxError> diagnostics)
        {
            // Only generate blocks that are direct children of the module are examined.
            var generateBlocks = moduleNode.Children.OfType<HdlGenerateBlockNode>().ToList();
            if (generateBlocks.Count == 0) return;

            // Build the set of known constant names: parameters, localparams, genvars,
            // plus imported package symbols.
            var constantNames = new HashSet<string>(StringComparer.Ordinal);
            // Module parameters and genvar signals seed the set of names allowed in generate
            // control expressions.
            foreach (var p in def.Parameters)
                constantNames.Add(p.Name);
            foreach (var s in def.Signals)
            {
                if (s.Kind == HdlEngine.Symbols.HdlSymbolKind.Genvar)
                    constantNames.Add(s.Name);
            }
            // Include imported package constants/parameters.
            foreach (var import in moduleNode.Children.OfType<HdlImportDeclarationNode>())
            {
                foreach (var (pkg, sym) in import.Imports)
                {
                    if (!index.PackagesByName.TryGetValue(pkg, out var pkgDef))
                        continue;
                    // "*" brings in every symbol of the package; a named symbol is added only if
                    // the package has it, and a missing package adds nothing here.
                    if (sym == "*")
                        constantNames.UnionWith(pkgDef.SymbolNames);
                    else if (pkgDef.SymbolNames.Contains(sym))
                        constantNames.Add(sym);
                }
            }

            // Collect generate body names, including generate-scoped parameters
            // (from for/if/case blocks).
            foreach (var gen in generateBlocks)
            {
                // Names are collected from all blocks before any is checked, into one flat set, so
                // a localparam in any generate scope is accepted in every other scope and depth of
                // this module.
                CollectGenerateScopedConstantNames(gen.Declarations, constantNames);
                CollectGenvarNames(gen.NestedForLoops, gen.NestedConditionals, gen.NestedCases, constantNames);
            }

            // Check each generate block's control expressions.
            foreach (var gen in generateBlocks)
            {
                CheckGenerateConstantsInBody(def, gen.NestedForLoops, gen.NestedConditionals,
                    gen.NestedCases, constantNames, diagnostics);
            }
        }

        /// <summary>
        /// Recurses through for-loop bodies, both branches of each if, and each case item, adding
        /// genvars and scoped parameter names.
        /// </summary>
        static void CollectGenvarNames(
            List<HdlGenerateForNode> forLoops,
            List<HdlGenerateIfNode> conditionals,
            List<HdlGenerateCaseNode> cases,
            HashSet<string> names)
        {
            foreach (var fl in forLoops)
            {
                // A loop with an empty genvar contributes no name but its body is still walked.
                if (!string.IsNullOrEmpty(fl.GenVar))
                    names.Add(fl.GenVar);
                CollectGenerateScopedConstantNames(fl.Declarations, names);
                CollectGenvarNames(fl.NestedForLoops, fl.NestedConditionals, fl.NestedCases, names);
            }
            foreach (var ci in conditionals)
            {
                CollectGenerateScopedConstantNames(ci.ThenDeclarations, names);
                CollectGenerateScopedConstantNames(ci.ElseDeclarations, names);
                CollectGenvarNames(ci.ThenNestedForLoops, ci.ThenNestedConditionals, ci.ThenNestedCases, names);
                CollectGenvarNames(ci.ElseNestedForLoops, ci.ElseNestedConditionals, ci.ElseNestedCases, names);
            }
            foreach (var cs in cases)
                foreach (var item in cs.Items)
                {
                    CollectGenerateScopedConstantNames(item.Declarations, names);
                    CollectGenvarNames(item.NestedForLoops, item.NestedConditionals, item.NestedCases, names);
                }
        }

        /// <summary>
        /// Only parameter and localparam declarations with non-empty names contribute; other
        /// declarations are ignored.
        /// </summary>
        static void CollectGenerateScopedConstantNames(List<HdlAstNode> declarations, HashSet<string> names)
        {
            foreach (var decl in declarations)
            {
                if (decl is HdlParameterNode parameter)
                {
                    if (!string.IsNullOrEmpty(parameter.Name))
                        names.Add(parameter.Name);
                    continue;
                }

                if (decl is HdlLocalparamNode localparam && !string.IsNullOrEmpty(localparam.Name))
                    names.Add(localparam.Name);
            }
        }

        /// <summary>
        /// Follows the same tree shape as the collection pass, checking for init, bound and step,
        /// if conditions, case selectors and every case label before recursing.
        /// </summary>
        static void CheckGenerateConstantsInBody(
            RtlProjectModuleDefinition def,
            List<HdlGenerateForNode> forLoops,
            List<HdlGenerateIfNode> conditionals,
            List<HdlGenerateCaseNode> cases,
            HashSet<string> constantNames,
            List<HdlSyntaxError> diagnostics)
        {
            foreach (var fl in forLoops)
            {
                CheckGenerateExpressionConstant(def, fl.InitValue, constantNames,
                    "generate-for init", diagnostics);
                CheckGenerateExpressionConstant(def, fl.BoundValue, constantNames,
                    "generate-for condition", diagnostics);
                CheckGenerateExpressionConstant(def, fl.StepValue, constantNames,
                    "generate-for step", diagnostics);
                CheckGenerateConstantsInBody(def, fl.NestedForLoops, fl.NestedConditionals,
                    fl.NestedCases, constantNames, diagnostics);
            }
            foreach (var gi in conditionals)
            {
                CheckGenerateExpressionConstant(def, gi.Condition, constantNames,
                    "generate-if condition", diagnostics);
                CheckGenerateConstantsInBody(def, gi.ThenNestedForLoops, gi.ThenNestedConditionals,
                    gi.ThenNestedCases, constantNames, diagnostics);
                CheckGenerateConstantsInBody(def, gi.ElseNestedForLoops, gi.ElseNestedConditionals,
                    gi.ElseNestedCases, constantNames, diagnostics);
            }
            foreach (var gc in cases)
            {
                CheckGenerateExpressionConstant(def, gc.CaseExpression, constantNames,
                    "generate-case selector", diagnostics);
                foreach (var item in gc.Items)
                {
                    foreach (var label in item.Labels)
                    {
                        CheckGenerateExpressionConstant(def, label, constantNames,
                            "generate-case label", diagnostics);
                    }
                    CheckGenerateConstantsInBody(def, item.NestedForLoops, item.NestedConditionals,
                        item.NestedCases, constantNames, diagnostics);
                }
            }
        }

        /// <summary>
        /// A null expression means that part is absent and nothing is checked.
        /// </summary>
        static void CheckGenerateExpressionConstant(
            RtlProjectModuleDefinition def,
            HdlExpressionAstNode? expr,
            HashSet<string> constantNames,
            string label,
            List<HdlSyntaxError> diagnostics)
        {
            if (expr is null) return;
            // Example: for 'WIDTH > depth' with WIDTH a parameter, the used set {WIDTH, depth}
            // minus constants leaves {depth}, giving one diagnostic naming 'depth'.
            var namesUsed = new HashSet<string>(StringComparer.Ordinal);
            CollectIdentifierNames(expr, namesUsed);
            namesUsed.ExceptWith(constantNames);
            if (namesUsed.Count == 0) return;

            // One diagnostic per expression lists every offending name, joined in the set's
            // enumeration order.
            diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                def.FilePath, RtlLanguage.Verilog, LineOf(expr, def),
                $"Generate expression not constant in module '{def.Name}': {label} references " +
                $"'{string.Join("', '", namesUsed)}', which is not a parameter, localparam, or genvar.",
                "V1364_0082",
                "Generate condition must be constant at elaboration"));
        }

        /// <summary>
        /// Depth-first over expression children; only plain identifier nodes are collected, so
        /// escaped identifiers add no names.
        /// </summary>
        internal static void CollectIdentifierNames(HdlExpressionAstNode expr, HashSet<string> names)
        {
            if (expr is HdlIdentifierExpressionNode id)
                names.Add(id.Name);
            foreach (var child in expr.Children.OfType<HdlExpressionAstNode>())
                CollectIdentifierNames(child, names);
        }

        // -- PROJ0011/PROJ0012: import references a missing package or symbol ----
        static void CheckPackageImports(
            RtlProjectModuleIndex index,
            List<HdlSyntaxError> diagnostics,
            CancellationToken cancellationToken = default)
        {
            // Unlike the per-definition checks in Analyze, black-box modules are not skipped here;
            // only the primary definition with an AST is read.
            foreach (var defName in index.DefinitionsByName.Keys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var def = index.GetPrimaryDefinition(defName);
                if (def is null || !index.AstByDefinition.TryGetValue(def, out var moduleNode))
                    continue;
                foreach (var import in moduleNode.Children.OfType<HdlImportDeclarationNode>())
                {
                    foreach (var (pkg, sym) in import.Imports)
                    {
                        // Each imported (package, symbol) pair is checked separately, so two items
                        // from one missing package give two PROJ0011 warnings.
                        if (!index.PackagesByName.TryGetValue(pkg, out var pkgDef))
                        {
                            diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                                def.FilePath, RtlLanguage.Verilog, import.Span.StartLine,
                                $"Package '{pkg}' was not found in any project file (imported in module '{def.Name}').",
                                "PROJ0011", "Package not found", HdlDiagnosticSeverity.Warning, 0));
                        }
                        else if (sym != "*" && !pkgDef.SymbolNames.Contains(sym))
                        {
                            // Wildcard imports of a known package are never reported; only a named
                            // symbol absent from the package is.
                            diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                                def.FilePath, RtlLanguage.Verilog, import.Span.StartLine,
                                $"Symbol '{sym}' was not found in package '{pkg}' (imported in module '{def.Name}').",
                                "PROJ0012", "Imported package symbol not found", HdlDiagnosticSeverity.Warning, 0));
                        }
                    }
                }
            }
        }

        // -- helpers ---------------------------------------------------------

        // True for any expression shape that can appear as the target-side of a
        // continuous assign or a module-port `.x(expr)` actual: a bare identifier,
        // a bit/part/indexed select over a shape, a parenthesised shape, or a
        // concatenation whose pieces are all shapes. Constants, literals,
        // unknown/error nodes drive nothing.
        internal static bool IsAssignableShape(HdlExpressionAstNode expr) => expr switch
        {
            HdlIdentifierExpressionNode => true,
            HdlEscapedIdentifierExpressionNode => true,
            HdlBitSelectExpressionNode bs => IsAssignableShape(bs.Target),
            HdlPartSelectExpressionNode ps => IsAssignableShape(ps.Target),
            HdlIndexedPartSelectExpressionNode ix => IsAssignableShape(ix.Target),
            HdlParenthesizedExpressionNode pe => IsAssignableShape(pe.Inner),
            HdlConcatenationExpressionNode cn => cn.Children.OfType<HdlExpressionAstNode>().Any()
                && cn.Children.OfType<HdlExpressionAstNode>().All(IsAssignableShape),
            _ => false,
        };

        /// <summary>
        /// Strips selects and parentheses down to the underlying identifier: '(bus[3:0])' gives
        /// "bus". Concatenations, literals and any other shape give null.
        /// </summary>
        internal static string? BaseName(HdlExpressionAstNode expr) => expr switch
        {
            HdlIdentifierExpressionNode id => id.Name,
            HdlEscapedIdentifierExpressionNode esc => esc.Name,
            HdlBitSelectExpressionNode bs => BaseName(bs.Target),
            HdlPartSelectExpressionNode ps => BaseName(ps.Target),
            HdlIndexedPartSelectExpressionNode ix => BaseName(ix.Target),
            HdlParenthesizedExpressionNode pe => BaseName(pe.Inner),
            _ => null,
        };
    }
}
