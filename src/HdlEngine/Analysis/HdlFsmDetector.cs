/*
 * Finds finite state machines in parsed HDL modules and returns one HdlFsm per qualifying case
 * statement. Detect visits every procedural block of every module that has a scope and hands each
 * case statement found to TryDetect. TryDetect checks the selector and labels, builds the state
 * set, and walks the case items for assignments. It then picks the next-state variable, keeps the
 * matching transitions and looks up a reset state. After all modules are scanned, FSMs that share
 * a name are renamed with their case line so each result name is distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Analysis
{
    /// <summary>
    /// Detects finite state machines: a case over a state variable whose items assign
    /// named state constants to the state variable or to a separate next-state variable.
    /// </summary>
    internal static class HdlFsmDetector
    {
        /// <summary>
        /// Returns FSMs in module order, then block order, then case-walk order, with names made
        /// unique only after the full scan. Cancellation is checked once per module.
        /// </summary>
        public static List<HdlFsm> Detect(
            ParseResult parse,
            SymbolTableResult symbols,
            CancellationToken cancellationToken = default)
        {
            var found = new List<HdlFsm>();

            foreach (var module in parse.Modules)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A module with no scope in the symbol table cannot resolve its selector or
                // labels, so it is skipped rather than failing.
                symbols.ModuleScopes.TryGetValue(module.Name, out var moduleScope);
                if (moduleScope is null) continue;

                foreach (var block in module.ProceduralBlocks)
                {
                    if (block.Body is null) continue;

                    // The block is classified once and passed down, because the single-block form
                    // is accepted only when this block is sequential.
                    var blockKind = HdlRtlAnalyzer.ClassifyBlock(block);

                    // Only the case statement itself is used; the walker's other two callback
                    // arguments are ignored.
                    HdlIncompleteCaseAnalyzer.WalkForCaseStatements(
                        HdlRtlAnalyzer.GetDirectStatements(block.Body),
                        (caseStmt, _, _) =>
                        {
                            var fsm = TryDetect(caseStmt, blockKind, block, module, moduleScope);
                            if (fsm is not null) found.Add(fsm);
                        });
                }
            }

            DisambiguateNames(found);
            return found;
        }

        private static HdlFsm? TryDetect(
            CaseStatementSyntax caseStmt,
            RtlBlockKind blockKind,
            ProceduralBlockSyntax block,
            ModuleDeclarationSyntax module,
            HdlScope moduleScope)
        {
            // Case statements flagged as inside another case are rejected, so only the outer case
            // of a nested pair can become an FSM.
            if (caseStmt.IsInsideCase) return null;

            // The selector must be a bare identifier; a bit-select or other expression never
            // yields an FSM.
            if (caseStmt.SelectorExpression is not IdentifierExpressionSyntax selectorIdent) return null;

            var stateVar = moduleScope.Resolve(selectorIdent.Name);
            if (stateVar is null) return null;
            // A selector that resolves to a constant, type or other non-signal kind is not a state
            // register.
            if (!IsSignalKind(stateVar.Kind)) return null;

            // Enumerate named constants referenced as case-item labels.
            var namedItems = new List<(string Name, HdlSymbol Symbol, CaseItemSyntax Item)>();
            int nonDefaultItems = 0;

            foreach (var item in caseStmt.CaseItems)
            {
                if (item.IsDefault) continue;
                nonDefaultItems++;

                // One label-less non-default item rejects the whole case rather than just that
                // item.
                if (item.LabelExpressions.Count is 0)
                {
                    return null;
                }

                foreach (var label in item.LabelExpressions)
                {
                    var named = ResolveNamedConstant(label, moduleScope);
                    // Every label must name a parameter, localparam, macro or enum literal; a
                    // single numeric label such as a sized literal rejects the case.
                    if (named is null) return null;

                    // Names are deduplicated, so if a name labels two items only the first item is
                    // linked to it as its from-state.
                    if (namedItems.All(s => s.Name != named.Value.Name))
                        namedItems.Add((named.Value.Name, named.Value.Symbol, item));
                }
            }

            // A case with fewer than two non-default items is not treated as a state machine.
            if (nonDefaultItems < 2) return null;

            var stateEnumerals = new List<(string Name, HdlSymbol Symbol)>();
            var stateType = string.IsNullOrEmpty(stateVar.DataTypeText)
                ? null
                : HdlTypeResolver.ResolveTypeName(stateVar.DataTypeText!, moduleScope);

            // For an enum-typed state variable every literal of the enum becomes a state, even one
            // no case item names; label names not in the enum are appended after them.
            if (stateType?.Kind is HdlSymbolKind.Enum)
            {
                foreach (var lit in HdlIncompleteCaseAnalyzer.FindEnumLiterals(
                             moduleScope, stateVar.DataTypeText!))
                {
                    if (stateEnumerals.All(s => s.Name != lit.Name))
                        stateEnumerals.Add((lit.Name, lit));
                }
            }

            foreach (var named in namedItems)
            {
                if (stateEnumerals.All(s => s.Name != named.Name))
                    stateEnumerals.Add((named.Name, named.Symbol));
            }

            var stateNames = new HashSet<string>(
                stateEnumerals.Select(s => s.Name), StringComparer.Ordinal);

            // Walk case items for transition candidates.
            var candidates = new List<TransitionCandidate>();

            // Default items are not walked, so assignments under default never produce
            // transitions.
            foreach (var item in caseStmt.CaseItems)
            {
                if (item.IsDefault || item.Statement is null) continue;
                WalkForTransitions(
                    HdlRtlAnalyzer.GetDirectStatements(item.Statement),
                    item,
                    stateNames,
                    new List<Guard>(),
                    moduleScope,
                    candidates);
            }

            // Only candidates whose right side is already a known state vote on the next-state
            // variable; candidates naming other constants are kept for later.
            var inSet = candidates.Where(c => stateNames.Contains(c.RhsName)).ToList();
            if (inSet.Count is 0)
            {
                return null;
            }

            // The target with the most in-set assignments wins, and ties go to the target assigned
            // first. For example, next = A, next = B and state = C elects next by two votes to
            // one.
            var nextVar = inSet
                .GroupBy(c => c.TargetName, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => inSet.FindIndex(c => string.Equals(c.TargetName, g.Key, StringComparison.Ordinal)))
                .First().Key;

            // When the winner is the selector itself, the case both reads and writes the register.
            var sameVar = string.Equals(nextVar, selectorIdent.Name, StringComparison.Ordinal);
            if (sameVar)
            {
                // Single-block form: the state register is assigned inside the case itself.
                if (blockKind is not RtlBlockKind.Sequential) return null;
            }
            else
            {
                // In the two-variable form the elected target must resolve to a signal, not to a
                // constant or unknown name.
                var nextSymbol = moduleScope.Resolve(nextVar);
                if (nextSymbol is null || !IsSignalKind(nextSymbol.Kind)) return null;
            }

            // Collect transitions that update the chosen next-state variable.
            var transitions = new List<HdlFsmTransition>();
            // This pass can grow the state set: an assignment to the next-state variable of a
            // named constant not yet seen adds that constant as a new state.
            foreach (var candidate in candidates)
            {
                if (!string.Equals(candidate.TargetName, nextVar, StringComparison.Ordinal)) continue;

                if (!stateNames.Contains(candidate.RhsName))
                {
                    if (candidate.RhsSymbol is null || !IsNamedConstantKind(candidate.RhsSymbol.Kind)) continue;

                    stateEnumerals.Add((candidate.RhsName, candidate.RhsSymbol));
                    stateNames.Add(candidate.RhsName);
                }

                // One transition is made per label name linked to the candidate's item, so an item
                // labelled A, B that assigns C yields A to C and B to C.
                foreach (var (from, _, caseItem) in namedItems)
                {
                    if (!ReferenceEquals(caseItem, candidate.Item)) continue;

                    transitions.Add(new HdlFsmTransition(
                        FromState: from,
                        ToState: candidate.RhsName,
                        ConditionText: candidate.ConditionText,
                        Line: candidate.Line,
                        Column: candidate.Column));
                }
            }

            if (transitions.Count is 0) return null;

            // In the single-block form the current block is searched for a reset; otherwise null
            // lets FindResetState look for the sequential block that assigns the state variable.
            var resetName = FindResetState(
                selectorIdent.Name,
                sameVar ? block : null,
                sameVar ? null : nextVar,
                module,
                stateNames);

            // Names in namedItems are already unique, so this dictionary cannot hit a duplicate
            // key.
            var itemByState = namedItems.ToDictionary(s => s.Name, s => s.Item, StringComparer.Ordinal);
            // States with a case item report the item's position and are marked as constant
            // literals; states known only from the enum or from an assignment report their
            // declaration position.
            var states = stateEnumerals.Select(s =>
            {
                var hasItem = itemByState.TryGetValue(s.Name, out var ce);
                var line = hasItem ? ce!.Line : s.Symbol.Line;
                var column = hasItem ? ce!.Column : s.Symbol.Column;
                return new HdlFsmState(
                    Name: s.Name,
                    Line: line,
                    Column: column,
                    DeclarationLine: s.Symbol.Line,
                    DeclarationColumn: s.Symbol.Column,
                    IsConstantLiteral: hasItem,
                    ValueText: StateValueText(s.Symbol))
                ;
            }).ToList();

            // The width is reported only when the packed width is known; otherwise StateWidth
            // stays null.
            var widthInfo = stateVar.TypeInfo?.PackedWidth;
            return new HdlFsm
            {
                Name = selectorIdent.Name,
                ModuleName = module.Name,
                StateVariableName = selectorIdent.Name,
                NextStateVariableName = sameVar ? null : nextVar,
                StateWidth = widthInfo is { IsKnown: true } ? widthInfo.BitWidth : null,
                States = states,
                Transitions = transitions,
                ResetStateName = resetName,
                CaseLine = caseStmt.Line,
                CaseColumn = caseStmt.Column,
            };
        }

        /// <summary>
        /// Unknown counts as a signal, so a name the resolver could not classify can still serve as
        /// a state or next-state variable.
        /// </summary>
        private static bool IsSignalKind(HdlSymbolKind kind) => kind is
            HdlSymbolKind.Port or HdlSymbolKind.Net or HdlSymbolKind.Variable or
            HdlSymbolKind.Integer or HdlSymbolKind.Unknown;

        private static bool IsNamedConstantKind(HdlSymbolKind kind) => kind is
            HdlSymbolKind.Parameter or HdlSymbolKind.LocalParam or HdlSymbolKind.Macro or
            HdlSymbolKind.EnumLiteral;

        /// <summary>
        /// Declared value text wins over the evaluated constant; when neither is available the
        /// value is null.
        /// </summary>
        private static string? StateValueText(HdlSymbol symbol)
        {
            if (!string.IsNullOrWhiteSpace(symbol.ValueText))
                return symbol.ValueText!.Trim();

            var resolved = symbol.TypeInfo?.ConstantValue;
            return resolved is { IsKnown: true }
                ? resolved.Value.ToString()
                : null;
        }

        /// <summary>
        /// Only bare identifiers and scoped names qualify; any other expression, such as a literal,
        /// returns null.
        /// </summary>
        private static (string Name, HdlSymbol Symbol)? ResolveNamedConstant(
            ExpressionSyntax label,
            HdlScope scope)
        {
            var name = label switch
            {
                IdentifierExpressionSyntax ident => ident.Name,
                ScopedNameSyntax scoped => scoped.Name,
                _ => null,
            };

            if (name is null) return null;

            var symbol = scope.Resolve(name);
            if (symbol is null || !IsNamedConstantKind(symbol.Kind)) return null;

            return (name, symbol);
        }

        /// <summary>
        /// One entry per enclosing if level: an entry from an else branch carries IsElse and no
        /// condition text.
        /// </summary>
        private readonly record struct Guard(string? ConditionText, bool IsElse);

        /// <summary>
        /// An assignment of a state or named constant to a plain identifier, with its enclosing
        /// case item and the rendered guard text.
        /// </summary>
        private sealed record TransitionCandidate(
            string TargetName,
            string RhsName,
            HdlSymbol? RhsSymbol,
            string? ConditionText,
            CaseItemSyntax Item,
            int Line,
            int Column);

        /// <summary>
        /// Recurses through blocks and if/else chains only; nested case statements, loops and other
        /// statements are passed over without collecting anything.
        /// </summary>
        private static void WalkForTransitions(
            IReadOnlyList<StatementSyntax> statements,
            CaseItemSyntax item,
            HashSet<string> stateNames,
            List<Guard> guards,
            HdlScope scope,
            List<TransitionCandidate> results)
        {
            foreach (var stmt in statements)
            {
                switch (stmt)
                {
                    case ProceduralAssignmentSyntax assign:
                        // Assignments to bit-selects, concatenations or other non-identifier
                        // targets are not recorded.
                        if (assign.LeftExpression is not IdentifierExpressionSyntax target) break;

                        string? rhsName = assign.RightExpression switch
                        {
                            IdentifierExpressionSyntax i => i.Name,
                            ScopedNameSyntax s => s.Name,
                            _ => null,
                        };

                        if (rhsName is null) break;

                        var rhsSymbol = scope.Resolve(rhsName);
                        // The right side must already be a state or resolve to a named constant;
                        // assignments of numeric literals or other signals are dropped.
                        if (!stateNames.Contains(rhsName) &&
                            (rhsSymbol is null || !IsNamedConstantKind(rhsSymbol.Kind)))
                        {
                            break;
                        }

                        results.Add(new TransitionCandidate(
                            TargetName: target.Name,
                            RhsName: rhsName,
                            RhsSymbol: rhsSymbol,
                            ConditionText: RenderGuards(guards),
                            Item: item,
                            Line: assign.Line,
                            Column: assign.Column));
                        break;

                    // A begin/end block adds no condition, so its statements inherit the same
                    // guards.
                    case BlockStatementSyntax block:
                        WalkForTransitions(block.Statements, item, stateNames, guards, scope, results);
                        break;

                    case IfStatementSyntax ifStmt:
                        if (ifStmt.ThenStatement is not null)
                        {
                            // The guard list is copied so conditions added for this branch never
                            // leak into sibling statements or the else path.
                            var thenGuards = new List<Guard>(guards) { new(ifStmt.ConditionText, false) };
                            WalkForTransitions(
                                HdlRtlAnalyzer.GetDirectStatements(ifStmt.ThenStatement),
                                item,
                                stateNames,
                                thenGuards,
                                scope,
                                results);
                        }

                        // An else-if is walked with the outer guards only, so its branches are
                        // guarded by their own condition without the negation of the earlier ones.
                        if (ifStmt.ElseStatement is IfStatementSyntax elseIf)
                        {
                            WalkForTransitions(
                                new StatementSyntax[] { elseIf },
                                item,
                                stateNames,
                                guards,
                                scope,
                                results);
                        }
                        else if (ifStmt.ElseStatement is not null)
                        {
                            // A final else adds an else guard, which renders as "otherwise" only
                            // when it is the sole guard.
                            var elseGuards = new List<Guard>(guards) { new(null, true) };
                            WalkForTransitions(
                                HdlRtlAnalyzer.GetDirectStatements(ifStmt.ElseStatement),
                                item,
                                stateNames,
                                elseGuards,
                                scope,
                                results);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Joins purely positive guards with &amp;&amp;, so guards "start" and "!busy" give "start
        /// &amp;&amp; !busy". A lone else gives "otherwise"; any other mix, or any guard whose text
        /// is missing, gives null.
        /// </summary>
        private static string? RenderGuards(List<Guard> guards)
        {
            if (guards.Count is 0) return null;

            if (guards.All(g => !g.IsElse))
            {
                var texts = guards
                    .Select(g => NormalizeConditionText(g.ConditionText))
                    .Where(t => !string.IsNullOrEmpty(t))
                    .ToList();
                // If any guard lost its text the partial conjunction would be misleading, so no
                // condition is reported.
                if (texts.Count != guards.Count) return null;
                return string.Join(" && ", texts!);
            }

            if (guards.Count is 1 && guards[0].IsElse)
                return "otherwise";

            return null;
        }

        /// <summary>
        /// Removes spaces after !, ~ and ( and before ). For example, "( ! go )" becomes "(!go )"
        /// after the first replacement and "(!go)" after the second.
        /// </summary>
        private static string? NormalizeConditionText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var trimmed = text!.Trim();
            trimmed = Regex.Replace(trimmed, @"([!~(])\s+", "$1");
            trimmed = Regex.Replace(trimmed, @"\s+\)", ")");
            return trimmed;
        }

        /// <summary>
        /// Returns the state assigned under the first top-level if of the chosen block when that if
        /// looks like a reset, or null otherwise.
        /// </summary>
        private static string? FindResetState(
            string stateVar,
            ProceduralBlockSyntax? knownBlock,
            string? nextVar,
            ModuleDeclarationSyntax module,
            HashSet<string> stateNames)
        {
            var sourceBlock = knownBlock;
            if (sourceBlock is null)
            {
                // Picks the first sequential block that assigns the state variable anywhere in its
                // body, including inside ifs, cases and event controls.
                sourceBlock = module.ProceduralBlocks.FirstOrDefault(b =>
                    b.Body is not null &&
                    HdlRtlAnalyzer.ClassifyBlock(b) is RtlBlockKind.Sequential &&
                    AssignsVariable(HdlRtlAnalyzer.GetDirectStatements(b.Body), stateVar));
            }

            if (sourceBlock?.Body is null) return null;

            // Statements that are not ifs are skipped, but the search ends at the first if whether
            // or not it holds a reset assignment.
            foreach (var stmt in Unwrapped(HdlRtlAnalyzer.GetDirectStatements(sourceBlock.Body)))
            {
                if (stmt is not IfStatementSyntax ifStmt) continue;
                var cond = (ifStmt.ConditionText ?? "").ToLowerInvariant();
                // The reset test is textual: the lower-cased condition must contain "rst" or
                // "reset", so "rst_n" and "!RESET" match.
                if (!cond.Contains("rst") && !cond.Contains("reset")) break;

                // Both branches are searched, so the reset assignment is found whichever branch
                // holds it.
                foreach (var branch in new[] { ifStmt.ThenStatement, ifStmt.ElseStatement })
                {
                    if (branch is null) continue;
                    // Only assignments directly in the branch count; the first one assigning a
                    // known state name to the state variable is returned.
                    foreach (var bStmt in HdlRtlAnalyzer.GetDirectStatements(branch))
                    {
                        if (bStmt is not ProceduralAssignmentSyntax assign) continue;
                        if (assign.LeftExpression is not IdentifierExpressionSyntax target) continue;
                        if (!string.Equals(target.Name, stateVar, StringComparison.Ordinal)) continue;

                        if (assign.RightExpression is IdentifierExpressionSyntax rhs &&
                            stateNames.Contains(rhs.Name))
                        {
                            return rhs.Name;
                        }
                    }
                }

                break;
            }

            return null;
        }

        /// <summary>
        /// Flattens one level of event control so a body written as an event control around its
        /// statements exposes the if inside.
        /// </summary>
        private static IEnumerable<StatementSyntax> Unwrapped(IReadOnlyList<StatementSyntax> statements)
        {
            foreach (var stmt in statements)
            {
                if (stmt is EventControlStatementSyntax { Statement: { } body })
                {
                    foreach (var inner in HdlRtlAnalyzer.GetDirectStatements(body))
                        yield return inner;
                    continue;
                }

                yield return stmt;
            }
        }

        /// <summary>
        /// Depth-first search for any plain-identifier assignment to the given name across blocks,
        /// ifs, case items and event controls.
        /// </summary>
        private static bool AssignsVariable(IReadOnlyList<StatementSyntax> statements, string name)
        {
            foreach (var stmt in statements)
            {
                switch (stmt)
                {
                    case ProceduralAssignmentSyntax { LeftExpression: IdentifierExpressionSyntax ident }
                            when string.Equals(ident.Name, name, StringComparison.Ordinal):
                        return true;
                    case BlockStatementSyntax block when AssignsVariable(block.Statements, name):
                        return true;
                    case IfStatementSyntax ifStmt:
                        if (ifStmt.ThenStatement is not null &&
                            AssignsVariable(HdlRtlAnalyzer.GetDirectStatements(ifStmt.ThenStatement), name))
                            return true;
                        if (ifStmt.ElseStatement is not null &&
                            AssignsVariable(HdlRtlAnalyzer.GetDirectStatements(ifStmt.ElseStatement), name))
                            return true;
                        break;
                    case CaseStatementSyntax caseStmt:
                        foreach (var item in caseStmt.CaseItems)
                        {
                            if (item.Statement is not null &&
                                AssignsVariable(HdlRtlAnalyzer.GetDirectStatements(item.Statement), name))
                                return true;
                        }
                        break;
                    case EventControlStatementSyntax { Statement: { } body }
                            when AssignsVariable(HdlRtlAnalyzer.GetDirectStatements(body), name):
                        return true;
                }
            }

            return false;
        }

        private static void DisambiguateNames(List<HdlFsm> found)
        {
            var duplicated = found
                .GroupBy(f => f.Name, StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .SelectMany(g => g)
                .ToList();

            for (var i = 0; i < found.Count; i++)
            {
                if (!duplicated.Contains(found[i])) continue;

                found[i] = CloneWithName(found[i], $"{found[i].Name} (line {found[i].CaseLine})");
            }
        }

        /// <summary>
        /// Builds a new HdlFsm with every field copied; the States and Transitions lists are the
        /// same list objects as in the source FSM.
        /// </summary>
        private static HdlFsm CloneWithName(HdlFsm fsm, string name) => new()
        {
            Name = name,
            ModuleName = fsm.ModuleName,
            StateVariableName = fsm.StateVariableName,
            NextStateVariableName = fsm.NextStateVariableName,
            StateWidth = fsm.StateWidth,
            States = fsm.States,
            Transitions = fsm.Transitions,
            ResetStateName = fsm.ResetStateName,
            CaseLine = fsm.CaseLine,
            CaseColumn = fsm.CaseColumn,
        };
    }
}
