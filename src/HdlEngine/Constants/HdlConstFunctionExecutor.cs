/*
 * Runs constant function calls from two kinds of caller: syntax-tree calls, resolved through the
 * scope chain, and AST calls, resolved through the context's function table and seeded with the
 * caller's known parameter values. Both evaluate their arguments first and then share Execute.
 * Execute builds a Frame whose Locals map holds the inputs, the function's result variable and any
 * local variables. The Frame interprets the statements and hands every expression to
 * HdlConstEvaluationEngine.EvaluateSyntax together with those locals. Each activation keeps one
 * step counter that is capped by the context's MaxLoopIterations.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Constants
{
    /// <summary>
    /// Runs a constant function call (IEEE 1364 10.4.5): binds the arguments to the inputs, executes
    /// the body's assignments, branches and loops over constant values, and returns the value left in
    /// the function's name.
    /// </summary>
    internal static class HdlConstFunctionExecutor
    {
        /// <summary>
        /// Splits a for-header piece into a name, an operator and the rest: "i = i + 1" gives i,
        /// "=", "i + 1"; "i += 2" gives i, "+=", "2"; "i++" gives i, "++" and an empty rest.
        /// </summary>
        private static readonly Regex LoopAssignment = new(@"^\s*([A-Za-z_]\w*)\s*(\+\+|--|[-+*/%&|^]?=)\s*(.*)$", RegexOptions.Compiled);

        /// <summary>A call in a syntax-tree expression, resolved to a function of the scope chain.</summary>
        public static HdlConstResult EvaluateCall(
            CallExpressionSyntax call,
            HdlScope scope,
            HdlConstEvalContext context,
            IReadOnlyDictionary<string, HdlConstValue>? frameLocals)
        {
            TaskOrFunctionSyntax? function = null;
            HdlScope? owner = null;
            // Searches from the calling scope outward and stops at the nearest scope that defines
            // the name; that scope becomes the one the body is evaluated in.
            for (var s = scope; s != null && function == null; s = s.Parent)
            {
                if (s.ConstantFunctions.TryGetValue(call.Name, out var tf))
                {
                    function = tf;
                    owner = s;
                }
            }
            if (function == null)
                return HdlConstResult.Fail(HdlConstFailureReason.UnresolvedSymbol, $"function '{call.Name}'");

            var args = new List<HdlConstValue>(call.Arguments.Count);
            foreach (var arg in call.Arguments)
            {
                // Arguments are evaluated at the call site with the caller's frame locals, so a
                // call nested in a function body can pass that function's variables. The first
                // failing argument's result is returned unchanged.
                var value = HdlConstEvaluationEngine.EvaluateSyntax(arg, scope, context, frameLocals);
                if (!value.Success)
                    return value;
                args.Add(value.Value!);
            }
            // The callee starts with no outer locals; besides its own variables, only names
            // reachable from the defining scope resolve.
            return Execute(function, args, owner, context, new Dictionary<string, HdlConstValue>());
        }

        /// <summary>A call in an AST expression, resolved through the context's function table.</summary>
        public static HdlConstResult EvaluateAstCall(
            HdlFunctionCallExpressionNode call,
            IReadOnlyDictionary<string, long?> paramValues,
            HdlConstEvalContext context)
        {
            // Fails as unresolved when no table exists, the name is absent, or the node carries no
            // syntax declaration to run.
            if (context.Functions == null || !context.Functions.TryGetValue(call.Name, out var node) || node.Declaration == null)
                return HdlConstResult.Fail(HdlConstFailureReason.UnresolvedSymbol, $"function '{call.Name}'");

            var args = new List<HdlConstValue>();
            // Only expression children count as arguments, taken in child order.
            foreach (var child in call.Children.OfType<HdlExpressionAstNode>())
            {
                var value = HdlConstEvaluationEngine.EvaluateAst(child, paramValues, context);
                if (!value.Success)
                    return value;
                args.Add(value.Value!);
            }
            // Without a scope, the parameters known to the caller are the only outer names.
            var outer = new Dictionary<string, HdlConstValue>(System.StringComparer.Ordinal);
            foreach (var (name, known) in paramValues)
            {
                // Parameters whose value is unknown (null) are left out of the outer names rather
                // than given a placeholder.
                if (known is { } v)
                    outer[name] = HdlConstValue.FromInt64(v);
            }
            return Execute(node.Declaration, args, null, context, outer);
        }

        private static HdlConstResult Execute(
            TaskOrFunctionSyntax function,
            IReadOnlyList<HdlConstValue> args,
            HdlScope? scope,
            HdlConstEvalContext context,
            Dictionary<string, HdlConstValue> outer)
        {
            // Ports with no stated direction count as inputs, so the argument count includes them
            // and excludes outputs and inouts.
            var inputs = function.Parameters.Where(p => p.Direction == PortDirection.Input || p.Direction == PortDirection.Unknown).ToList();
            if (inputs.Count != args.Count)
                return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant,
                    $"function '{function.Name}' takes {inputs.Count} argument(s), {args.Count} given");

            // Copies the outer names so that writes made by the body never reach the caller's
            // dictionary.
            var frame = new Frame(scope, context, new Dictionary<string, HdlConstValue>(outer, System.StringComparer.Ordinal));
            for (int i = 0; i < inputs.Count; i++)
                frame.Locals[inputs[i].Name] = Sized(args[i], inputs[i].RangeExpression, frame);
            // The result variable starts all-unknown; this marker is how the check below tells
            // that the body never assigned it.
            frame.Locals[function.Name] = HdlConstValue.AllUnknown(HdlConstValue.IntegerWidth, false);

            var outcome = frame.Run(function.Body);
            if (outcome.Failure != null)
                return outcome.Failure;
            var result = frame.Locals[function.Name];
            // Also fails when the body assigned an all-unknown value.
            if (result.IsAllUnknown)
                return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, $"function '{function.Name}' assigns no result");
            return HdlConstResult.Ok(Sized(result, function.ReturnRangeExpression, frame));
        }

        /// <summary>
        /// The width comes from the range as |msb - lsb| + 1: [7:0] gives 8 and [0:3] gives 4. The
        /// value is returned unchanged when there is no range, when either bound is not a known
        /// integer, or when the cast fails.
        /// </summary>
        private static HdlConstValue Sized(HdlConstValue value, RangeExpressionSyntax? range, Frame frame)
        {
            if (range?.Lsb == null)
                return value;
            var msb = frame.Eval(range.Msb);
            var lsb = frame.Eval(range.Lsb);
            if (!msb.Success || !lsb.Success || !msb.Value!.TryToInt64(out long m) || !lsb.Value!.TryToInt64(out long l))
                return value;
            var cast = HdlConstOperatorSemantics.SizeCast(HdlConstValue.FromInt64(System.Math.Abs(m - l) + 1), value, frame.Context.Limits);
            return cast.Success ? cast.Value! : value;
        }

        /// <summary>
        /// The default value (no failure, no flags) means that execution continues normally.
        /// </summary>
        private readonly record struct Outcome(HdlConstResult? Failure, bool Break = false, bool Continue = false);

        /// <summary>The variables of one function activation and the statement interpreter over them.</summary>
        private sealed class Frame
        {
            /// <summary>
            /// Counts every statement run plus every for-loop iteration across the whole
            /// activation. A nested call gets its own Frame and so its own counter.
            /// </summary>
            private long _steps;

            public Frame(HdlScope? scope, HdlConstEvalContext context, Dictionary<string, HdlConstValue> locals)
            {
                Scope = scope;
                Context = context;
                Locals = locals;
            }

            public HdlScope? Scope { get; }
            public HdlConstEvalContext Context { get; }
            public Dictionary<string, HdlConstValue> Locals { get; }

            /// <summary>
            /// A missing expression fails as an invalid constant. Otherwise Locals is passed as the
            /// frame locals, so names resolve to function variables.
            /// </summary>
            public HdlConstResult Eval(ExpressionSyntax? expression) =>
                expression == null
                    ? HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, "missing expression")
                    : HdlConstEvaluationEngine.EvaluateSyntax(expression, Scope!, Context, Locals);

            /// <summary>
            /// Stops at the first failure, break or continue and hands it to the enclosing loop;
            /// otherwise it returns the default outcome.
            /// </summary>
            public Outcome Run(IEnumerable<StatementSyntax> statements)
            {
                foreach (var statement in statements)
                {
                    var outcome = Run(statement);
                    if (outcome.Failure != null || outcome.Break || outcome.Continue)
                        return outcome;
                }
                return default;
            }

            private Outcome Run(StatementSyntax? statement)
            {
                Context.CancellationToken.ThrowIfCancellationRequested();
                // Bounds loops whose bodies are statements, such as while and repeat, because each
                // body run passes through here.
                if (++_steps > Context.Limits.MaxLoopIterations)
                    return Fail(HdlConstFailureReason.AnalysisLimitExceeded, "constant function runs too long");
                switch (statement)
                {
                    case null:
                        return default;
                    case BlockStatementSyntax block:
                        return Run(block.Statements);
                    case LocalDeclarationStatementSyntax local:
                        foreach (var decl in local.Declarations)
                        {
                            if (decl.ValueExpression == null)
                            {
                                // A declaration without an initializer gets an all-unknown integer
                                // value, so reading it before assignment does not see a known
                                // number.
                                Locals[decl.Name] = HdlConstValue.AllUnknown(HdlConstValue.IntegerWidth, true);
                                continue;
                            }
                            var init = Eval(decl.ValueExpression);
                            if (!init.Success)
                                return new Outcome(init);
                            Locals[decl.Name] = init.Value!;
                        }
                        return default;
                    case ProceduralAssignmentSyntax assignment:
                        return Assign(assignment.LeftExpression, assignment.CompoundOperatorText, assignment.RightExpression);
                    case IfStatementSyntax ifStmt:
                    {
                        // An unknown condition fails instead of choosing a branch; a missing else
                        // reaches the null case and does nothing.
                        var condition = Truth(ifStmt.ConditionExpression);
                        if (condition.Failure != null)
                            return new Outcome(condition.Failure);
                        return Run(condition.Value ? ifStmt.ThenStatement : ifStmt.ElseStatement);
                    }
                    case CaseStatementSyntax caseStmt:
                        return RunCase(caseStmt);
                    case ForStatementSyntax forStmt:
                        return RunFor(forStmt);
                    case WhileStatementSyntax whileStmt:
                        while (true)
                        {
                            var condition = Truth(whileStmt.ConditionExpression);
                            if (condition.Failure != null)
                                return new Outcome(condition.Failure);
                            // A continue outcome from the body needs no handling: the loop simply
                            // checks the condition again.
                            if (!condition.Value)
                                return default;
                            var body = Run(whileStmt.Body);
                            if (body.Failure != null)
                                return body;
                            // The break is consumed here, so the statement after the loop runs.
                            if (body.Break)
                                return default;
                        }
                    case RepeatStatementSyntax repeat:
                    {
                        var count = Eval(repeat.CountExpression);
                        // The count must be a fully known integer; a count of zero or less runs
                        // the body no times.
                        if (!count.Success || !count.Value!.TryToInt64(out long n))
                            return Fail(HdlConstFailureReason.UnknownBitsWhereFullyKnownRequired, "repeat count is not constant");
                        for (long i = 0; i < n; i++)
                        {
                            var body = Run(repeat.Body);
                            if (body.Failure != null)
                                return body;
                            // Break ends the repeat; a continue outcome just moves to the next
                            // iteration.
                            if (body.Break)
                                break;
                        }
                        return default;
                    }
                    case BreakStatementSyntax:
                        // Break and continue travel upward as flags through the statement lists
                        // until a loop consumes them.
                        return new Outcome(null, Break: true);
                    case ContinueStatementSyntax:
                        return new Outcome(null, Continue: true);
                    default:
                        // Any other statement kind fails and names its syntax type.
                        return Fail(HdlConstFailureReason.UnsupportedConstruct, $"{statement.GetType().Name} in a constant function");
                }
            }

            private Outcome RunCase(CaseStatementSyntax caseStmt)
            {
                // The selector is evaluated once. Items are tried in source order, and a label
                // that fails to evaluate aborts the whole case, even when a later label would
                // match.
                var selector = Eval(caseStmt.SelectorExpression);
                if (!selector.Success)
                    return new Outcome(selector);
                CaseItemSyntax? fallback = null;
                foreach (var item in caseStmt.CaseItems)
                {
                    if (item.IsDefault)
                    {
                        // The default item is remembered wherever it appears and runs only when no
                        // label matches.
                        fallback = item;
                        continue;
                    }
                    foreach (var label in item.LabelExpressions)
                    {
                        var value = Eval(label);
                        if (!value.Success)
                            return new Outcome(value);
                        // Case equality compares x and z bits as well, and only a definite true
                        // counts as a match.
                        var equal = HdlConstOperatorSemantics.Binary(HdlConstBinaryOp.CaseEqual, selector.Value!, value.Value!, Context.Limits);
                        if (equal.ToCondition() == true)
                            return Run(item.Statement);
                    }
                }
                return fallback == null ? default : Run(fallback.Statement);
            }

            private Outcome RunFor(ForStatementSyntax forStmt)
            {
                // The initialisation runs once and may declare the loop variable.
                var init = RunLoopText(forStmt.InitText, declares: true);
                if (init.Failure != null)
                    return init;
                while (true)
                {
                    // Without a condition the loop ends only through break, failure or the step
                    // limit.
                    if (forStmt.ConditionExpression != null)
                    {
                        var condition = Truth(forStmt.ConditionExpression);
                        if (condition.Failure != null)
                            return new Outcome(condition.Failure);
                        if (!condition.Value)
                            return default;
                    }
                    var body = Run(forStmt.Body);
                    if (body.Failure != null)
                        return body;
                    // A continue is not returned here, so it falls through to the step just as a
                    // normal iteration does.
                    if (body.Break)
                        return default;
                    var step = RunLoopText(forStmt.StepText, declares: false);
                    if (step.Failure != null)
                        return step;
                    // Each iteration adds one step on top of the steps its statements already
                    // counted.
                    if (++_steps > Context.Limits.MaxLoopIterations)
                        return Fail(HdlConstFailureReason.AnalysisLimitExceeded, "constant function loop runs too long");
                }
            }

            /// <summary>Runs a <c>for</c> header's initialisation or step, which the parser keeps as text.</summary>
            private Outcome RunLoopText(string text, bool declares)
            {
                if (string.IsNullOrWhiteSpace(text))
                    return default;
                // Comma-separated pieces such as "i = 0, j = 4" run from left to right.
                foreach (var segment in text.Split(','))
                {
                    string s = segment.Trim();
                    if (declares)
                    {
                        // `int i = 0` declares the loop variable: keep only `i = 0`.
                        int eq = s.IndexOf('=');
                        // For example, "int i = 0" splits its head into "int" and "i", and the
                        // piece becomes "i = 0".
                        var head = (eq >= 0 ? s[..eq] : s).Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries);
                        if (head.Length > 1 && eq >= 0)
                            s = head[^1] + " " + s[eq..];
                    }
                    var m = LoopAssignment.Match(s);
                    if (!m.Success)
                        return Fail(HdlConstFailureReason.UnsupportedConstruct, $"loop header '{s}'");
                    string name = m.Groups[1].Value;
                    string op = m.Groups[2].Value;
                    HdlConstResult value;
                    if (op is "++" or "--")
                    {
                        // ++ and -- need the variable to exist already and add or subtract one
                        // from it.
                        if (!Locals.TryGetValue(name, out var current))
                            return Fail(HdlConstFailureReason.NonConstantSymbol, name);
                        value = HdlConstOperatorSemantics.Binary(op == "++" ? HdlConstBinaryOp.Add : HdlConstBinaryOp.Subtract,
                            current, HdlConstValue.FromInt64(1), Context.Limits);
                    }
                    else
                    {
                        // The right side is re-lexed and parsed as a SystemVerilog constant
                        // expression; a parse that reports any diagnostic fails.
                        var rhs = ParseText(m.Groups[3].Value);
                        if (rhs == null)
                            return Fail(HdlConstFailureReason.UnsupportedConstruct, $"loop header '{s}'");
                        value = Eval(rhs);
                        // A two-character operator is compound: with i = 3, "i *= 2" applies "*"
                        // to 3 and 2 and stores 6.
                        if (value.Success && op.Length == 2)
                        {
                            if (!Locals.TryGetValue(name, out var current))
                                return Fail(HdlConstFailureReason.NonConstantSymbol, name);
                            var binary = HdlConstOperatorMap.BinaryFromText(op[..1]);
                            value = binary == null
                                ? HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct, op)
                                : HdlConstOperatorSemantics.Binary(binary.Value, current, value.Value!, Context.Limits);
                        }
                    }
                    if (!value.Success)
                        return new Outcome(value);
                    // A plain "=" creates the variable when it is absent, which is how a
                    // header-declared loop variable enters Locals.
                    Locals[name] = value.Value!;
                }
                return default;
            }

            private static ExpressionSyntax? ParseText(string text)
            {
                // Trivia and the end-of-file token are dropped, and the parse is anchored at the
                // first remaining token's position.
                var tokens = HdlLexer.Lex(text, isSystemVerilog: true).Tokens
                    .Where(t => t.Kind is not (TokenKind.Whitespace or TokenKind.Newline or TokenKind.LineComment
                        or TokenKind.BlockComment or TokenKind.EndOfFile))
                    .ToList();
                if (tokens.Count == 0)
                    return null;
                var parsed = HdlExpressionParser.Parse(tokens, HdlLanguageMode.SystemVerilog, HdlExpressionParseContext.Constant,
                    new HdlExpressionParseAnchor(tokens[0].Line, tokens[0].Column));
                return parsed.Diagnostics.Count == 0 ? parsed.Expression : null;
            }

            private Outcome Assign(ExpressionSyntax? target, string compoundOperator, ExpressionSyntax? source)
            {
                // Only plain identifiers already in Locals can be assigned, such as inputs, the
                // result name, declared locals and copied outer names. Selects and other targets
                // fail.
                if (target is not IdentifierExpressionSyntax id || !Locals.ContainsKey(id.Name))
                    return Fail(HdlConstFailureReason.UnsupportedConstruct, "assignment to something other than a function variable");
                var value = Eval(source);
                if (!value.Success)
                    return new Outcome(value);
                if (!string.IsNullOrEmpty(compoundOperator))
                {
                    // The compound operator loses its trailing "=" before lookup: with x = 5, "-="
                    // becomes "-" and "x -= 2" stores 3.
                    var binary = HdlConstOperatorMap.BinaryFromText(compoundOperator.TrimEnd('='));
                    if (binary == null)
                        return Fail(HdlConstFailureReason.UnsupportedConstruct, compoundOperator);
                    value = HdlConstOperatorSemantics.Binary(binary.Value, Locals[id.Name], value.Value!, Context.Limits);
                    if (!value.Success)
                        return new Outcome(value);
                }
                Locals[id.Name] = value.Value!;
                return default;
            }

            private (HdlConstResult? Failure, bool Value) Truth(ExpressionSyntax? condition)
            {
                var value = Eval(condition);
                if (!value.Success)
                    return (value, false);
                // Three-valued truth: only a definite true or false picks a path, and an unknown
                // condition fails the evaluation.
                return HdlConstOperatorSemantics.TruthinessOf(value.Value!) switch
                {
                    Truth3.True => (null, true),
                    Truth3.False => (null, false),
                    _ => (HdlConstResult.Fail(HdlConstFailureReason.UnknownBitsWhereFullyKnownRequired, "condition is unknown"), false),
                };
            }

            private static Outcome Fail(HdlConstFailureReason reason, string detail) => new(HdlConstResult.Fail(reason, detail));
        }
    }
}
