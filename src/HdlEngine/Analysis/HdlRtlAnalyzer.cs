/*
 * Runs a set of RTL lint checks over parsed HDL modules and collects every warning or error into
 * one result. Analyze walks each module, looks up its symbol scope, and runs the assignment-style,
 * multiple-driver, latch, read-before-write and empty-body checks in a fixed order, then hands off
 * to the combinational feedback analyzer. All checks append to one shared diagnostic list, so the
 * output is ordered by module and then by check. Shared helpers classify procedural blocks,
 * flatten statement trees into their assignments, and reduce left-hand sides to base names or bit
 * slices. The checks compare these names as ordinal strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Analysis
{
    /// <summary>
    /// Holds no state between calls; everything a check needs is passed in, and results go into the
    /// caller's diagnostic list.
    /// </summary>
    internal static class HdlRtlAnalyzer
    {
        /// <summary>
        /// Entry point: returns the shared empty result when there are no modules, otherwise one
        /// result holding the diagnostics of every module. A missing port index is replaced by an
        /// empty index, so instance connections are still resolved, just without port signatures.
        /// </summary>
        public static RtlAnalysisResult Analyze(
            ParseResult parseResult, 
            SymbolTableResult symbolTables, 
            HdlModulePortIndex? modulePorts = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (parseResult.Modules.Count == 0)
                return RtlAnalysisResult.Empty;

            var diags = new System.Collections.Generic.List<HdlRtlDiagnostic>();
            // Every check below assumes a non-null port index, which this substitution guarantees.
            var portIndex = modulePorts ?? HdlModulePortIndex.Empty;

            foreach (var module in parseResult.Modules)
            {
                // Cancellation is only checked between modules, so one large module is analyzed to
                // the end once started.
                cancellationToken.ThrowIfCancellationRequested();
                // The lookup result is ignored; a module with no scope gets a null scope, and
                // every check that uses it handles null by skipping symbol-based decisions.
                symbolTables.ModuleScopes.TryGetValue(module.Name, out var moduleScope);
                AnalyzeModule(module, moduleScope, portIndex, diags);
            }

            return new RtlAnalysisResult(diags);
        }

        private static void AnalyzeModule(
            ModuleDeclarationSyntax module, 
            HdlScope? moduleScope,
            HdlModulePortIndex modulePorts,
            List<HdlRtlDiagnostic> diags)
        {
            // The checks are independent of each other and all write into the same list, so their
            // order only sets the order of diagnostics within a module.
            CheckAssignmentStyle(module, moduleScope, diags);
            CheckMultipleDrivers(module, moduleScope, modulePorts, diags);
            CheckPossibleLatches(module, diags);
            CheckReadBeforeWrite(module, diags);
            CheckEmptyProceduralConstructs(module, diags);

            HdlCombinationalFeedbackAnalyzer.Analyze(module, diags);
        }

        /// <summary>
        /// Maps a block to the logic it describes. The explicit SystemVerilog keywords map
        /// directly; only a plain always needs its header inspected. Any other block kind becomes
        /// Unknown, which every check here ignores.
        /// </summary>
        internal static RtlBlockKind ClassifyBlock(ProceduralBlockSyntax block)
        {
            switch (block.Kind)
            {
                case ProceduralBlockKind.AlwaysFf:    return RtlBlockKind.Sequential;
                case ProceduralBlockKind.AlwaysComb:  return RtlBlockKind.Combinational;
                case ProceduralBlockKind.AlwaysLatch: return RtlBlockKind.Latch;
                case ProceduralBlockKind.Initial:     return RtlBlockKind.Initial;
                case ProceduralBlockKind.Always:
                    // A plain always has no keyword that states its intent, so the sensitivity
                    // text decides.
                    return ClassifyPlainAlways(block.HeaderText);
                default:
                    return RtlBlockKind.Unknown;
            }
        }

        /// <summary>
        /// Text heuristic on the header of a plain always. Examples: "@(posedge clk or negedge
        /// rst_n)" gives Sequential, "@*" or "@(a or b)" gives Combinational, and "#5" (no '@', '*'
        /// or edge keyword) gives Unknown, as does an empty or null header.
        /// </summary>
        internal static RtlBlockKind ClassifyPlainAlways(string headerText)
        {
            if (string.IsNullOrEmpty(headerText))
                return RtlBlockKind.Unknown;
            // Edge keywords are tested first and without case, so one edge anywhere in the list
            // makes the whole block sequential even if other signals appear without an edge.
            if (headerText.Contains("posedge", StringComparison.OrdinalIgnoreCase) ||
                headerText.Contains("negedge", StringComparison.OrdinalIgnoreCase))
                return RtlBlockKind.Sequential;
            // Catches both "@*" and "@(*)".
            if (headerText.Contains('*'))
                return RtlBlockKind.Combinational;
            // Any other event list without an edge keyword is treated as level-sensitive, so
            // combinational.
            if (headerText.Contains('@'))
                return RtlBlockKind.Combinational;
            return RtlBlockKind.Unknown;
        }

        /// <summary>
        /// Applies the blocking/nonblocking style rule by classification: sequential blocks must
        /// not use '=', combinational ones must not use '&lt;='. Latch, initial and unknown blocks
        /// are not checked, and blocks without a body are skipped.
        /// </summary>
        private static void CheckAssignmentStyle(ModuleDeclarationSyntax module, HdlScope? moduleScope, List<HdlRtlDiagnostic> diags)
        {
            foreach (var block in module.ProceduralBlocks)
            {
                if (block.Body == null)
                    continue;

                // Uses ClassifyBlock, so a plain "always @(posedge clk)" is checked the same way
                // as always_ff.
                var kind = ClassifyBlock(block);
                if (kind == RtlBlockKind.Sequential)
                {
                    CheckBlockingInSequential(module, block, moduleScope, diags);
                }
                else if (kind == RtlBlockKind.Combinational)
                {
                    CheckNonblockingInCombinational(block, diags, module.Name);
                }
            }
        }

        /// <summary>
        /// Reports every '=' found anywhere in the block's statement tree, including nested ifs,
        /// cases and loops, except where the target qualifies as a safe local temporary.
        /// </summary>
        private static void CheckBlockingInSequential(ModuleDeclarationSyntax module, ProceduralBlockSyntax block, HdlScope? moduleScope, List<HdlRtlDiagnostic> diags)
        {
            foreach (var assign in CollectAssignments(block.Body!))
            {
                // Only plain '=' counts; '<=' and any other operator text, such as a compound
                // operator, are not reported here.
                if (assign.OperatorText != "=")
                    continue;

                // This is a blocking assignment in a sequential block
                if (IsSafeLocalTemporary(module, block, assign, moduleScope))
                    continue;

                // Reported at the assignment's own position, so one block can produce several
                // HDLR0003 warnings.
                diags.Add(new HdlRtlDiagnostic(
                    "HDLR0003",
                    SemanticSeverity.Warning,
                    "Blocking assignment '=' used in sequential block. Use '<=' for clocked logic.",
                    module.Name,
                    assign.Line,
                    assign.Column));
            }
        }

        /// <summary>
        /// Decides whether a blocking write in a clocked block is harmless. The target must be a
        /// whole variable with no index, slice or member access. It is accepted if it is declared
        /// inside this block; otherwise it must resolve in the module scope to a non-port variable
        /// or integer that exactly one source in the module drives. With a null scope, only
        /// block-local declarations can qualify.
        /// </summary>
        private static bool IsSafeLocalTemporary(ModuleDeclarationSyntax module, ProceduralBlockSyntax block, ProceduralAssignmentSyntax assign, HdlScope? moduleScope)
        {
            string baseName = ExtractBaseName(assign.LeftText);
            // An empty base name means the left side is a concatenation or does not start with an
            // identifier, so nothing can be proven.
            if (string.IsNullOrEmpty(baseName))
                return false;

            // Is the left side a whole variable? Not an indexed or sliced assignment
            if (assign.LeftText.Contains('[') || assign.LeftText.Contains('.'))
                return false;

            // IS DECLARED LOCALLY inside this block?
            if (IsDeclaredLocallyInBlock(block, baseName))
            {
                // A name declared inside the block cannot be seen from elsewhere in the module, so
                // no further checks are needed.
                return true;
            }

            // Resolve the symbol
            var symbol = moduleScope?.Resolve(baseName);
            // Unresolved names are treated as unsafe, so the warning is kept when the scope is
            // missing or the name is not declared.
            if (symbol == null)
                return false;

            // Ports are never safe locals
            if (symbol.Kind == HdlSymbolKind.Port)
                return false;

            // Must be a declared reg/variable variable
            if (symbol.Kind != HdlSymbolKind.Variable && symbol.Kind != HdlSymbolKind.Integer)
                return false;

            // Does it have EXACTLY ONE driver within this module?
            return HasExactlyOneDriverInModule(module, baseName);
        }

        /// <summary>
        /// Ordinal, case-sensitive name match against any declaration found inside the block body,
        /// however deeply nested in the statement kinds the collector visits.
        /// </summary>
        private static bool IsDeclaredLocallyInBlock(ProceduralBlockSyntax block, string name)
        {
            return CollectLocalDeclarations(block.Body!).Any(d => string.Equals(d.Name, name, StringComparison.Ordinal));
        }

        /// <summary>
        /// Lazily gathers local declarations from a statement tree. It descends into blocks, both
        /// if branches, case items, event-control and wait bodies, do-while bodies, fork-join
        /// branches and foreach bodies; other statement kinds, including for, while, repeat and
        /// forever, are not entered, so declarations inside them are not found.
        /// </summary>
        private static IEnumerable<DeclarationSyntax> CollectLocalDeclarations(StatementSyntax stmt)
        {
            if (stmt is LocalDeclarationStatementSyntax localDecl)
            {
                foreach (var d in localDecl.Declarations) yield return d;
            }
            else if (stmt is BlockStatementSyntax block)
            {
                foreach (var s in block.Statements)
                {
                    foreach (var d in CollectLocalDeclarations(s)) yield return d;
                }
            }
            else if (stmt is IfStatementSyntax ifStmt)
            {
                if (ifStmt.ThenStatement != null)
                    foreach (var d in CollectLocalDeclarations(ifStmt.ThenStatement)) yield return d;
                if (ifStmt.ElseStatement != null)
                    foreach (var d in CollectLocalDeclarations(ifStmt.ElseStatement)) yield return d;
            }
            else if (stmt is CaseStatementSyntax caseStmt)
            {
                foreach (var caseItem in caseStmt.CaseItems)
                {
                    if (caseItem.Statement != null)
                        foreach (var d in CollectLocalDeclarations(caseItem.Statement)) yield return d;
                }
            }
            else if (stmt is EventControlStatementSyntax eventCtrl)
            {
                if (eventCtrl.Statement != null)
                    foreach (var d in CollectLocalDeclarations(eventCtrl.Statement)) yield return d;
            }
            else if (stmt is WaitStatementSyntax waitStmt)
            {
                if (waitStmt.Body != null)
                    foreach (var d in CollectLocalDeclarations(waitStmt.Body)) yield return d;
            }
            else if (stmt is DoWhileStatementSyntax doWhile)
            {
                if (doWhile.Body != null)
                    foreach (var d in CollectLocalDeclarations(doWhile.Body)) yield return d;
            }
            else if (stmt is ForkJoinStatementSyntax forkJoin)
            {
                foreach (var s in forkJoin.Statements)
                {
                    foreach (var d in CollectLocalDeclarations(s)) yield return d;
                }
            }
            else if (stmt is ForeachStatementSyntax foreachStmt)
            {
                if (foreachStmt.Body != null)
                    foreach (var d in CollectLocalDeclarations(foreachStmt.Body)) yield return d;
            }
        }

        /// <summary>
        /// Counts driving sources, not assignments. Each continuous assignment whose left side
        /// reduces to the name counts once, and each non-initial block counts once however many
        /// times it writes the name. Example: a temp written twice in one always_ff and nowhere
        /// else gives count 1, so it is safe; adding an "assign temp = ..." makes it 2.
        /// </summary>
        private static bool HasExactlyOneDriverInModule(ModuleDeclarationSyntax module, string name)
        {
            int count = 0;

            // Count continuous assignments
            foreach (var assign in module.Assignments)
            {
                // Compares on the base name, so "assign t[3] = x" also counts as a driver of "t".
                if (string.Equals(ExtractBaseName(assign.LhsText), name, StringComparison.Ordinal))
                {
                    count++;
                }
            }

            // Count procedural blocks
            foreach (var block in module.ProceduralBlocks)
            {
                // Initial blocks are excluded because they run once and are not treated as
                // competing drivers.
                if (block.Body != null && ClassifyBlock(block) != RtlBlockKind.Initial)
                {
                    if (CollectBaseNamesAssigned(block.Body).Contains(name))
                    {
                        count++;
                    }
                }
            }

            // Both zero and more than one driver fail; zero can happen when the name is written
            // only in initial blocks.
            return count == 1;
        }

        /// <summary>
        /// Reports each '&lt;=' in a block classified as combinational. For a plain always, delays
        /// and event controls are read as deliberate use of nonblocking semantics, so they suppress
        /// the warning. Keyword blocks such as always_comb get no such exemption.
        /// </summary>
        private static void CheckNonblockingInCombinational(ProceduralBlockSyntax block, List<HdlRtlDiagnostic> diags, string moduleName)
        {
            bool isHeaderless = block.Kind == ProceduralBlockKind.Always;
            // A plain always that contains procedural timing control anywhere in its body is
            // skipped entirely, not just its timed assignments.
            if (isHeaderless && block.HasProceduralTimingControl)
                return;

            // Walks the whole statement tree, so '<=' inside nested ifs, cases and loops is
            // reported too.
            foreach (var assign in CollectAssignments(block.Body!))
            {
                if (assign.OperatorText != "<=")
                    continue;

                // In always, an intra-assignment delay (#1 <=) or event delay (@(posedge clk) <=)
                // means NBA is intentional.
                if (isHeaderless && assign.HasIntraAssignmentTimingControl)
                    continue;

                diags.Add(new HdlRtlDiagnostic(
                    "HDLR0004",
                    SemanticSeverity.Warning,
                    "Nonblocking assignment '<=' used in combinational block. Use '=' for combinational logic.",
                    moduleName,
                    assign.Line,
                    assign.Column));
            }
        }

        /// <summary>
        /// Decides whether two slices of the same signal can hit the same bits. Whole overlaps
        /// everything, including Unknown. Unknown against a range or another Unknown is taken as no
        /// overlap, so non-constant indexing never creates a conflict by itself. Two ranges overlap
        /// when their closed intervals meet: [3:0] and [7:4] give 0&lt;=7 and 4&lt;=3, so no
        /// overlap; [3:0] and [2] give 0&lt;=2 and 2&lt;=3, so overlap.
        /// </summary>
        private static bool SlicesOverlap(DrivenSlice a, DrivenSlice b)
        {
            // Whole is tested before Unknown, so a whole-signal write still conflicts with an
            // unresolvable select on the same signal.
            if (a.Kind == DrivenSliceKind.Whole || b.Kind == DrivenSliceKind.Whole)
                return true;
            if (a.Kind == DrivenSliceKind.Unknown || b.Kind == DrivenSliceKind.Unknown)
                return false;
            return a.Lo <= b.Hi && b.Lo <= a.Hi;
        }

        /// <summary>
        /// Finds signals driven by more than one independent source. Continuous assignments,
        /// non-initial procedural blocks, and instance output connections (top-level and inside
        /// generate regions) are collected as (slice, position, source id) entries per base name.
        /// Each entry is then tested against entries from other sources for overlapping bits.
        /// Entries from the same source never conflict with each other, so repeated writes within
        /// one always block are allowed.
        /// </summary>
        private static void CheckMultipleDrivers(ModuleDeclarationSyntax module, HdlScope? moduleScope, HdlModulePortIndex modulePorts, List<HdlRtlDiagnostic> diags)
        {
            // Keyed by the driven name, which may be a dotted member chain such as "s.f", so
            // different members of one structure are tracked as separate signals.
            var drivers = new Dictionary<string, List<(DrivenSlice Slice, int Line, int Column, int SourceId)>>(StringComparer.Ordinal);

            // Local helper that creates the per-name list on first use, so later code can append
            // without checking.
            void AddDriver(string name, DrivenSlice slice, int line, int col, int sourceId)
            {
                if (!drivers.TryGetValue(name, out var list))
                {
                    drivers[name] = list = new List<(DrivenSlice Slice, int Line, int Column, int SourceId)>();
                }
                list.Add((slice, line, col, sourceId));
            }

            // Track source IDs: assignments, then blocks, then instances, then generate instances.
            int nextSourceId = 0;

            // One reused buffer for all extraction calls; it is cleared before each use so targets
            // never carry over between sources.
            var targetsBuffer = new List<(string Name, DrivenSlice Slice)>();

            // Track continuous assignments
            foreach (var assign in module.Assignments)
            {
                // Each continuous assignment is its own source, so two assigns to overlapping bits
                // of one signal conflict.
                int sourceId = nextSourceId++;
                targetsBuffer.Clear();
                ExtractDrivenTargets(assign.LhsExpression, assign.LhsText, moduleScope, targetsBuffer);

                foreach (var (name, slice) in targetsBuffer)
                {
                    AddDriver(name, slice, assign.Line, assign.Column, sourceId);
                }
            }

            // Track procedural blocks
            foreach (var block in module.ProceduralBlocks)
            {
                if (block.Body != null && ClassifyBlock(block) != RtlBlockKind.Initial)
                {
                    int sourceId = nextSourceId++;
                    // Deduplicates on (name, slice) within the block, so a signal written in both
                    // branches of an if is recorded once; the first write's position is the one
                    // kept.
                    var blockDrivenSet = new HashSet<(string Name, DrivenSlice Slice)>();
                    foreach (var sub in CollectAssignments(block.Body!))
                    {
                        targetsBuffer.Clear();
                        ExtractDrivenTargets(sub.LeftExpression, sub.LeftText, moduleScope, targetsBuffer);
                        foreach (var (name, slice) in targetsBuffer)
                        {
                            // A different slice of the same name in the same block is still added,
                            // with the same source id; such entries never conflict with each other
                            // but each one can conflict with other sources.
                            if (blockDrivenSet.Add((name, slice)))
                            {
                                AddDriver(name, slice, sub.Line, sub.Column, sourceId);
                            }
                        }
                    }
                }
            }

            // Track module instantiations
            foreach (var inst in module.Instantiations)
            {
                // A null or empty signature is passed through to the resolver; the resolver
                // decides from it, the formal name and the position whether the actual expression
                // is driven by the instance.
                var targetSig = modulePorts.Find(inst.ModuleType);
                var listForm = HdlInstanceConnectionResolver.ClassifyList(
                    inst.PortConnections.Select(c => c.FormalName != null));

                for (int i = 0; i < inst.PortConnections.Count; i++)
                {
                    var conn = inst.PortConnections[i];
                    var binding = HdlInstanceConnectionResolver.Resolve(targetSig, conn.FormalName, i, listForm);
                    // Inputs and any connection the resolver cannot prove to be driving are
                    // skipped, so they add no drivers.
                    if (!binding.DrivesActual)
                        continue;
                    // Each driving port connection gets its own source id, so two outputs of one
                    // instance wired to the same net conflict with each other.
                    int sourceId = nextSourceId++;
                    targetsBuffer.Clear();
                    ExtractDrivenTargets(conn.ActualExpression, conn.ActualText, moduleScope, targetsBuffer);
                    foreach (var (name, slice) in targetsBuffer)
                    {
                        // Positions of 0 or less mean the connection carries no location of its
                        // own, so the instance's position is used instead.
                        AddDriver(name, slice, conn.Line > 0 ? conn.Line : inst.Line, conn.Column > 0 ? conn.Column : inst.Column, sourceId);
                    }
                }
            }

            // Track generate instances
            foreach (var genRegion in module.GenerateRegions)
            {
                // Only instances directly in each generate region's body are visited; assignments
                // and blocks inside generate regions are not collected here.
                foreach (var inst in genRegion.Body.Instantiations)
                {
                    var targetSig = modulePorts.Find(inst.ModuleType);
                    var listForm = HdlInstanceConnectionResolver.ClassifyList(
                        inst.PortConnections.Select(c => c.FormalName != null));

                    for (int i = 0; i < inst.PortConnections.Count; i++)
                    {
                        var conn = inst.PortConnections[i];
                        var binding = HdlInstanceConnectionResolver.Resolve(targetSig, conn.FormalName, i, listForm);
                        if (!binding.DrivesActual)
                            continue;
                        int sourceId = nextSourceId++;
                        targetsBuffer.Clear();
                        ExtractDrivenTargets(conn.ActualExpression, conn.ActualText, moduleScope, targetsBuffer);
                        foreach (var (name, slice) in targetsBuffer)
                        {
                            AddDriver(name, slice, conn.Line > 0 ? conn.Line : inst.Line, conn.Column > 0 ? conn.Column : inst.Column, sourceId);
                        }
                    }
                }
            }

            // Find duplicates
            foreach (var (name, list) in drivers)
            {
                // A name with a single entry cannot conflict.
                if (list.Count < 2)
                    continue;

                var conflictingDrivers = new List<(DrivenSlice Slice, int Line, int Column, int SourceId)>();

                // Quadratic pairwise scan: an entry is kept if it overlaps any entry from a
                // different source. The overlap test is symmetric, so whenever one conflict exists
                // at least two entries are kept.
                for (int i = 0; i < list.Count; i++)
                {
                    bool hasConflict = false;
                    for (int j = 0; j < list.Count; j++)
                    {
                        if (i == j) continue;
                        // Same source id means the same assignment, block or port connection.
                        if (list[i].SourceId == list[j].SourceId) continue; // Same source block/instance is safe

                        if (SlicesOverlap(list[i].Slice, list[j].Slice))
                        {
                            hasConflict = true;
                            break;
                        }
                    }

                    if (hasConflict)
                    {
                        conflictingDrivers.Add(list[i]);
                    }
                }

                // The message count and line list are of conflicting entries, not of distinct
                // sources, so one block driving two different slices that both overlap another
                // source adds two entries.
                if (conflictingDrivers.Count >= 2)
                {
                    // The diagnostic points at the second conflicting entry and carries the first
                    // as its related location; entries follow the collection order of assignments,
                    // blocks, instances and generate instances.
                    var triggerDrv = conflictingDrivers[1];
                    string driverLines = string.Join(", ", conflictingDrivers.Select(d => $"line {d.Line}"));
                    var targetDrv = conflictingDrivers[0];

                    // A `uwire` net allows only one driver, so several drivers on it are
                    // reported with their own code and a higher severity.
                    bool isUwire = IsUwireNet(name, moduleScope);

                    var severity = isUwire ? SemanticSeverity.Error : SemanticSeverity.Warning;

                    string message = isUwire
                        ? $"Net '{name}' in module '{module.Name}' is declared 'uwire' but is driven by {conflictingDrivers.Count} independent sources ({driverLines}). A uwire is unresolved, " +
                          "so more than one driver has no defined value."
                        : $"Signal '{name}' in module '{module.Name}' is driven by {conflictingDrivers.Count} " +
                          $"independent sources ({driverLines}).";

                    diags.Add(new HdlRtlDiagnostic(
                        isUwire ? "HDLR0012" : "HDLR0002",
                        severity,
                        message,
                        module.Name,
                        triggerDrv.Line,
                        triggerDrv.Column,
                        new System.ValueTuple<int, int>(targetDrv.Line, targetDrv.Column)));
                }
            }
        }

        /// <summary>True when the resolved net <paramref name="name"/> was declared with the
        /// <c>uwire</c> type.</summary>
        private static bool IsUwireNet(string name, HdlScope? scope)
        {
            // Only net symbols can be uwire; variables, ports and unresolved names, including the
            // null-scope case, return false.
            var symbol = scope?.Resolve(name);
            if (symbol?.Kind != HdlSymbolKind.Net)
                return false;
            // The data type stores the declared-type as written, e.g. "uwire logic [7:0]".
            // The leading token is the type keyword itself.
            string declType = symbol.DataTypeText;
            if (string.IsNullOrEmpty(declType))
                return false;
            // Takes the text before the first space, or the whole text when there is none, and
            // compares it case-sensitively, so "uwire" must be the first word of the declared
            // type.
            int sp = declType.IndexOf(' ');
            string lead = sp < 0 ? declType : declType.Substring(0, sp);
            return string.Equals(lead, "uwire", StringComparison.Ordinal);
        }

        /// <summary>
        /// Whole means every bit of the signal, Range a known closed bit interval, and Unknown a
        /// select whose bits could not be determined.
        /// </summary>
        private enum DrivenSliceKind { Whole, Range, Unknown }

        /// <summary>
        /// Value type with structural equality over kind and bounds, which the per-block dedup set
        /// relies on. Whole and Unknown carry 0 bounds that are never read, and Whole is not equal
        /// to Range(0, 0) because the kinds differ.
        /// </summary>
        private readonly record struct DrivenSlice(DrivenSliceKind Kind, int Hi, int Lo)
        {
            public static readonly DrivenSlice Whole = new(DrivenSliceKind.Whole, 0, 0);
            public static readonly DrivenSlice Unknown = new(DrivenSliceKind.Unknown, 0, 0);
            /// <summary>
            /// Normalizes the bound order so Hi is never below Lo: Range(0, 7) and Range(7, 0) both
            /// give Hi 7, Lo 0, which lets SlicesOverlap compare intervals directly.
            /// </summary>
            public static DrivenSlice Range(int a, int b) => new(DrivenSliceKind.Range, Math.Max(a, b), Math.Min(a, b));
        }

        /// <summary>
        /// Appends every (name, slice) driven by a left-hand or port-actual expression. A
        /// concatenation is split into its elements, recursively for nested ones, and each element
        /// is resolved on its own; anything else yields at most one target.
        /// </summary>
        private static void ExtractDrivenTargets(ExpressionSyntax? expr, string fallbackText, HdlScope? scope, List<(string, DrivenSlice)> results)
        {
            if (expr is ConcatenationExpressionSyntax concat)
            {
                foreach (var item in concat.Items)
                {
                    // Elements get an empty fallback text, so an element with no expression tree
                    // produces no target rather than a guessed name.
                    ExtractDrivenTargets(item, "", scope, results);
                }
                return;
            }

            var single = ExtractDrivenTarget(expr, fallbackText, scope);
            if (single.HasValue)
            {
                results.Add(single.Value);
            }
        }

        /// <summary>
        /// Reduces one driven expression to a base name and slice. A null expression falls back to
        /// the base name of the text, driven whole. For selects, the name comes from the select's
        /// target and the bounds from constant evaluation in the module scope; any unresolvable
        /// bound, or a select applied after another select in the chain, yields Unknown.
        /// Expressions that are not identifiers, member chains or selects yield null and drive
        /// nothing.
        /// </summary>
        private static (string Name, DrivenSlice Slice)? ExtractDrivenTarget(ExpressionSyntax? expr, string fallbackText, HdlScope? scope)
        {
            if (expr == null)
            {
                // Text fallback is always treated as a whole-signal write, since no bit
                // information is available.
                string fallbackName = ExtractBaseName(fallbackText);
                if (!string.IsNullOrEmpty(fallbackName))
                {
                    return (fallbackName, DrivenSlice.Whole);
                }
                return null;
            }

            if (expr is BitSelectExpressionSyntax bitSel)
            {
                // For "s.f[3]" the target "s.f" is a plain member chain, so the flag is false and
                // the slice is computed; for "m[2][3]" the target "m[2]" is itself a select, so
                // the flag is set.
                var result = ResolveChain(bitSel.Target);
                if (!result.HasValue) return null;
                // With a select already in the target, the outer index refers to an inner
                // dimension that this flat bit model cannot place, so the slice is Unknown.
                if (result.Value.IsMember)
                    return (result.Value.Name, DrivenSlice.Unknown);

                // A single bit becomes a one-bit range: "a[5]" gives Hi 5, Lo 5.
                int? index = TryEvalConstIndex(bitSel.Index, scope);
                return (result.Value.Name, index.HasValue ? DrivenSlice.Range(index.Value, index.Value) : DrivenSlice.Unknown);
            }

            if (expr is PartSelectExpressionSyntax partSel)
            {
                var result = ResolveChain(partSel.Target);
                if (!result.HasValue) return null;
                if (result.Value.IsMember)
                    return (result.Value.Name, DrivenSlice.Unknown);

                int? msb = TryEvalConstIndex(partSel.Msb, scope);
                int? lsb = TryEvalConstIndex(partSel.Lsb, scope);
                if (!msb.HasValue || !lsb.HasValue)
                    return (result.Value.Name, DrivenSlice.Unknown);

                return (result.Value.Name, DrivenSlice.Range(msb.Value, lsb.Value));
            }

            if (expr is IndexedPartSelectExpressionSyntax idxPart)
            {
                var result = ResolveChain(idxPart.Target);
                if (!result.HasValue) return null;
                if (result.Value.IsMember)
                    return (result.Value.Name, DrivenSlice.Unknown);

                int? baseVal = TryEvalConstIndex(idxPart.Base, scope);
                int? widthVal = TryEvalConstIndex(idxPart.Width, scope);
                // A non-positive width gives no meaningful interval, so it is treated like a
                // non-constant bound.
                if (!baseVal.HasValue || !widthVal.HasValue || widthVal.Value <= 0)
                    return (result.Value.Name, DrivenSlice.Unknown);

                // "+:" counts upward from the base and "-:" downward: "a[8 +: 4]" covers bits
                // 8..11, and "a[8 -: 4]" covers bits 5..8.
                int lo = idxPart.IsPlus ? baseVal.Value : baseVal.Value - widthVal.Value + 1;
                int hi = idxPart.IsPlus ? baseVal.Value + widthVal.Value - 1 : baseVal.Value;
                return (result.Value.Name, DrivenSlice.Range(hi, lo));
            }

            // Identifier / member access chain
            var chainResult = ResolveChain(expr);
            if (!chainResult.HasValue) return null;
            // A bare identifier or member chain is a whole-signal write, unless a select appears
            // somewhere inside the chain, as in "m[1].f".
            return (chainResult.Value.Name, chainResult.Value.IsMember ? DrivenSlice.Unknown : DrivenSlice.Whole);
        }

        /// <summary>
        /// Builds a dotted name only from pure identifier and member chains: "a.b.c" gives "a.b.c";
        /// anything containing a select or other expression gives null.
        /// </summary>
        private static string? GetIdentifierChain(ExpressionSyntax expr) => expr switch
        {
            IdentifierExpressionSyntax id   => id.Name,
            MemberAccessExpressionSyntax ma when GetIdentifierChain(ma.Target) is string baseChain
                => baseChain + "." + ma.MemberName,
            _ => null
        };

        /// <summary>
        /// Resolves an expression to a name plus a flag that is set when a select occurs anywhere
        /// inside the chain. Identifiers give (name, false). Member access appends ".member" and
        /// keeps the base's flag. A select resolves its target and forces the flag to true.
        /// Parentheses are unwrapped. Example: "m[2].f" resolves "m[2]" to ("m", true), then gives
        /// ("m.f", true).
        /// </summary>
        private static (string Name, bool IsMember)? ResolveChain(ExpressionSyntax? expr)
        {
            switch (expr)
            {
                case IdentifierExpressionSyntax id:
                    return (id.Name, false);
                // Null from the base propagates, so a member access on an unsupported expression
                // resolves to nothing.
                case MemberAccessExpressionSyntax ma:
                    var baseResult = ResolveChain(ma.Target);
                    if (baseResult.HasValue)
                        return (baseResult.Value.Name + "." + ma.MemberName, baseResult.Value.IsMember);
                    return null;
                // Note that the select's own index is dropped here; only its target's name
                // survives.
                case BitSelectExpressionSyntax bitSel:
                    return ResolveSelectTarget(bitSel.Target);
                case PartSelectExpressionSyntax partSel:
                    return ResolveSelectTarget(partSel.Target);
                case IndexedPartSelectExpressionSyntax iPart:
                    return ResolveSelectTarget(iPart.Target);
                case ParenthesizedExpressionSyntax p:
                    return ResolveChain(p.Inner);
                default:
                    return null;
            }
        }

        // Evaluate slice bounds using the module scope constants.
        private static int? TryEvalConstIndex(ExpressionSyntax? expr, HdlScope? scope)
        {
            // Delegates to the constant evaluator with the module scope so parameters and other
            // constants in the scope can resolve; with a null scope only what the evaluator can
            // compute without it resolves.
            var val = HdlConstantEvaluator.Evaluate(expr, scope);
            if (!val.IsKnown) return null;
            // Values outside the int range are rejected instead of truncated, so a huge constant
            // bound makes the slice Unknown.
            if (val.Value < int.MinValue || val.Value > int.MaxValue) return null;
            return (int)val.Value;
        }

        /// <summary>
        /// For each always_comb block, warns when a signal that the block itself assigns is read
        /// before this pass has definitely assigned it. Only always_comb keyword blocks are
        /// checked, not plain always blocks classified as combinational. Candidates are every base
        /// name assigned anywhere in the block, so signals the block never writes are never
        /// reported.
        /// </summary>
        private static void CheckReadBeforeWrite(ModuleDeclarationSyntax module, List<HdlRtlDiagnostic> diags)
        {
            foreach (var block in module.ProceduralBlocks)
            {
                if (block.Body == null || block.Kind != ProceduralBlockKind.AlwaysComb)
                    continue;

                // A block that assigns nothing has no candidates, so the walk is skipped.
                var candidates = CollectBaseNamesAssigned(block.Body);
                if (candidates.Count == 0)
                    continue;

                var written = new HashSet<string>(StringComparer.Ordinal);
                var alreadyWarned = new HashSet<string>(StringComparer.Ordinal);

                // A block body yields its statements; any other body statement is wrapped as a
                // one-element list, so the walker always gets a list.
                var topStatements = GetDirectStatements(block.Body);
                WalkStatementsForReadBeforeWrite(topStatements, candidates, written, alreadyWarned, diags, module.Name);
            }
        }

        /// <summary>
        /// Straight-line definite-assignment walk. The written set holds names certain to be
        /// assigned at the current point, and reads are checked against it. Branches work on copies
        /// and merge back only what every path assigns. Only assignments, ifs, cases and blocks are
        /// handled; other statement kinds, such as loops, are skipped, so assignments inside them
        /// mark nothing written and their reads are not checked.
        /// </summary>
        private static void WalkStatementsForReadBeforeWrite(
            IReadOnlyList<StatementSyntax> statements,
            HashSet<string> candidates,
            HashSet<string> written,
            HashSet<string> alreadyWarned,
            List<HdlRtlDiagnostic> diags,
            string moduleName)
        {
            foreach (var stmt in statements)
            {
                if (stmt is ProceduralAssignmentSyntax pa)
                {
                    // The right side is checked before the target is marked, so "x = x + 1" flags
                    // x when x was not assigned earlier in the block.
                    if (pa.RightExpression != null)
                        CheckExpressionForUnwrittenReads(pa.RightExpression, candidates, written, alreadyWarned, diags, moduleName);

                    // Update written after evaluating right side
                    foreach (var name in AssignedBaseNames(pa))
                    {
                        // Concatenation targets mark each element's base name; a slice write such
                        // as "v[0] = ..." marks the whole "v" as written.
                        written.Add(name);
                    }
                }
                else if (stmt is IfStatementSyntax ifStmt)
                {
                    if (ifStmt.ConditionExpression != null)
                        CheckExpressionForUnwrittenReads(ifStmt.ConditionExpression, candidates, written, alreadyWarned, diags, moduleName);

                    // Null means the then-branch is absent; in that case nothing from the if is
                    // merged back even when an else exists.
                    HashSet<string>? thenWritten = null;
                    if (ifStmt.ThenStatement != null)
                    {
                        var thenStms = GetDirectStatements(ifStmt.ThenStatement);
                        // Each branch starts from a copy of what was written before the if, so
                        // writes in one branch are not visible to the other.
                        thenWritten = new HashSet<string>(written, StringComparer.Ordinal);
                        WalkStatementsForReadBeforeWrite(thenStms, candidates, thenWritten, alreadyWarned, diags, moduleName);
                    }

                    if (ifStmt.ElseStatement != null)
                    {
                        var elseStms = GetDirectStatements(ifStmt.ElseStatement);
                        var elseWritten = new HashSet<string>(written, StringComparer.Ordinal);
                        WalkStatementsForReadBeforeWrite(elseStms, candidates, elseWritten, alreadyWarned, diags, moduleName);
                        // Without an else only one path assigns, so nothing is merged. With both
                        // branches, only names written in both become written: then {a, b} and
                        // else {b, c} add just b.
                        if (thenWritten != null)
                        {
                            thenWritten.IntersectWith(elseWritten);
                            written.UnionWith(thenWritten);
                        }
                    }
                }
                else if (stmt is CaseStatementSyntax caseStmt)
                {
                    if (caseStmt.SelectorExpression != null)
                        CheckExpressionForUnwrittenReads(caseStmt.SelectorExpression, candidates, written, alreadyWarned, diags, moduleName);

                    // A default item is recognized by its trimmed label text, case-insensitively.
                    bool hasDefault = caseStmt.CaseItems.Any(item =>
                        string.Equals(item.LabelText.Trim(), "default", StringComparison.OrdinalIgnoreCase));
                    HashSet<string>? commonWritten = null;
                    foreach (var caseItem in caseStmt.CaseItems)
                    {
                        // Each item starts from the state before the case, and commonWritten ends
                        // up as the intersection across all items.
                        var itemWritten = new HashSet<string>(written, StringComparer.Ordinal);
                        if (caseItem.Statement != null)
                        {
                            var itemStms = GetDirectStatements(caseItem.Statement);
                            WalkStatementsForReadBeforeWrite(itemStms, candidates, itemWritten, alreadyWarned, diags, moduleName);
                        }
                        if (commonWritten == null)
                            commonWritten = itemWritten;
                        else
                            commonWritten.IntersectWith(itemWritten);
                    }
                    // Without a default some selector value may match no item, so no name counts
                    // as definitely written after the case.
                    if (hasDefault && commonWritten != null)
                        written.UnionWith(commonWritten);
                }
                else if (stmt is BlockStatementSyntax blockStmt)
                {
                    WalkStatementsForReadBeforeWrite(blockStmt.Statements, candidates, written, alreadyWarned, diags, moduleName);
                }
            }
        }

        /// <summary>
        /// Reports each candidate read while not yet written, at most once per name per block
        /// because the alreadyWarned set is shared across the whole walk. The position is that of
        /// the expression being checked, such as the whole right side or condition, not of the
        /// single read.
        /// </summary>
        private static void CheckExpressionForUnwrittenReads(
            ExpressionSyntax expr,
            HashSet<string> candidates,
            HashSet<string> written,
            HashSet<string> alreadyWarned,
            List<HdlRtlDiagnostic> diags,
            string moduleName)
        {
            var reads = CollectReadIdentifiers(expr);
            foreach (var name in reads)
            {
                if (candidates.Contains(name) && !written.Contains(name))
                {
                    // Add returns false for a name already warned, which is what suppresses
                    // duplicates.
                    if (alreadyWarned.Add(name))
                    {
                        diags.Add(new HdlRtlDiagnostic(
                            "HDLR0006",
                            SemanticSeverity.Warning,
                            $"Signal '{name}' is read before it is assigned in this always_comb block in module " +
                            $"'{moduleName}'; its value here is left over from a previous evaluation, not this pass.",
                            moduleName,
                            expr.Line,
                            expr.Column));
                    }
                }
            }
        }

        /// <summary>
        /// Lazily yields every identifier read in an expression, in left-to-right tree order, with
        /// duplicates kept. Selects yield the names in both the target and the index or bounds, so
        /// "a[i]" yields "a" and "i". Expression kinds not listed, such as literals, yield nothing.
        /// </summary>
        internal static IEnumerable<string> CollectReadIdentifiers(ExpressionSyntax? expr)
        {
            if (expr is null)
                yield break;

            switch (expr)
            {
                case IdentifierExpressionSyntax id:
                    yield return id.Name;
                    break;

                case UnaryExpressionSyntax un:
                    foreach (var item in CollectReadIdentifiers(un.Operand))
                        yield return item;
                    break;

                case BinaryExpressionSyntax bin:
                    foreach (var item in CollectReadIdentifiers(bin.Left))
                        yield return item;
                    foreach (var item in CollectReadIdentifiers(bin.Right))
                        yield return item;
                    break;

                case ConditionalExpressionSyntax cond:
                    foreach (var item in CollectReadIdentifiers(cond.Condition))
                        yield return item;
                    foreach (var item in CollectReadIdentifiers(cond.TrueExpression))
                        yield return item;
                    foreach (var item in CollectReadIdentifiers(cond.FalseExpression))
                        yield return item;
                    break;

                case ConcatenationExpressionSyntax conc:
                    foreach (var sub in conc.Items)
                    {
                        foreach (var item in CollectReadIdentifiers(sub))
                            yield return item;
                    }
                    break;

                case ReplicationExpressionSyntax rep:
                    foreach (var item in CollectReadIdentifiers(rep.Count))
                        yield return item;
                    foreach (var item in CollectReadIdentifiers(rep.Body))
                        yield return item;
                    break;

                case CastExpressionSyntax cast:
                    foreach (var item in CollectReadIdentifiers(cast.Operand))
                        yield return item;
                    break;

                case StreamingConcatenationExpressionSyntax stream:
                    foreach (var item in CollectReadIdentifiers(stream.Items))
                        yield return item;
                    break;

                // The target comes first, so for "mem[addr]" the signal name is produced before
                // the index names.
                case BitSelectExpressionSyntax bitSel:
                    foreach (var item in CollectReadIdentifiers(bitSel.Target))
                        yield return item;
                    foreach (var item in CollectReadIdentifiers(bitSel.Index))
                        yield return item;
                    break;

                case PartSelectExpressionSyntax partSel:
                    foreach (var item in CollectReadIdentifiers(partSel.Target))
                        yield return item;
                    foreach (var item in CollectReadIdentifiers(partSel.Msb))
                        yield return item;
                    foreach (var item in CollectReadIdentifiers(partSel.Lsb))
                        yield return item;
                    break;

                case IndexedPartSelectExpressionSyntax idxPart:
                    foreach (var item in CollectReadIdentifiers(idxPart.Target))
                        yield return item;
                    foreach (var item in CollectReadIdentifiers(idxPart.Base))
                        yield return item;
                    foreach (var item in CollectReadIdentifiers(idxPart.Width))
                        yield return item;
                    break;

                // A pure member chain is returned as one dotted name, matching how assignment
                // targets are named; if the chain contains a select, as in "x[1].y", only the
                // target's reads ("x" and the index names) are produced and the member name is
                // dropped.
                case MemberAccessExpressionSyntax mem:
                    if (GetIdentifierChain(mem) is string chain)
                    {
                        yield return chain;
                    }
                    else
                    {
                        foreach (var item in CollectReadIdentifiers(mem.Target))
                            yield return item;
                    }
                    break;

                case ParenthesizedExpressionSyntax paren:
                    foreach (var item in CollectReadIdentifiers(paren.Inner))
                        yield return item;
                    break;

                // The LSB side is optional, so a range with only a MSB yields just its names.
                case RangeExpressionSyntax range:
                    foreach (var item in CollectReadIdentifiers(range.Msb))
                        yield return item;
                    if (range.Lsb is not null)
                    {
                        foreach (var item in CollectReadIdentifiers(range.Lsb))
                            yield return item;
                    }
                    break;
            }
        }

        /// <summary>
        /// Warns about empty bodies of procedural blocks and of if branches and case items inside
        /// them. Every block kind is checked, including initial. A block whose whole body is empty
        /// gets its own warning, and its body is still walked, which finds nothing further.
        /// </summary>
        private static void CheckEmptyProceduralConstructs(ModuleDeclarationSyntax module, List<HdlRtlDiagnostic> diags)
        {
            foreach (var block in module.ProceduralBlocks)
            {
                if (block.Body == null)
                    continue;

                // Only an explicit empty begin/end counts as empty; a body that is a single
                // non-block statement never does.
                if (IsEmptyBlock(block.Body))
                {
                    string kindName = block.Kind switch
                    {
                        ProceduralBlockKind.AlwaysComb => "always_comb",
                        ProceduralBlockKind.AlwaysFf => "always_ff",
                        ProceduralBlockKind.AlwaysLatch => "always_latch",
                        ProceduralBlockKind.Initial => "initial",
                        _ => "always",
                    };

                    diags.Add(new HdlRtlDiagnostic(
                        "HDLR0007",
                        SemanticSeverity.Warning,
                        $"'{kindName}' block in module '{module.Name}' has an empty body.",
                        module.Name,
                        block.Line,
                        block.Column));
                }

                // Nested empties are reported in addition to the block-level check.
                var statements = GetDirectStatements(block.Body);
                WalkStatementsForEmptyConstructs(statements, diags, module.Name);
            }
        }

        /// <summary>
        /// Returns false when the statement list is null, because the null-conditional gives null,
        /// which is not equal to 0.
        /// </summary>
        private static bool IsEmptyBlock(StatementSyntax stmt)
        {
            return stmt is BlockStatementSyntax bs && bs.Statements?.Count == 0;
        }

        /// <summary>
        /// Branch-level empty-body search: an empty then, else or case-item body is reported at the
        /// position of its if or case statement, and non-empty bodies are searched recursively.
        /// Only ifs, cases and nested blocks are entered, so empty bodies inside loops or other
        /// statements are not reported.
        /// </summary>
        private static void WalkStatementsForEmptyConstructs(IReadOnlyList<StatementSyntax> statements, List<HdlRtlDiagnostic> diags, string moduleName)
        {
            foreach (var stmt in statements)
            {
                if (stmt is IfStatementSyntax ifStmt)
                {
                    if (ifStmt.ThenStatement != null)
                    {
                        // An empty branch is reported and not walked further, since it has nothing
                        // inside.
                        if (IsEmptyBlock(ifStmt.ThenStatement))
                        {
                            diags.Add(new HdlRtlDiagnostic(
                                "HDLR0007",
                                SemanticSeverity.Warning,
                                "'if' branch in module '" + moduleName + "' has an empty body.",
                                moduleName,
                                ifStmt.Line,
                                ifStmt.Column));
                        }
                        else
                        {
                            WalkStatementsForEmptyConstructs(GetDirectStatements(ifStmt.ThenStatement), diags, moduleName);
                        }
                    }

                    if (ifStmt.ElseStatement != null)
                    {
                        if (IsEmptyBlock(ifStmt.ElseStatement))
                        {
                            diags.Add(new HdlRtlDiagnostic(
                                "HDLR0007",
                                SemanticSeverity.Warning,
                                "'else' branch in module '" + moduleName + "' has an empty body.",
                                moduleName,
                                ifStmt.Line,
                                ifStmt.Column));
                        }
                        else
                        {
                            WalkStatementsForEmptyConstructs(GetDirectStatements(ifStmt.ElseStatement), diags, moduleName);
                        }
                    }
                }
                else if (stmt is CaseStatementSyntax caseStmt)
                {
                    foreach (var caseItem in caseStmt.CaseItems)
                    {
                        if (caseItem.Statement != null)
                        {
                            if (IsEmptyBlock(caseItem.Statement))
                            {
                                diags.Add(new HdlRtlDiagnostic(
                                    "HDLR0007",
                                    SemanticSeverity.Warning,
                                    $"Case item '{caseItem.LabelText.Trim()}' in module '{moduleName}' has an empty body.",
                                    moduleName,
                                    caseStmt.Line,
                                    caseStmt.Column));
                            }
                            else
                            {
                                WalkStatementsForEmptyConstructs(GetDirectStatements(caseItem.Statement), diags, moduleName);
                            }
                        }
                    }
                }
                else if (stmt is BlockStatementSyntax blockStmt)
                {
                    WalkStatementsForEmptyConstructs(blockStmt.Statements, diags, moduleName);
                }
            }
        }

        /// <summary>
        /// Runs latch inference only on blocks classified as combinational, which includes
        /// always_comb and plain always blocks with a level-sensitive or "*" list; always_latch is
        /// left alone because latches are intended there.
        /// </summary>
        private static void CheckPossibleLatches(ModuleDeclarationSyntax module, List<HdlRtlDiagnostic> diags)
        {
            foreach (var block in module.ProceduralBlocks)
            {
                if (block.Body == null)
                    continue;
                // Unknown, sequential, latch and initial blocks are all excluded here.
                if (ClassifyBlock(block) != RtlBlockKind.Combinational)
                    continue;

                CheckPossibleLatchesInBlock(block, diags, module.Name);
            }
        }

        /// <summary>
        /// Starts the walk with an empty set, since nothing is assigned before the first statement
        /// of the block.
        /// </summary>
        private static void CheckPossibleLatchesInBlock(
            ProceduralBlockSyntax block,
            List<HdlRtlDiagnostic> diags,
            string moduleName)
        {
            WalkStatementsForLatches(GetDirectStatements(block.Body!), new HashSet<string>(StringComparer.Ordinal), diags, moduleName);
        }

        /// <summary>
        /// Latch inference walk. The unconditional set holds names assigned on every path up to the
        /// current statement, so later conditional writes to them cannot create a latch. An if or
        /// case is checked against this set, its bodies are walked with copies, and then names
        /// assigned on every branch are added for the following siblings. Nested blocks share the
        /// caller's set, and other statement kinds are skipped.
        /// </summary>
        private static void WalkStatementsForLatches(IReadOnlyList<StatementSyntax> statements, HashSet<string> unconditional, List<HdlRtlDiagnostic> diags, string moduleName)
        {
            foreach (var stmt in statements)
            {
                // A top-level assignment makes its targets unconditional for everything after it,
                // so a default assignment before an if silences warnings for that signal.
                if (stmt is ProceduralAssignmentSyntax pa)
                {
                    foreach (var name in AssignedBaseNames(pa))
                    {
                        unconditional.Add(name);
                    }
                    continue;
                }

                if (stmt is IfStatementSyntax ifStmt)
                {
                    // These sets include assignments at any depth inside each branch, so a write
                    // inside a nested if still counts as assigned by the outer branch.
                    var thenSet = CollectBaseNamesAssigned(ifStmt.ThenStatement);
                    var elseSet = ifStmt.ElseStatement != null ? CollectBaseNamesAssigned(ifStmt.ElseStatement) : null;

                    // Check latch inference
                    EmitLatchWarnings(ifStmt, thenSet, elseSet, unconditional, diags, moduleName);

                    // Walk nested bodies
                    if (ifStmt.ThenStatement != null)
                    {
                        var thenStatements = GetDirectStatements(ifStmt.ThenStatement);
                        // Nested walks get copies so writes that happen only inside one branch
                        // never make a name unconditional for the outer level.
                        WalkStatementsForLatches(thenStatements, new HashSet<string>(unconditional), diags, moduleName);
                    }

                    if (ifStmt.ElseStatement != null)
                    {
                        var elseStatements = GetDirectStatements(ifStmt.ElseStatement);
                        WalkStatementsForLatches(elseStatements, new HashSet<string>(unconditional), diags, moduleName);
                    }

                    // Update unconditional set for subsequent siblings:
                    if (elseSet != null)
                    {
                        // Without an else nothing becomes unconditional; with one, only names in
                        // both branch sets do.
                        foreach (var name in thenSet)
                        {
                            if (elseSet.Contains(name))
                            {
                                unconditional.Add(name);
                            }
                        }
                    }
                    continue;
                }

                // A case with no items is not matched here and falls through to the block check
                // below, so it produces no warnings.
                if (stmt is CaseStatementSyntax caseStmt && caseStmt.CaseItems.Count > 0)
                {
                    bool hasDefault = caseStmt.CaseItems.Any(item =>
                        string.Equals(item.LabelText.Trim(), "default", StringComparison.OrdinalIgnoreCase));

                    EmitCaseLatchWarnings(caseStmt, hasDefault, unconditional, diags, moduleName);

                    foreach (var item in caseStmt.CaseItems)
                    {
                        if (item.Statement != null)
                        {
                            var itemStatements = GetDirectStatements(item.Statement);
                            WalkStatementsForLatches(itemStatements, new HashSet<string>(unconditional), diags, moduleName);
                        }
                    }

                    // Intersection
                    if (hasDefault)
                    {
                        // Safe to index item 0 because the guard above requires at least one item.
                        // Names assigned by every item, the default included, become
                        // unconditional.
                        var intersection = new HashSet<string>(CollectBaseNamesAssigned(caseStmt.CaseItems[0].Statement), StringComparer.Ordinal);
                        foreach (var item in caseStmt.CaseItems.Skip(1))
                        {
                            intersection.IntersectWith(CollectBaseNamesAssigned(item.Statement));
                        }
                        foreach (var name in intersection)
                        {
                            unconditional.Add(name);
                        }
                    }
                    continue;
                }

                if (stmt is BlockStatementSyntax blockStmt)
                {
                    WalkStatementsForLatches(blockStmt.Statements, unconditional, diags, moduleName);
                }
            }
        }

        /// <summary>
        /// Warns for each name written in some case item that was not already unconditional.
        /// Without a default every such name is reported, even if all items assign it; with a
        /// default only names missing from some item are reported. Each name gets one warning,
        /// placed at the case statement.
        /// </summary>
        private static void EmitCaseLatchWarnings(
            CaseStatementSyntax caseStmt,
            bool hasDefault,
            HashSet<string> unconditional,
            List<HdlRtlDiagnostic> diags,
            string moduleName)
        {
            var branchSets = caseStmt.CaseItems
                .Select(item => CollectBaseNamesAssigned(item.Statement))
                .ToList();

            var union = new HashSet<string>(StringComparer.Ordinal);
            foreach (var set in branchSets)
            {
                union.UnionWith(set);
            }

            foreach (string name in union)
            {
                if (unconditional.Contains(name))
                    continue;

                // Example: items {a, b} and default {a} give union {a, b}; a is in every set so it
                // passes, while b is missing from the default and is reported.
                bool assignedInAll = branchSets.All(s => s.Contains(name));
                if (!hasDefault || !assignedInAll)
                {
                    string reason = hasDefault
                        ? "it is not assigned in every case item"
                        : "the case statement has no default item";
                    diags.Add(new HdlRtlDiagnostic(
                        "HDLR0001",
                        SemanticSeverity.Warning,
                        $"Signal '{name}' may infer a latch because {reason} in module '{moduleName}'.",
                        moduleName,
                        caseStmt.Line,
                        caseStmt.Column));
                }
            }
        }

        /// <summary>
        /// Warns for names assigned on only some paths of an if, skipping names already
        /// unconditional. Each warning is placed at the if statement.
        /// </summary>
        private static void EmitLatchWarnings(
            IfStatementSyntax ifStmt,
            HashSet<string> thenSet,
            HashSet<string>? elseSet,
            HashSet<string> unconditional,
            List<HdlRtlDiagnostic> diags,
            string moduleName)
        {
            // With no else, every name written in the then branch is one-sided.
            if (elseSet == null)
            {
                foreach (string name in thenSet)
                {
                    if (!unconditional.Contains(name))
                    {
                        diags.Add(new HdlRtlDiagnostic(
                            "HDLR0001",
                            SemanticSeverity.Warning,
                            $"Signal '{name}' may infer a latch because it is not assigned in all branches of the 'if' statement in module '{moduleName}'.",
                            moduleName,
                            ifStmt.Line,
                            ifStmt.Column));
                    }
                }
            }
            else
            {
                // With an else, a name is one-sided when exactly one branch set contains it; the
                // two loops cover the then-only and else-only cases without reporting names
                // assigned in both.
                foreach (string name in thenSet)
                {
                    if (!unconditional.Contains(name) && !elseSet.Contains(name))
                    {
                        diags.Add(new HdlRtlDiagnostic(
                            "HDLR0001",
                            SemanticSeverity.Warning,
                            $"Signal '{name}' may infer a latch because it is not assigned in all branches of the 'if' statement in module '{moduleName}'.",
                            moduleName,
                            ifStmt.Line,
                            ifStmt.Column));
                    }
                }

                foreach (string name in elseSet)
                {
                    if (!unconditional.Contains(name) && !thenSet.Contains(name))
                    {
                        diags.Add(new HdlRtlDiagnostic(
                            "HDLR0001",
                            SemanticSeverity.Warning,
                            $"Signal '{name}' may infer a latch because it is not assigned in all branches of the 'if' statement in module '{moduleName}'.",
                            moduleName,
                            ifStmt.Line,
                            ifStmt.Column));
                    }
                }
            }
        }

        /// <summary>
        /// Lazily flattens a statement tree into its procedural assignments in source order,
        /// descending into blocks, both if branches, case items, loop bodies of every kind,
        /// event-control and wait bodies, and fork-join branches. Other statements, including local
        /// declarations, yield nothing. Every check here that needs "all writes in a block" goes
        /// through this method.
        /// </summary>
        internal static IEnumerable<ProceduralAssignmentSyntax> CollectAssignments(StatementSyntax stmt)
        {
            switch (stmt)
            {
                case ProceduralAssignmentSyntax pa:
                    yield return pa;
                    break;
                case BlockStatementSyntax block:
                    foreach (var s in block.Statements)
                    {
                        foreach (var pa in CollectAssignments(s))
                            yield return pa;
                    }
                    break;
                case IfStatementSyntax ifStmt:
                    if (ifStmt.ThenStatement != null)
                    {
                        foreach (var pa in CollectAssignments(ifStmt.ThenStatement))
                            yield return pa;
                    }
                    if (ifStmt.ElseStatement != null)
                    {
                        foreach (var pa in CollectAssignments(ifStmt.ElseStatement))
                            yield return pa;
                    }
                    break;
                case CaseStatementSyntax caseStmt:
                    foreach (var item in caseStmt.CaseItems)
                    {
                        if (item.Statement != null)
                        {
                            foreach (var pa in CollectAssignments(item.Statement))
                                yield return pa;
                        }
                    }
                    break;
                case ForStatementSyntax forStmt:
                    if (forStmt.Body != null)
                    {
                        foreach (var pa in CollectAssignments(forStmt.Body))
                            yield return pa;
                    }
                    break;
                case WhileStatementSyntax whileStmt:
                    if (whileStmt.Body != null)
                    {
                        foreach (var pa in CollectAssignments(whileStmt.Body))
                            yield return pa;
                    }
                    break;
                case RepeatStatementSyntax repeatStmt:
                    if (repeatStmt.Body != null)
                    {
                        foreach (var pa in CollectAssignments(repeatStmt.Body))
                            yield return pa;
                    }
                    break;
                case ForeverStatementSyntax foreverStmt:
                    if (foreverStmt.Body != null)
                    {
                        foreach (var pa in CollectAssignments(foreverStmt.Body))
                            yield return pa;
                    }
                    break;
                case ForeachStatementSyntax foreachStmt:
                    if (foreachStmt.Body != null)
                    {
                        foreach (var pa in CollectAssignments(foreachStmt.Body))
                            yield return pa;
                    }
                    break;
                case EventControlStatementSyntax eventCtrl:
                    if (eventCtrl.Statement != null)
                    {
                        foreach (var pa in CollectAssignments(eventCtrl.Statement))
                            yield return pa;
                    }
                    break;
                case WaitStatementSyntax waitStmt:
                    if (waitStmt.Body != null)
                    {
                        foreach (var pa in CollectAssignments(waitStmt.Body))
                            yield return pa;
                    }
                    break;
                case DoWhileStatementSyntax doWhile:
                    if (doWhile.Body != null)
                    {
                        foreach (var pa in CollectAssignments(doWhile.Body))
                            yield return pa;
                    }
                    break;
                case ForkJoinStatementSyntax forkJoin:
                    foreach (var s in forkJoin.Statements)
                    {
                        foreach (var pa in CollectAssignments(s))
                            yield return pa;
                    }
                    break;
                // Other statements don't contain ProceduralAssignment
            }
        }

        /// <summary>
        /// Normalizes a body to a statement list without descending: a block gives its own list,
        /// anything else is wrapped as a one-element array.
        /// </summary>
        internal static IReadOnlyList<StatementSyntax> GetDirectStatements(StatementSyntax stmt)
        {
            if (stmt is BlockStatementSyntax block)
                return block.Statements;
            return new[] { stmt };
        }

        /// <summary>
        /// The set of base names written anywhere in a statement; a null statement gives an empty
        /// set, which lets callers pass an absent else or case body without checking.
        /// </summary>
        internal static HashSet<string> CollectBaseNamesAssigned(StatementSyntax? stmt)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (stmt == null)
                return result;

            foreach (var pa in CollectAssignments(stmt))
            {
                foreach (var name in AssignedBaseNames(pa))
                {
                    result.Add(name);
                }
            }
            return result;
        }

        /// <summary>
        /// Base names driven by one assignment. A concatenation target gives one name per element,
        /// taken from the expression tree; any other target is reduced from its text, which gives
        /// at most one name.
        /// </summary>
        internal static List<string> AssignedBaseNames(ProceduralAssignmentSyntax pa)
        {
            var names = new List<string>();

            // LHS {a,b} is a concatenation target — every base-named element is driven.
            if (pa.LeftExpression is ConcatenationExpressionSyntax concat)
            {
                // Text reduction cannot be used here because ExtractBaseName returns empty for
                // text starting with '{'.
                AddConcatElementBaseNames(concat, names);
            }
            else
            {
                string baseName = ExtractBaseName(pa.LeftText);
                if (!string.IsNullOrEmpty(baseName))
                {
                    names.Add(baseName);
                }
            }

            return names;
        }

        // Recurses nested concatenations (`{ {a,b}, c }`).
        private static void AddConcatElementBaseNames(ConcatenationExpressionSyntax concat, List<string> into)
        {
            foreach (var item in concat.Items)
            {
                if (item is ConcatenationExpressionSyntax nested)
                {
                    AddConcatElementBaseNames(nested, into);
                }
                else
                {
                    // Reduces an element to its root: selects and parentheses are peeled and
                    // member chains kept, so "{x[3:0], s.f}" gives "x" and "s.f". Elements such as
                    // literals or calls give null and are dropped.
                    string? baseName = ConcatElementBaseName(item);
                    if (!string.IsNullOrEmpty(baseName))
                    {
                        into.Add(baseName!);
                    }
                }
            }
        }

        // Peels slicing/indexing/parentheses to the root name.
        private static string? ConcatElementBaseName(ExpressionSyntax expr) => expr switch
        {
            IdentifierExpressionSyntax id                   => id.Name,
            BitSelectExpressionSyntax bit                   => ConcatElementBaseName(bit.Target),
            PartSelectExpressionSyntax part                 => ConcatElementBaseName(part.Target),
            IndexedPartSelectExpressionSyntax plus          => ConcatElementBaseName(plus.Target),
            MemberAccessExpressionSyntax member
                when ConcatElementBaseName(member.Target) is { } targetName
                                                            => targetName + "." + member.MemberName,
            ParenthesizedExpressionSyntax paren             => ConcatElementBaseName(paren.Inner),
            _                                               => null,
        };

        /// <summary>
        /// Reduces left-hand side text to its base name. Concatenations, text that does not begin
        /// with a letter or underscore, and empty or blank text give an empty string, which callers
        /// treat as no name.
        /// </summary>
        internal static string ExtractBaseName(string lhsText)
        {
            if (string.IsNullOrEmpty(lhsText))
                return "";

            // Leading and trailing whitespace must go before the first-character checks below.
            string trimmed = lhsText.Trim();
            if (trimmed.Length == 0)
                return "";

            // concatenation target {a, b} — base-named elements come from AssignedBaseNames, never here.
            if (trimmed[0] == '{')
                return "";

            // The text is split on spaces only, so the result depends on how the text is
            // tokenized; a first token containing no spaces is kept as it stands.
            var tokens = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
                return "";

            string first = tokens[0];
            // The first token must start like an identifier; a leading digit, backslash or other
            // symbol gives no name.
            if (first.Length == 0 || (!char.IsLetter(first[0]) && first[0] != '_'))
                return "";

            // Accept hierarchical names (a.b) — keep contiguous dotted identifiers only.
            var segments = new List<string> { first };
            int i = 1;
            // Extends the name while ". identifier" token pairs follow: tokens "s", ".", "f", "[",
            // "0", "]" give "s.f", and the walk stops at the first token that is not a dot or at a
            // segment that does not start like an identifier.
            while (i + 1 < tokens.Length && tokens[i] == ".")
            {
                string seg = tokens[i + 1];
                if (seg.Length == 0 || (!char.IsLetter(seg[0]) && seg[0] != '_'))
                    break;
                segments.Add(seg);
                i += 2;
            }
            return string.Join(".", segments);
        }
        /// <summary>
        /// Used for the target of a select: resolves the target's name and always sets the flag, so
        /// any chain passing through a select is marked and its slice becomes Unknown in
        /// ExtractDrivenTarget.
        /// </summary>
        internal static (string Name, bool IsMember)? ResolveSelectTarget(ExpressionSyntax? target)
        {
            var res = ResolveChain(target);
            if (res.HasValue)
                return (res.Value.Name, true);
            return null;
        }
    }
}
