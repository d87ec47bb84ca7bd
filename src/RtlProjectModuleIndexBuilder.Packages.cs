/*
 * Builds the project-wide index of packages, modules and interfaces from parsed HDL syntax trees.
 * CollectPackage, CollectModule and CollectInterface each turn one declaration node into a
 * definition record and register it in the index. Packages and interfaces keep their first
 * declaration, while modules accumulate in a per-name list. ResolveOnePackageClosure then folds
 * imported symbols, typedefs and parameters into each package, and CheckCircularPackageImports
 * reports import cycles. Both of these read PackagesByName, so a package not yet collected is
 * silently skipped by them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor
{
    internal static partial class RtlProjectModuleIndexBuilder
    {
        /// <summary>
        /// Merges depth-first, using two sets shared across calls: resolved holds finished
        /// packages, and visiting holds those on the current recursion stack. Re-entering a package
        /// that is on the stack returns at once. In an import cycle, the package being resolved
        /// contributes whatever it holds at that moment.
        /// </summary>
        private static void ResolveOnePackageClosure(string pkgName, RtlProjectModuleIndex index, HashSet<string> resolved, HashSet<string> visiting)
        {
            // Each package is merged once per shared resolved set, so later calls for it do
            // nothing.
            if (resolved.Contains(pkgName)) return;
            if (!index.PackagesByName.TryGetValue(pkgName, out var pkg)) return;
            // HashSet.Add returns false when the name is already on the stack, which stops
            // recursion around a cycle.
            if (!visiting.Add(pkgName)) return;

            // These are the names the package declares itself. An imported parameter with the same
            // name is dropped, so the local declaration always wins.
            var existingParamNames = new HashSet<string>(
                pkg.Parameters.Select(p => p.Name), StringComparer.Ordinal);
            // Imported parameters are gathered here and prepended in one step at the end, so the
            // package's own list is not changed while imports are scanned.
            var importedParams = new List<RtlProjectParameterDeclaration>();

            foreach (var (importPkg, importedName) in pkg.Imports)
            {
                if (importPkg == pkgName)
                    continue; // Ignore self-imports gracefully

                // An import of a package that is not in the index contributes nothing.
                if (!index.PackagesByName.TryGetValue(importPkg, out var depPkg))
                    continue;

                // The dependency is resolved before its contents are copied, so its own imports
                // are already merged in. For example, if A imports B::* and B imports C::*,
                // resolving A first resolves B, which pulls in C's symbols, and A then receives
                // them through B.
                ResolveOnePackageClosure(importPkg, index, resolved, visiting);

                if (importedName == "*")
                {
                    // A wildcard import copies every symbol name, typedef and parameter the
                    // dependency holds after its own closure.
                    foreach (var sym in depPkg.SymbolNames)
                        pkg.SymbolNames.Add(sym);
                    // An existing typedef, whether declared locally or brought in by an earlier
                    // import, is not overwritten.
                    foreach (var (tdName, tdInfo) in depPkg.Typedefs)
                        if (!pkg.Typedefs.ContainsKey(tdName))
                            pkg.Typedefs[tdName] = tdInfo;
                    foreach (var dp in depPkg.Parameters)
                    {
                        // Among imports, the first parameter seen with a given name wins. The All
                        // check is a linear scan of the names imported so far.
                        if (!existingParamNames.Contains(dp.Name) &&
                            importedParams.All(ip => ip.Name != dp.Name))
                            importedParams.Add(dp);
                    }
                }
                else
                {
                    // A named import adds the name even when the dependency declares no such
                    // symbol.
                    pkg.SymbolNames.Add(importedName);
                    if (depPkg.Typedefs.TryGetValue(importedName, out var importedTypedef) &&
                        !pkg.Typedefs.ContainsKey(importedName))
                    {
                        pkg.Typedefs[importedName] = importedTypedef;
                    }
                    // Only the first parameter with a matching name is taken.
                    var matchingParam = depPkg.Parameters.FirstOrDefault(p => p.Name == importedName);
                    if (matchingParam != null && !existingParamNames.Contains(matchingParam.Name) &&
                        importedParams.All(ip => ip.Name != matchingParam.Name))
                    {
                        importedParams.Add(matchingParam);
                    }
                }
            }

            if (importedParams.Count > 0)
            {
                // Imported parameters come before the package's own. For example, own [X] and
                // imported [W, Y] give [W, Y, X]. The property is replaced with a new list.
                pkg.Parameters = importedParams.Concat(pkg.Parameters).ToList();
            }

            // The package leaves the recursion stack before it is marked finished, so later
            // callers take the early return at the resolved check.
            visiting.Remove(pkgName);
            resolved.Add(pkgName);
        }

        /// <summary>
        /// Starts a depth-first walk from every package. The set of logged cycle keys is shared
        /// across all walks, so a cycle reachable from several starting packages is reported only
        /// once.
        /// </summary>
        private static void CheckCircularPackageImports(RtlProjectModuleIndex index)
        {
            var loggedCanonicalCycles = new HashSet<string>(StringComparer.Ordinal);
            // ToList takes a snapshot of the package names before the walks begin.
            foreach (var pkgName in index.PackagesByName.Keys.ToList())
            {
                // path keeps the order of the current walk for building the cycle text, and onPath
                // gives fast membership checks. Both begin with the starting package.
                var path = new List<string> { pkgName };
                var onPath = new HashSet<string>(StringComparer.Ordinal) { pkgName };
                DetectPackageImportCycle(pkgName, index, path, onPath, loggedCanonicalCycles);
            }
        }

        /// <summary>
        /// Keeps no record of finished packages, so a package reached along several import paths is
        /// explored again each time. Imports of unknown packages are ignored.
        /// </summary>
        private static void DetectPackageImportCycle(string pkgName, RtlProjectModuleIndex index, List<string> path, HashSet<string> onPath, HashSet<string> loggedCanonicalCycles)
        {
            if (!index.PackagesByName.TryGetValue(pkgName, out var pkg))
                return;

            foreach (var imp in pkg.Imports)
            {
                var impPkg = imp.ImportedPackage;
                if (!index.PackagesByName.ContainsKey(impPkg))
                    continue;

                // An import back to a package already on the current path closes a cycle.
                if (onPath.Contains(impPkg))
                {
                    // The cycle runs from the first occurrence of the imported package on the path
                    // to the current package.
                    int cycleStart = path.IndexOf(impPkg);
                    var cycleNodes = path.Skip(cycleStart).ToList();
                    // The canonical key makes the same loop found from different entry points
                    // compare equal, so only its first discovery adds a diagnostic.
                    string cycleKey = CanonicalCycleKey(cycleNodes);
                    if (loggedCanonicalCycles.Add(cycleKey))
                    {
                        // The imported name is appended to close the loop in the message. For
                        // example, path [A, B, C] with C importing B gives cycleNodes [B, C] and
                        // the text "B -> C -> B".
                        string cycle = string.Join(" -> ", cycleNodes) + " -> " + impPkg;
                        // The warning is placed at the declaration of the first package in the
                        // cycle, with column 0 and no length.
                        var first = index.PackagesByName[cycleNodes[0]];
                        index.Diagnostics.Add(MakeDiagnostic(
                            first.FilePath, RtlLanguage.Verilog, first.Line,
                            $"Circular package import detected across project files: {cycle}.",
                            "PROJ0014", "Circular package import",
                            HdlDiagnosticSeverity.Warning, 0, null));
                    }
                }
                else
                {
                    // Push, recurse, then pop in reverse order, so path and onPath are restored
                    // before the next import of this package is tried.
                    path.Add(impPkg);
                    onPath.Add(impPkg);
                    DetectPackageImportCycle(impPkg, index, path, onPath, loggedCanonicalCycles);
                    onPath.Remove(impPkg);
                    path.RemoveAt(path.Count - 1);
                }
            }
        }

        /// <summary>
        /// Rotates the cycle so the ordinally smallest name comes first, and keeps the direction.
        /// For example, [C, A, B] gives minIdx 1 and the key "A,B,C". The same nodes traversed in
        /// the opposite direction give a different key. On ties, the strict less-than keeps the
        /// earliest smallest name.
        /// </summary>
        private static string CanonicalCycleKey(List<string> cycleNodes)
        {
            int minIdx = 0;
            for (int i = 1; i < cycleNodes.Count; i++)
            {
                if (string.CompareOrdinal(cycleNodes[i], cycleNodes[minIdx]) < 0)
                    minIdx = i;
            }
            var rotated = cycleNodes.Skip(minIdx).Concat(cycleNodes.Take(minIdx));
            return string.Join(",", rotated);
        }

        /// <summary>
        /// Turns one package declaration into a definition that records parameters, typedefs,
        /// exported symbol names and raw imports. The imports are merged later by
        /// ResolveOnePackageClosure.
        /// </summary>
        private static void CollectPackage(
            HdlPackageDeclarationNode pkg,
            string normalizedPath,
            RtlLanguage lang,
            RtlProjectModuleIndex index)
        {
            // A repeated package name gets a warning at the new declaration, with a related
            // location pointing at the first. The method returns without replacing the entry, so
            // the first declaration stays in the index.
            if (index.PackagesByName.TryGetValue(pkg.Name, out var existingPkg))
            {
                var diag= MakeDiagnostic(normalizedPath, lang, pkg.Span.StartLine,
                    $"Package '{pkg.Name}' is declared more than once in the project " +
                    $"(also in '{Path.GetFileName(existingPkg.FilePath)}':{existingPkg.Line}). " +
                    $"The first declaration is used for project analysis.",
                    "PROJ0063", "Duplicate package declaration",
                    HdlDiagnosticSeverity.Warning, pkg.Span.StartColumn, pkg.Name.Length);
                diag.RelatedLocations.Add(new HdlRelatedLocation(
                    "declaration",
                    existingPkg.FilePath,
                    existingPkg.Line,
                    0,
                    $"Package '{pkg.Name}' first declared here."));
                index.Diagnostics.Add(diag);
                return;
            }

            var pkgDef = new RtlProjectPackageDefinition
            {
                Name = pkg.Name,
                FilePath = normalizedPath,
                Line = pkg.Span.StartLine,
            };

            // Walks the nodes returned by HdlAstQuery.Descendants rather than only direct
            // children. This is unlike modules, which look only at Children.
            foreach (var child in HdlAstQuery.Descendants(pkg))
            {
                if (child is HdlParameterNode p)
                {
                    pkgDef.Parameters.Add(new RtlProjectParameterDeclaration(
                        p.Name, p.ValueExpression, false, p.Span.StartLine, p.Span.StartColumn));
                    pkgDef.SymbolNames.Add(p.Name);
                }
                else if (child is HdlLocalparamNode lp)
                {
                    pkgDef.Parameters.Add(new RtlProjectParameterDeclaration(
                        lp.Name, lp.ValueExpression, true, lp.Span.StartLine, lp.Span.StartColumn));
                    pkgDef.SymbolNames.Add(lp.Name);
                }
                else if (child is HdlTypedefDeclarationNode td)
                {
                    pkgDef.SymbolNames.Add(td.Name);
                    // A later typedef with the same name overwrites the earlier one in this
                    // package.
                    pkgDef.Typedefs[td.Name] = new RtlProjectTypedefInfo(td.RangeExpression);
                }
                else if (child is HdlImportDeclarationNode imp)
                {
                    // Import pairs are stored as written and are not checked against known
                    // packages here.
                    foreach (var (importPkg, impName) in imp.Imports)
                    {
                        pkgDef.Imports.Add((importPkg, impName));
                    }
                }
                else if (child is HdlEnumDeclarationNode ed)
                {
                    pkgDef.SymbolNames.Add(ed.Name);
                }
                else if (child is HdlEnumLiteralNode el)
                {
                    pkgDef.SymbolNames.Add(el.Name);
                }
                else if (child is HdlStructDeclarationNode sd)
                {
                    pkgDef.SymbolNames.Add(sd.Name);
                }
            }

            // The package is registered only after all its contents have been collected.
            index.PackagesByName[pkg.Name] = pkgDef;
        }

        /// <summary>
        /// Builds a module definition holding its ports, signals, parameters, defparams and
        /// constant functions. It appends the definition to the per-name list, so duplicate module
        /// names are all kept, and records the module's non-primitive, non-arrayed instances.
        /// </summary>
        private static RtlProjectModuleDefinition CollectModule(
            HdlModuleNode module,
            string normalizedPath,
            RtlLanguage lang,
            RtlProjectModuleIndex index)
        {
            // For a module that came from an included file, the span's own file path is used when
            // it is present. Otherwise the path of the file being indexed is used.
            var effectivePath = module.Span.IsFromInclude && module.Span.FilePath.Length > 0
                ? NormalizePath(module.Span.FilePath) : normalizedPath;
            var def = new RtlProjectModuleDefinition
            {
                Name = module.Name,
                FilePath = effectivePath,
                Line = module.Span.StartLine,
                Column = module.Span.StartColumn,
                Language = lang,
                PortNames = module.Children
                    .OfType<HdlPortNode>()
                    .Select(p => p.Name)
                    .ToList(),
                ParameterNames = module.Children
                    .OfType<HdlParameterNode>()
                    .Select(p => p.Name)
                    .ToList(),
                HasCompletePortList = module.HasCompletePortList,
            };

            // The port names serve two purposes: they pair ports with body declarations, and they
            // keep those redeclarations out of Signals.
            var portNameSet = new HashSet<string>(def.PortNames, StringComparer.Ordinal);

            // Only the first function with a given name is kept.
            foreach (var fn in module.Children.OfType<HdlFunctionNode>())
            {
                if (!def.ConstantFunctions.ContainsKey(fn.Name))
                    def.ConstantFunctions[fn.Name] = fn;
            }

            // Maps a port name to its body declaration, as in a Verilog header that lists only
            // names. Variable declarations are scanned before nets, so a variable wins when both
            // exist. Within each kind, the first declaration is kept.
            var bodyRangeLookup = new Dictionary<string, HdlAstNode>(StringComparer.Ordinal);
            foreach (var vd in module.Children.OfType<HdlVariableDeclarationNode>())
            {
                if (portNameSet.Contains(vd.Name) && !bodyRangeLookup.ContainsKey(vd.Name))
                    bodyRangeLookup[vd.Name] = vd;
            }
            foreach (var nd in module.Children.OfType<HdlNetDeclarationNode>())
            {
                if (portNameSet.Contains(nd.Name) && !bodyRangeLookup.ContainsKey(nd.Name))
                    bodyRangeLookup[nd.Name] = nd;
            }

            foreach (var child in module.Children)
            {
                if (child is HdlParameterNode param)
                {
                    def.Parameters.Add(new RtlProjectParameterDeclaration(
                        param.Name, param.ValueExpression, false, param.Span.StartLine, param.Span.StartColumn));
                }
                else if (child is HdlLocalparamNode localparam)
                {
                    def.Parameters.Add(new RtlProjectParameterDeclaration(
                        localparam.Name, localparam.ValueExpression, true, localparam.Span.StartLine, localparam.Span.StartColumn));
                }
                else if (child is HdlTypeParameterDeclarationNode typeParam)
                {
                    // Type parameters carry no value expression. They are added to ParameterNames
                    // here because the initial list takes only HdlParameterNode children.
                    def.Parameters.Add(new RtlProjectParameterDeclaration(typeParam.Name, null, typeParam.IsLocalParam, typeParam.Span.StartLine, typeParam.Span.StartColumn)
                    {
                        IsTypeParameter = true,
                        DefaultTypeText = typeParam.DefaultTypeText,
                    });
                    def.ParameterNames.Add(typeParam.Name);
                }
                else if (child is HdlDefparamNode dp)
                {
                    CollectDefparams(dp, def);
                }
                else if (child is HdlGenerateBlockNode gen)
                {
                    // Scan for defparams inside generate blocks
                    foreach (var genDp in gen.Children.OfType<HdlDefparamNode>())
                    {
                        // Only the direct children of a generate block are scanned, so defparams
                        // in nested blocks are not collected.
                        CollectDefparams(genDp, def);
                    }
                }
                else if (child is HdlPortNode port)
                {
                    HdlRangeExpressionNode? range = port.RangeExpression;
                    var packedDims = port.PackedDimensions;
                    var tn = port.TypeText;
                    HdlSymbolKind kind;
                    // With a body declaration, the kind comes from the body. The port's own type
                    // text and range are kept when present, and otherwise are filled in from the
                    // body.
                    if (bodyRangeLookup.TryGetValue(port.Name, out var bodyDecl))
                    {
                        if (bodyDecl is HdlVariableDeclarationNode bodyVarDecl)
                        {
                            kind = HdlSymbolTableBuilder.ClassifyDeclaration(bodyVarDecl.DeclarationKindText).Kind;
                            // For example, a header port q with body "reg [3:0] q" gets type text
                            // "reg", range [3:0] and the kind that ClassifyDeclaration gives for
                            // "reg".
                            if (string.IsNullOrEmpty(tn))
                                tn = bodyVarDecl.DeclarationKindText;
                            if (range == null) range = bodyVarDecl.RangeExpression;
                        }
                        else if (bodyDecl is HdlNetDeclarationNode bodyNetDecl)
                        {
                            kind = HdlSymbolKind.Net;
                            if (range == null) range = bodyNetDecl.RangeExpression;
                        }
                        else
                        {
                            // The lookup holds only variable and net declarations, so this branch
                            // is a fallback that treats the port as a net.
                            kind = HdlSymbolKind.Net;
                        }
                    }
                    else
                    {
                        // Without a body declaration, the port's own type text decides the kind.
                        // An empty type text that classifies as Unknown becomes a net, which
                        // matches Verilog's implicit net for untyped ports.
                        kind = HdlSymbolTableBuilder.ClassifyDeclaration(port.TypeText).Kind;
                        if (kind == HdlSymbolKind.Unknown && string.IsNullOrEmpty(port.TypeText))
                            kind = HdlSymbolKind.Net;
                    }

                    def.Ports.Add(new RtlProjectPortDeclaration(
                        port.Name, port.Direction, range, kind,
                        port.Span.StartLine, port.Span.StartColumn,
                        tn, packedDims));
                }
                else if (child is HdlNetDeclarationNode net)
                {
                    // Nets that redeclare a port were already folded into the port, so they are
                    // not listed again as signals.
                    if (portNameSet.Contains(net.Name)) continue;
                    def.Signals.Add(new RtlProjectSignalDeclaration(net.Name, net.RangeExpression, HdlSymbolKind.Net, CountUnpackedDimensions(net.UnpackedDimensionText, net.UnpackedDimensionExpression)));
                }
                else if (child is HdlVariableDeclarationNode vd)
                {
                    if (portNameSet.Contains(vd.Name)) continue;
                    var kind = HdlSymbolTableBuilder.ClassifyDeclaration(vd.DeclarationKindText).Kind;
                    def.Signals.Add(new RtlProjectSignalDeclaration(vd.Name, vd.RangeExpression, kind, CountUnpackedDimensions(vd.UnpackedDimensionText, vd.UnpackedDimensionExpression)));
                }
            }

            // Gets or creates the list of definitions for this name, so same-named modules from
            // different files sit side by side.
            if (!index.DefinitionsByName.TryGetValue(module.Name, out var defs))
            {
                defs = new List<RtlProjectModuleDefinition>();
                index.DefinitionsByName[module.Name] = defs;
            }
            defs.Add(def);

            // The instance list is created even when the module instantiates nothing, so every
            // collected module name has an entry. Same-named modules share one list.
            if (!index.InstancesByParentModule.TryGetValue(module.Name, out var instList))
            {
                instList = new List<RtlProjectInstanceReference>();
                index.InstancesByParentModule[module.Name] = instList;
            }

            foreach (var instantiation in HdlAstQuery.FindInstances(module))
            {
                // Primitive gates and instance arrays are left out of the instance references.
                if (PrimitiveGateTypes.Contains(instantiation.ModuleType)) continue;
                if (instantiation.ArrayRange != null) continue;
                instList.Add(MakeInstanceReference(instantiation, module.Name, def));
            }

            return def;
        }

        /// <summary>
        /// Builds an interface definition in the same shape as a module, with IsInterface set. A
        /// repeated interface name is ignored without a diagnostic. Unlike CollectModule, it does
        /// no body-declaration pairing, gathers no defparams, functions or instances, and keeps the
        /// syntax node for later lookup.
        /// </summary>
        private static void CollectInterface(
            HdlInterfaceDeclarationNode iface,
            string normalizedPath,
            RtlLanguage lang,
            RtlProjectModuleIndex index)
        {
            if (index.InterfaceDefinitionsByName.ContainsKey(iface.Name)) return;

            var effectivePath = iface.Span.IsFromInclude && iface.Span.FilePath.Length > 0
                ? NormalizePath(iface.Span.FilePath) : normalizedPath;
            var def = new RtlProjectModuleDefinition
            {
                Name = iface.Name,
                FilePath = effectivePath,
                Line = iface.Span.StartLine,
                Column = iface.Span.StartColumn,
                Language = lang,
                IsInterface = true,
                PortNames = iface.Children.OfType<HdlPortNode>().Select(p => p.Name).ToList(),
                ParameterNames = iface.Children.OfType<HdlParameterNode>().Select(p => p.Name).ToList(),
            };

            var portNameSet = new HashSet<string>(def.PortNames, StringComparer.Ordinal);

            foreach (var child in iface.Children)
            {
                if (child is HdlParameterNode param)
                {
                    def.Parameters.Add(new RtlProjectParameterDeclaration(
                        param.Name, param.ValueExpression, false, param.Span.StartLine, param.Span.StartColumn));
                }
                else if (child is HdlLocalparamNode localparam)
                {
                    def.Parameters.Add(new RtlProjectParameterDeclaration(
                        localparam.Name, localparam.ValueExpression, true, localparam.Span.StartLine, localparam.Span.StartColumn));
                }
                else if (child is HdlTypeParameterDeclarationNode typeParam)
                {
                    def.Parameters.Add(new RtlProjectParameterDeclaration(typeParam.Name, null, typeParam.IsLocalParam, typeParam.Span.StartLine, typeParam.Span.StartColumn)
                    {
                        IsTypeParameter = true,
                        DefaultTypeText = typeParam.DefaultTypeText,
                    });
                    def.ParameterNames.Add(typeParam.Name);
                }
                else if (child is HdlPortNode port)
                {
                    // Port kind comes only from the port's own type text, and an empty type text
                    // defaults to a net.
                    var kind = HdlSymbolTableBuilder.ClassifyDeclaration(port.TypeText).Kind;
                    if (kind == HdlSymbolKind.Unknown && string.IsNullOrEmpty(port.TypeText))
                        kind = HdlSymbolKind.Net;
                    def.Ports.Add(new RtlProjectPortDeclaration(
                        port.Name, port.Direction, port.RangeExpression, kind,
                        port.Span.StartLine, port.Span.StartColumn,
                        port.TypeText, port.PackedDimensions));
                }
                else if (child is HdlNetDeclarationNode net)
                {
                    if (portNameSet.Contains(net.Name)) continue;
                    def.Signals.Add(new RtlProjectSignalDeclaration(net.Name, net.RangeExpression, HdlSymbolKind.Net, CountUnpackedDimensions(net.UnpackedDimensionText, net.UnpackedDimensionExpression)));
                }
                else if (child is HdlVariableDeclarationNode vd)
                {
                    if (portNameSet.Contains(vd.Name)) continue;
                    var kind = HdlSymbolTableBuilder.ClassifyDeclaration(vd.DeclarationKindText).Kind;
                    def.Signals.Add(new RtlProjectSignalDeclaration(vd.Name, vd.RangeExpression, kind, CountUnpackedDimensions(vd.UnpackedDimensionText, vd.UnpackedDimensionExpression)));
                }
            }

            index.InterfaceDefinitionsByName[iface.Name] = def;
            // The syntax node is stored under the definition object itself, so later lookups need
            // that same definition instance.
            index.AstByInterfaceDefinition[def] = iface;
        }

        /// <summary>
        /// Copies each hierarchical defparam assignment into the module definition, tagged with the
        /// module's effective file path. Assignments with no path segments are skipped.
        /// </summary>
        private static void CollectDefparams(HdlDefparamNode node, RtlProjectModuleDefinition def)
        {
            foreach (var assign in node.Assignments)
            {
                if (assign.PathSegments.Count > 0)
                {
                    def.Defparams.Add(new RtlProjectDefparamDirective(
                        assign.PathSegments, assign.TargetText, assign.ValueExpression,
                        def.FilePath, assign.Line, assign.Column));
                }
            }
        }
    }
}
