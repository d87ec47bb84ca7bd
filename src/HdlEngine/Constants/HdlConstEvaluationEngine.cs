/*
 * Evaluates constant expressions by recursive descent and returns each outcome as an
 * HdlConstResult: a value, a failure with a reason, or a dependency cycle. EvaluateSyntax walks
 * the syntax tree. It resolves a name through optional frame locals first and then through the
 * scope's parameter, localparam and enum-literal symbols, recursing into a symbol's own value
 * expression in its declaring scope under cycle tracking. EvaluateAst walks the immutable AST,
 * reads names only from a map of 64-bit values, and knows only built-in type widths. Both walkers
 * share the binary short-circuit, conditional and name helpers. They delegate literal parsing,
 * operator semantics, selects and function calls to other classes. Each node visit checks
 * cancellation and is bracketed by the context's TryEnterNode/ExitNode pair, so the context
 * carries the nesting depth across every recursive call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Constants
{
    /// <summary>
    /// Recursive constant-expression evaluation over two expression trees: the mutable
    /// syntax tree (<see cref="ExpressionSyntax"/>) and the immutable AST
    /// (<see cref="HdlExpressionAstNode"/>).
    /// </summary>
    /// <remarks>
    /// Symbol reads go through the symbol's resolved <c>TypeInfo.ConstantValue</c> when
    /// present, and only fall back to recursively evaluating the raw
    /// <see cref="HdlSymbol.ValueExpression"/> when it is absent. The AST tree's
    /// <see cref="EvaluateAst(HdlExpressionAstNode, IReadOnlyDictionary{string, long?}, HdlConstEvalContext)"/>
    /// overload takes its parameter values as an explicit map instead.
    /// </remarks>
    internal static class HdlConstEvaluationEngine
    {
        /// <summary>
        /// Evaluates one syntax node. It needs a non-null expression and at least one of scope or
        /// frameLocals. Most cases evaluate their operands left to right and return the first
        /// failed operand result unchanged. Logical operators and conditionals are the exceptions:
        /// a known dominating side or a known condition can hide failures elsewhere.
        /// </summary>
        public static HdlConstResult EvaluateSyntax(
            ExpressionSyntax expr,
            HdlScope scope,
            HdlConstEvalContext context,
            IReadOnlyDictionary<string, HdlConstValue>? frameLocals = null)
        {
            // Both checks run before the depth counter is entered, so these early returns need no
            // matching ExitNode.
            if (expr == null)
                return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, "missing expression");
            // A null scope is accepted when frameLocals is given. In that case only locals can be
            // read, and every other name fails as NonConstantSymbol.
            if (scope == null && frameLocals == null)
                return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, "missing expression or scope");

            // Cancellation throws OperationCanceledException instead of producing a failed result,
            // so callers see it as an exception.
            context.CancellationToken.ThrowIfCancellationRequested();
            // TryEnterNode sits outside the try block, so ExitNode in the finally runs only when
            // the entry succeeded and the depth count stays balanced.
            if (!context.TryEnterNode())
            {
                return HdlConstResult.Fail(HdlConstFailureReason.AnalysisLimitExceeded,
                    "expression nesting exceeds the supported depth");
            }

            try
            {
                switch (expr)
                {
                    case LiteralExpressionSyntax literal:
                        // A literal token is parsed directly into a value or a failure.
                        return HdlConstLiteralParser.ParseToken(literal.Token);
                    case IdentifierExpressionSyntax identifier:
                        // Frame locals shadow scope symbols. A function argument named WIDTH wins
                        // over a module parameter of the same name.
                        if (frameLocals != null && frameLocals.TryGetValue(identifier.Name, out HdlConstValue localValue))
                            return HdlConstResult.Ok(localValue);
                        // Without a scope, a name missing from the locals is reported as
                        // NonConstantSymbol rather than UnresolvedSymbol.
                        return scope == null
                            ? HdlConstResult.Fail(HdlConstFailureReason.NonConstantSymbol, identifier.Name)
                            : ResolveScopedSymbol(identifier.Name, scope, context);
                    // A dotted name is resolved by its full text through the scope only. Frame
                    // locals are never consulted for it.
                    case ScopedNameSyntax scoped:
                        return scope == null
                            ? HdlConstResult.Fail(HdlConstFailureReason.NonConstantSymbol, scoped.FullName)
                            : ResolveScopedSymbol(scoped.FullName, scope, context);
                    case UnaryExpressionSyntax unary:
                    {
                        // An operator absent from the token-kind map fails before its operand is
                        // evaluated.
                        HdlConstUnaryOp? unaryOp = HdlConstOperatorMap.UnaryFromTokenKind(unary.Op);
                        if (unaryOp == null)
                        {
                            return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                                $"unary operator '{unary.OpText}'");
                        }
                        // A failed operand is passed upward as is, so the innermost failure reason
                        // reaches the caller.
                        HdlConstResult operand = EvaluateSyntax(unary.Operand, scope, context, frameLocals);
                        if (!operand.Success)
                            return operand;
                        return HdlConstOperatorSemantics.Unary(unaryOp.Value, operand.Value, context.Limits);
                    }
                    case BinaryExpressionSyntax binary:
                    {
                        // The operator is mapped before either side is evaluated, so an
                        // unsupported operator fails even when its operands would also fail.
                        HdlConstBinaryOp? binaryOp = HdlConstOperatorMap.BinaryFromTokenKind(binary.Op);
                        if (binaryOp == null)
                        {
                            return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                                $"binary operator '{binary.OpText}'");
                        }
                        // Both sides are always evaluated, and failures are not returned here.
                        // EvaluateBinary decides whether a dominating side masks the other side's
                        // failure. For example, `0 && UNDEFINED` still yields 0.
                        HdlConstResult left = EvaluateSyntax(binary.Left, scope, context, frameLocals);
                        HdlConstResult right = EvaluateSyntax(binary.Right, scope, context, frameLocals);
                        return EvaluateBinary(binaryOp.Value, left, right, context);
                    }
                    case ConditionalExpressionSyntax conditional:
                    {
                        // The branches are passed as deferred lambdas, so a known condition
                        // evaluates only the branch it selects.
                        HdlConstResult cond = EvaluateSyntax(conditional.Condition, scope, context, frameLocals);
                        return EvaluateConditional(cond,
                            () => EvaluateSyntax(conditional.TrueExpression, scope, context, frameLocals),
                            () => EvaluateSyntax(conditional.FalseExpression, scope, context, frameLocals));
                    }
                    case ParenthesizedExpressionSyntax paren:
                        // Parentheses are transparent to the value.
                        return EvaluateSyntax(paren.Inner, scope, context, frameLocals);
                    case ConcatenationExpressionSyntax concat:
                    {
                        // Items are evaluated in source order, and the first failing item stops
                        // the concatenation.
                        var items = new List<HdlConstValue>(concat.Items.Count);
                        foreach (ExpressionSyntax item in concat.Items)
                        {
                            HdlConstResult part = EvaluateSyntax(item, scope, context, frameLocals);
                            if (!part.Success)
                                return part;
                            items.Add(part.Value);
                        }
                        // Concatenate receives the whole context rather than just its limits.
                        return HdlConstOperatorSemantics.Concatenate(items, context);
                    }
                    case ReplicationExpressionSyntax repl:
                    {
                        // The count is evaluated first, so when both the count and the body would
                        // fail, the count's failure is reported.
                        HdlConstResult count = EvaluateSyntax(repl.Count, scope, context, frameLocals);
                        if (!count.Success)
                            return count;
                        HdlConstResult body = EvaluateSyntax(repl.Body, scope, context, frameLocals);
                        if (!body.Success)
                            return body;
                        return HdlConstOperatorSemantics.Replicate(count.Value, body.Value, context);
                    }
                    // Three cast forms are tried in order: a size cast, a signing cast, and then a
                    // named type cast. For a size cast the size expression is evaluated before the
                    // operand.
                    case CastExpressionSyntax cast:
                        if (cast.SizeExpr != null)
                        {
                            HdlConstResult sizeResult = EvaluateSyntax(cast.SizeExpr, scope, context, frameLocals);
                            if (!sizeResult.Success)
                                return sizeResult;
                            HdlConstResult operand = EvaluateSyntax(cast.Operand, scope, context, frameLocals);
                            if (!operand.Success)
                                return operand;
                            return HdlConstOperatorSemantics.SizeCast(sizeResult.Value, operand.Value, context.Limits);
                        }
                        if (cast.SigningKeyword != null)
                        {
                            HdlConstResult operand = EvaluateSyntax(cast.Operand, scope, context, frameLocals);
                            if (!operand.Success)
                                return operand;
                            // Only the exact keyword "signed" makes the result signed. Any other
                            // non-null keyword gives an unsigned cast.
                            return HdlConstOperatorSemantics.SignCast(operand.Value, cast.SigningKeyword == "signed");
                        }
                        // Neither a size expression nor a signing keyword is present, so the cast
                        // names a type whose width must come from the scope.
                        return EvaluateNamedCast(cast, scope, context, frameLocals);
                    case MemberAccessExpressionSyntax member:
                        return EvaluateMemberAccess(member, scope, context, frameLocals);
                    case CallExpressionSyntax call:
                        // An unknown system function fails before any argument is evaluated.
                        if (call.IsSystemCall)
                        {
                            if (!HdlConstSystemFunctions.IsKnownSystemFunction(call.Name))
                            {
                                return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                                    $"system function '{call.Name}' in a constant expression");
                            }
                            // Failed argument results are collected rather than returned. Each
                            // argument's bare name, or null, is passed alongside, leaving
                            // HdlConstSystemFunctions.Evaluate to decide how a failed or named
                            // argument counts. The scope query provider is built from the same
                            // scope.
                            var args = new List<HdlConstResult>(call.Arguments.Count);
                            var argNames = new List<string?>(call.Arguments.Count);
                            foreach (ExpressionSyntax arg in call.Arguments)
                            {
                                argNames.Add(BareNameOf(arg));
                                args.Add(EvaluateSyntax(arg, scope, context, frameLocals));
                            }
                            return HdlConstSystemFunctions.Evaluate(call.Name, args, argNames,
                                new HdlConstScopeQueryProvider(scope));
                        }
                        // User function calls are handed to the function executor together with
                        // the current frame locals.
                        return HdlConstFunctionExecutor.EvaluateCall(call, scope, context, frameLocals);
                    case BitSelectExpressionSyntax bitSelect:
                    {
                        // Order is target, then index. NumberingOf lets a named target use its
                        // declared packed range instead of 0-based bit positions.
                        HdlConstResult target = EvaluateSyntax(bitSelect.Target, scope, context, frameLocals);
                        if (!target.Success)
                            return target;
                        HdlConstResult index = EvaluateSyntax(bitSelect.Index, scope, context, frameLocals);
                        if (!index.Success)
                            return index;
                        return HdlConstSelects.BitSelect(target.Value, NumberingOf(bitSelect.Target, target.Value, scope),
                            index.Value, context.Limits);
                    }
                    case PartSelectExpressionSyntax partSelect:
                    {
                        // Order is target, msb, lsb. The first failure stops evaluation of the
                        // remaining parts.
                        HdlConstResult target = EvaluateSyntax(partSelect.Target, scope, context, frameLocals);
                        if (!target.Success)
                            return target;
                        HdlConstResult msb = EvaluateSyntax(partSelect.Msb, scope, context, frameLocals);
                        if (!msb.Success)
                            return msb;
                        HdlConstResult lsb = EvaluateSyntax(partSelect.Lsb, scope, context, frameLocals);
                        if (!lsb.Success)
                            return lsb;
                        return HdlConstSelects.PartSelect(target.Value,
                            NumberingOf(partSelect.Target, target.Value, scope), msb.Value, lsb.Value, context.Limits);
                    }
                    case IndexedPartSelectExpressionSyntax indexed:
                    {
                        // Order is target, base, width. IsPlus is passed through to choose between
                        // the +: and -: direction of the select.
                        HdlConstResult target = EvaluateSyntax(indexed.Target, scope, context, frameLocals);
                        if (!target.Success)
                            return target;
                        HdlConstResult baseValue = EvaluateSyntax(indexed.Base, scope, context, frameLocals);
                        if (!baseValue.Success)
                            return baseValue;
                        HdlConstResult width = EvaluateSyntax(indexed.Width, scope, context, frameLocals);
                        if (!width.Success)
                            return width;
                        return HdlConstSelects.IndexedPartSelect(target.Value,
                            NumberingOf(indexed.Target, target.Value, scope), baseValue.Value, width.Value,
                            indexed.IsPlus, context.Limits);
                    }
                    case StreamingConcatenationExpressionSyntax streaming:
                    {
                        // The streamed items are evaluated first. The slice size defaults to 1
                        // when neither a slice expression nor a slice type is given.
                        HdlConstResult items = EvaluateSyntax(streaming.Items, scope, context, frameLocals);
                        if (!items.Success)
                            return items;
                        long sliceSize = 1;
                        if (streaming.SliceSize != null)
                        {
                            HdlConstResult sliceSizeResult = EvaluateSyntax(streaming.SliceSize, scope, context, frameLocals);
                            if (!sliceSizeResult.Success)
                                return sliceSizeResult;
                            // The slice size must have no unknown bits and must fit in a 64-bit
                            // integer. Either problem is reported as
                            // UnknownBitsWhereFullyKnownRequired.
                            if (sliceSizeResult.Value.HasUnknownBits || !sliceSizeResult.Value.TryToInt64(out sliceSize))
                            {
                                return HdlConstResult.Fail(HdlConstFailureReason.UnknownBitsWhereFullyKnownRequired,
                                    "streaming slice size is not a fully known constant");
                            }
                        }
                        else if (streaming.SliceSizeTypeText != null)
                        {
                            // A type used as the slice size contributes its bit width through a
                            // scope query. An unknown width fails as unsupported.
                            int? sliceWidth = new HdlConstScopeQueryProvider(scope).TryGetTypeWidth(streaming.SliceSizeTypeText);
                            if (sliceWidth == null)
                            {
                                return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                                    $"streaming slice type '{streaming.SliceSizeTypeText}'");
                            }
                            sliceSize = sliceWidth.Value;
                        }
                        return HdlConstSelects.Stream(items.Value, streaming.IsLeftToRight, sliceSize, context.Limits);
                    }
                    // A placeholder for an absent expression counts as an invalid constant rather
                    // than an unsupported one.
                    case MissingExpressionSyntax:
                        return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, "missing expression");
                    default:
                        // Any other node type fails, and its runtime type name is the detail.
                        return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct, expr.GetType().Name);
                }
            }
            finally
            {
                // This pairs with the successful TryEnterNode and runs on every return and on
                // exceptions, including cancellation.
                context.ExitNode();
            }
        }

        /// <summary>
        /// Looks a name up through the type resolver. It accepts only Parameter, LocalParam and
        /// EnumLiteral symbols. It prefers a constant already resolved on the symbol, then an enum
        /// member's resolver-computed value, and only then evaluates the symbol's raw value
        /// expression under the context's cycle tracking.
        /// </summary>
        private static HdlConstResult ResolveScopedSymbol(string name, HdlScope scope, HdlConstEvalContext context)
        {
            HdlSymbol? symbol = HdlTypeResolver.ResolveTypeName(name, scope);
            if (symbol == null)
                return HdlConstResult.Fail(HdlConstFailureReason.UnresolvedSymbol, name);

            // Every other symbol kind fails as NonConstantSymbol, even though the name resolved.
            if (symbol.Kind != HdlSymbolKind.Parameter && symbol.Kind != HdlSymbolKind.LocalParam
                && symbol.Kind != HdlSymbolKind.EnumLiteral)
            {
                return HdlConstResult.Fail(HdlConstFailureReason.NonConstantSymbol, name);
            }

            // A symbol the type resolver already decided a constant for.
            if (symbol.TypeInfo != null && (symbol.TypeInfo.ConstantValue.IsKnown || symbol.ValueExpression == null))
            {
                // The branch is entered when the value is known or when there is no value
                // expression. An unknown value here therefore means there is no expression to fall
                // back on, and evaluation fails.
                if (!symbol.TypeInfo.ConstantValue.IsKnown)
                {
                    return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant,
                        $"'{name}' has no resolved constant value");
                }
                // The resolved constant is held as a 64-bit integer, so it is rebuilt through
                // FromInt64.
                return HdlConstResult.Ok(HdlConstValue.FromInt64(symbol.TypeInfo.ConstantValue.Value));
            }

            // An enum member without its own initializer expression gets its value from
            // the type resolver.
            if (symbol.Kind == HdlSymbolKind.EnumLiteral && symbol.ValueExpression == null)
            {
                // This branch is reached only when TypeInfo is null. With a non-null TypeInfo and
                // no value expression, the check above has already returned.
                HdlResolvedValue enumValue = HdlTypeResolver.ResolveSymbolType(symbol).ConstantValue;
                if (!enumValue.IsKnown)
                {
                    return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant,
                        $"enum member '{name}' has no resolvable value");
                }
                return HdlConstResult.Ok(HdlConstValue.FromInt64(enumValue.Value));
            }

            // A null cyclePath means the dependency-depth limit was hit. A non-null path means the
            // symbol is already being evaluated further up, as with A = B and B = A, and it is
            // reported as a Cycle.
            if (!context.TryEnterSymbol(symbol, out IReadOnlyList<string>? cyclePath))
            {
                return cyclePath == null
                    ? HdlConstResult.Fail(HdlConstFailureReason.AnalysisLimitExceeded,
                        "constant dependency chain exceeds the supported depth")
                    : HdlConstResult.Cycle(cyclePath);
            }
            try
            {
                // The value expression is evaluated in its declaring scope, not the referencing
                // one, and without frame locals, so a function's locals cannot change a
                // parameter's value. A null expression or declaring scope reaches EvaluateSyntax's
                // opening checks and fails there as InvalidConstant.
                return EvaluateSyntax(symbol.ValueExpression!, symbol.DeclaringScope!, context);
            }
            finally
            {
                // Removes the symbol from the in-progress set on every exit, so a sibling
                // reference to the same symbol is not later mistaken for a cycle.
                context.ExitSymbol(symbol);
            }
        }

        /// <summary>
        /// Evaluate an immutable AST expression against explicit parameter values. There is
        /// no enclosing scope to resolve a name against, so an identifier is looked up in
        /// the given map.
        /// </summary>
        public static HdlConstResult EvaluateAst(
            HdlExpressionAstNode node,
            IReadOnlyDictionary<string, long?> paramValues,
            HdlConstEvalContext context)
        {
            // Unlike the syntax walker, no scope is needed here. Every name is read from the map.
            if (node == null)
                return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, "missing expression");

            // The same cancellation and depth bracketing as EvaluateSyntax. ExitNode runs only
            // after a successful entry.
            context.CancellationToken.ThrowIfCancellationRequested();
            if (!context.TryEnterNode())
            {
                return HdlConstResult.Fail(HdlConstFailureReason.AnalysisLimitExceeded,
                    "expression nesting exceeds the supported depth");
            }

            try
            {
                switch (node)
                {
                    case HdlParenthesizedExpressionNode paren:
                        return EvaluateAst(paren.Inner, paramValues, context);
                    case HdlLiteralExpressionNode literal:
                        // Only literal kinds whose text is "integer" or "based" are parsed. Any
                        // other kind fails as unsupported, with its kind text in the message.
                        return literal.LiteralKindText switch
                        {
                            "integer" => HdlConstLiteralParser.ParseInteger(literal.RawText),
                            "based" => HdlConstLiteralParser.ParseBased(literal.RawText),
                            _ => HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                                $"{literal.LiteralKindText} literal"),
                        };
                    // Aggregate literals have no scalar constant value here and are rejected.
                    case HdlAssignmentPatternNode:
                        return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                            "assignment pattern (aggregate literal)");
                    // Plain and escaped identifiers are both looked up by their name in the
                    // parameter map.
                    case HdlIdentifierExpressionNode identifier:
                        return ResolveMappedSymbol(identifier.Name, paramValues);
                    case HdlEscapedIdentifierExpressionNode escaped:
                        return ResolveMappedSymbol(escaped.Name, paramValues);
                    case HdlUnaryExpressionNode unary:
                    {
                        // The AST carries operator text rather than token kinds, so the text map
                        // is used. An unmapped operator fails before its operand is evaluated.
                        HdlConstUnaryOp? unaryOp = HdlConstOperatorMap.UnaryFromText(unary.OperatorText);
                        if (unaryOp == null)
                        {
                            return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                                $"unary operator '{unary.OperatorText}'");
                        }
                        HdlConstResult operand = EvaluateAst(unary.Operand, paramValues, context);
                        if (!operand.Success)
                            return operand;
                        return HdlConstOperatorSemantics.Unary(unaryOp.Value, operand.Value, context.Limits);
                    }
                    case HdlBinaryExpressionNode binary:
                    {
                        HdlConstBinaryOp? binaryOp = HdlConstOperatorMap.BinaryFromText(binary.OperatorText);
                        if (binaryOp == null)
                        {
                            return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                                $"binary operator '{binary.OperatorText}'");
                        }
                        // Both sides are evaluated before the short-circuit check, exactly as in
                        // the syntax walker.
                        HdlConstResult left = EvaluateAst(binary.Left, paramValues, context);
                        HdlConstResult right = EvaluateAst(binary.Right, paramValues, context);
                        return EvaluateBinary(binaryOp.Value, left, right, context);
                    }
                    case HdlConditionalExpressionNode conditional:
                    {
                        HdlConstResult cond = EvaluateAst(conditional.Condition, paramValues, context);
                        return EvaluateConditional(cond,
                            () => EvaluateAst(conditional.TrueExpression, paramValues, context),
                            () => EvaluateAst(conditional.FalseExpression, paramValues, context));
                    }
                    case HdlReplicationExpressionNode repl:
                    {
                        HdlConstResult count = EvaluateAst(repl.Count, paramValues, context);
                        if (!count.Success)
                            return count;
                        HdlConstResult body = EvaluateAst(repl.Body, paramValues, context);
                        if (!body.Success)
                            return body;
                        // As in the syntax walker, a failed count is reported before a failed
                        // body.
                        return HdlConstOperatorSemantics.Replicate(count.Value, body.Value, context);
                    }
                    case HdlConcatenationExpressionNode concat:
                    {
                        // Concatenation children are general AST nodes. A child that is not an
                        // expression fails as malformed before any later child is evaluated.
                        var items = new List<HdlConstValue>(concat.Children.Count);
                        foreach (HdlAstNode child in concat.Children)
                        {
                            if (child is not HdlExpressionAstNode expression)
                            {
                                return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant,
                                    "malformed concatenation element");
                            }
                            HdlConstResult part = EvaluateAst(expression, paramValues, context);
                            if (!part.Success)
                                return part;
                            items.Add(part.Value);
                        }
                        return HdlConstOperatorSemantics.Concatenate(items, context);
                    }
                    case HdlCastExpressionNode cast:
                        // The same size-cast and signing-cast handling as the syntax walker, with
                        // size before operand.
                        if (cast.SizeExpr != null)
                        {
                            HdlConstResult sizeResult = EvaluateAst(cast.SizeExpr, paramValues, context);
                            if (!sizeResult.Success)
                                return sizeResult;
                            HdlConstResult operand = EvaluateAst(cast.Operand, paramValues, context);
                            if (!operand.Success)
                                return operand;
                            return HdlConstOperatorSemantics.SizeCast(sizeResult.Value, operand.Value, context.Limits);
                        }
                        if (cast.SigningKeyword != null)
                        {
                            HdlConstResult operand = EvaluateAst(cast.Operand, paramValues, context);
                            if (!operand.Success)
                                return operand;
                            return HdlConstOperatorSemantics.SignCast(operand.Value, cast.SigningKeyword == "signed");
                        }
                        // Without a scope, only built-in type widths are known here.
                        int? fixedWidth = HdlConstBuiltInTypes.WidthOf(cast.TypeName);
                        // An unknown type fails before the operand is evaluated.
                        if (fixedWidth == null)
                        {
                            return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                                $"type cast '{cast.TypeName}' at the project-elaboration layer");
                        }
                        HdlConstResult castOperand = EvaluateAst(cast.Operand, paramValues, context);
                        if (!castOperand.Success)
                            return castOperand;
                        // A null signedness keeps the operand's own signedness. Otherwise the
                        // value is rebuilt with the same bits, width and sizing but the type's
                        // signedness, and is then size-cast to the built-in width.
                        bool? castSignedness = HdlConstBuiltInTypes.IsSigned(cast.TypeName);
                        HdlConstValue castValue = castSignedness == null
                            ? castOperand.Value
                            : HdlConstValue.FromBigInteger(castOperand.Value.Value, castOperand.Value.Width,
                                castSignedness.Value, castOperand.Value.IsExplicitlySized);
                        return HdlConstOperatorSemantics.SizeCast(HdlConstValue.FromInt64(fixedWidth.Value), castValue,
                            context.Limits);
                    case HdlSystemFunctionCallExpressionNode systemCall:
                    {
                        // An unknown system function fails before any argument is evaluated.
                        if (!HdlConstSystemFunctions.IsKnownSystemFunction(systemCall.Name))
                        {
                            return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                                $"system function '{systemCall.Name}' in a constant expression");
                        }
                        var args = new List<HdlConstResult>();
                        var argNames = new List<string?>();
                        // Only expression children become arguments; other child nodes are
                        // skipped. Failed results are kept, and only plain identifiers get a bare
                        // name.
                        foreach (HdlExpressionAstNode child in systemCall.Children.OfType<HdlExpressionAstNode>())
                        {
                            argNames.Add(BareNameOfAst(child));
                            args.Add(EvaluateAst(child, paramValues, context));
                        }
                        // No scope query provider exists at this layer, so null is passed in its
                        // place.
                        return HdlConstSystemFunctions.Evaluate(systemCall.Name, args, argNames, null);
                    }
                    case HdlBitSelectExpressionNode bitSelect:
                    {
                        HdlConstResult target = EvaluateAst(bitSelect.Target, paramValues, context);
                        if (!target.Success)
                            return target;
                        HdlConstResult index = EvaluateAst(bitSelect.Index, paramValues, context);
                        if (!index.Success)
                            return index;
                        // AST selects always use 0-based numbering over the target value's width.
                        return HdlConstSelects.BitSelect(target.Value, AstNumbering(target.Value), index.Value,
                            context.Limits);
                    }
                    case HdlPartSelectExpressionNode partSelect:
                    {
                        HdlConstResult target = EvaluateAst(partSelect.Target, paramValues, context);
                        if (!target.Success)
                            return target;
                        HdlConstResult msb = EvaluateAst(partSelect.Msb, paramValues, context);
                        if (!msb.Success)
                            return msb;
                        HdlConstResult lsb = EvaluateAst(partSelect.Lsb, paramValues, context);
                        if (!lsb.Success)
                            return lsb;
                        return HdlConstSelects.PartSelect(target.Value, AstNumbering(target.Value), msb.Value, lsb.Value,
                            context.Limits);
                    }
                    case HdlIndexedPartSelectExpressionNode indexed:
                    {
                        HdlConstResult target = EvaluateAst(indexed.Target, paramValues, context);
                        if (!target.Success)
                            return target;
                        HdlConstResult baseValue = EvaluateAst(indexed.Base, paramValues, context);
                        if (!baseValue.Success)
                            return baseValue;
                        HdlConstResult width = EvaluateAst(indexed.Width, paramValues, context);
                        if (!width.Success)
                            return width;
                        return HdlConstSelects.IndexedPartSelect(target.Value, AstNumbering(target.Value), baseValue.Value,
                            width.Value, indexed.IsPlus, context.Limits);
                    }
                    case HdlStreamingConcatenationExpressionNode streaming:
                    {
                        HdlConstResult items = EvaluateAst(streaming.Items, paramValues, context);
                        if (!items.Success)
                            return items;
                        // A slice expression must be fully known and fit in 64 bits. A slice type
                        // always fails here because no scope can supply its width.
                        long sliceSize = 1;
                        if (streaming.SliceSize != null)
                        {
                            HdlConstResult sliceSizeResult = EvaluateAst(streaming.SliceSize, paramValues, context);
                            if (!sliceSizeResult.Success)
                                return sliceSizeResult;
                            if (sliceSizeResult.Value.HasUnknownBits || !sliceSizeResult.Value.TryToInt64(out sliceSize))
                            {
                                return HdlConstResult.Fail(HdlConstFailureReason.UnknownBitsWhereFullyKnownRequired,
                                    "streaming slice size is not a fully known constant");
                            }
                        }
                        else if (streaming.SliceSizeTypeText != null)
                        {
                            return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                                $"streaming slice type '{streaming.SliceSizeTypeText}' at the project-elaboration layer");
                        }
                        return HdlConstSelects.Stream(items.Value, streaming.IsLeftToRight, sliceSize, context.Limits);
                    }
                    case HdlFunctionCallExpressionNode call:
                        // Function calls are evaluated by the executor against the same parameter
                        // map.
                        return HdlConstFunctionExecutor.EvaluateAstCall(call, paramValues, context);
                    default:
                        // Any other node fails, and its Kind is the detail.
                        return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct, node.Kind.ToString());
                }
            }
            finally
            {
                // This pairs with the successful TryEnterNode above.
                context.ExitNode();
            }
        }

        /// <summary>
        /// Distinguishes three cases. With the map {WIDTH: 8, DEPTH: null}, WIDTH gives 8, DEPTH
        /// gives UnresolvedSymbol because the key is present with no value, and FOO gives
        /// NonConstantSymbol because the key is absent.
        /// </summary>
        private static HdlConstResult ResolveMappedSymbol(string name, IReadOnlyDictionary<string, long?> paramValues)
        {
            if (!paramValues.TryGetValue(name, out long? override_))
                return HdlConstResult.Fail(HdlConstFailureReason.NonConstantSymbol, name);
            if (override_ == null)
                return HdlConstResult.Fail(HdlConstFailureReason.UnresolvedSymbol, name);
            return HdlConstResult.Ok(HdlConstValue.FromInt64(override_.Value));
        }

        /// <summary>
        /// Combines two already-evaluated sides. For &amp;&amp; and ||, a successful side whose
        /// truth dominates decides the result whatever the other side holds, failures included.
        /// Otherwise the left failure is returned first, then the right, and the operator is
        /// finally applied.
        /// </summary>
        private static HdlConstResult EvaluateBinary(HdlConstBinaryOp op, HdlConstResult left, HdlConstResult right,
            HdlConstEvalContext context)
        {
            bool isShortCircuit = op == HdlConstBinaryOp.LogicalAnd || op == HdlConstBinaryOp.LogicalOr;
            if (isShortCircuit)
            {
                bool leftDominates = left.Success && Dominates(op, left.Value);
                bool rightDominates = right.Success && Dominates(op, right.Value);
                // Dominance is checked on both sides, so `UNDEFINED && 0` gives 0 just as `0 &&
                // UNDEFINED` does. The result is a 1-bit unsigned value that is not explicitly
                // sized: 0 for && and 1 for ||.
                if (leftDominates || rightDominates)
                {
                    return HdlConstResult.Ok(HdlConstValue.FromBigInteger(
                        op == HdlConstBinaryOp.LogicalAnd ? BigInteger.Zero : BigInteger.One, 1, false, false));
                }
            }
            if (!left.Success)
                return left;
            if (!right.Success)
                return right;
            return HdlConstOperatorSemantics.Binary(op, left.Value, right.Value, context.Limits);
        }

        /// <summary>
        /// For &amp;&amp; a false operand dominates, and for || a true operand does. An operand
        /// whose truth is neither never dominates.
        /// </summary>
        private static bool Dominates(HdlConstBinaryOp op, HdlConstValue value)
        {
            Truth3 truth = HdlConstOperatorSemantics.TruthinessOf(value);
            return op == HdlConstBinaryOp.LogicalAnd ? truth == Truth3.False : truth == Truth3.True;
        }

        /// <summary>
        /// A known condition evaluates only the chosen branch, so `1 ? 5 : UNDEFINED` gives 5. An
        /// unknown condition evaluates both branches, the true branch first, returns the first
        /// failure, and otherwise merges the two values.
        /// </summary>
        private static HdlConstResult EvaluateConditional(HdlConstResult condition,
            System.Func<HdlConstResult> evaluateTrue, System.Func<HdlConstResult> evaluateFalse)
        {
            // A failed condition is returned before either branch is evaluated.
            if (!condition.Success)
                return condition;

            switch (HdlConstOperatorSemantics.TruthinessOf(condition.Value))
            {
                case Truth3.True:
                    return evaluateTrue();
                case Truth3.False:
                    return evaluateFalse();
                default:
                    HdlConstResult trueResult = evaluateTrue();
                    if (!trueResult.Success)
                        return trueResult;
                    HdlConstResult falseResult = evaluateFalse();
                    if (!falseResult.Success)
                        return falseResult;
                    return HdlConstOperatorSemantics.MergeConditional(trueResult.Value, falseResult.Value);
            }
        }

        /// <summary>
        /// A syntax tree's bare identifier, dotted scoped name, or (through parentheses) the
        /// inner of either — `null` for any other expression shape.
        /// </summary>
        private static string? BareNameOf(ExpressionSyntax expr)
        {
            return expr switch
            {
                IdentifierExpressionSyntax id => id.Name,
                ScopedNameSyntax scoped => scoped.FullName,
                ParenthesizedExpressionSyntax paren => BareNameOf(paren.Inner),
                _ => null,
            };
        }

        private static string? BareNameOfAst(HdlExpressionAstNode node)
        {
            // Only a plain identifier counts. Parenthesized and escaped identifiers give null,
            // unlike in the syntax-tree version.
            return node is HdlIdentifierExpressionNode id ? id.Name : null;
        }

        /// <summary>
        /// The numbering a named value's own packed range gives the syntax-tree bit/part-select
        /// operators (a <c>reg [N:M] x;</c> indexes by its declared <c>M</c>/<c>N</c>), falling
        /// back to plain 0-based numbering otherwise.
        /// </summary>
        private static HdlConstSelects.Numbering NumberingOf(ExpressionSyntax target, HdlConstValue value, HdlScope scope)
        {
            // Only a bare name can carry a declared range. Any computed target falls through to
            // 0-based numbering.
            string? name = BareNameOf(target);
            if (name != null)
            {
                // Asks for dimension 1 of the name. Only a packed dimension supplies Low/High, and
                // an unpacked or unknown one falls back to 0-based numbering over the value's
                // width.
                HdlConstDimension? dimension = new HdlConstScopeQueryProvider(scope).TryGetDimension(name, 1);
                if (dimension is { IsPacked: true } d)
                    return new HdlConstSelects.Numbering(d.Low, d.High);
            }
            return HdlConstSelects.Numbering.ZeroBased(value.Width);
        }

        /// <remarks>
        /// The immutable AST carries no declared range, so selects are always 0-based.
        /// </remarks>
        private static HdlConstSelects.Numbering AstNumbering(HdlConstValue value)
        {
            return HdlConstSelects.Numbering.ZeroBased(value.Width);
        }

        /// <summary>
        /// A plain <c>TypeName'(expr)</c> cast: the target type's width and signedness are
        /// looked up through <c>scope</c>.
        /// </summary>
        private static HdlConstResult EvaluateNamedCast(CastExpressionSyntax cast, HdlScope scope, HdlConstEvalContext context,
            IReadOnlyDictionary<string, HdlConstValue>? frameLocals)
        {
            // A null or empty type name fails before any lookup.
            if (string.IsNullOrEmpty(cast.TypeName))
                return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, "cast has no target type");

            var queryProvider = new HdlConstScopeQueryProvider(scope);
            int? width = queryProvider.TryGetTypeWidth(cast.TypeName);
            // The width is required and is looked up before the operand, so an unknown type fails
            // without evaluating the operand.
            if (width == null)
            {
                return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                    $"type cast '{cast.TypeName}' - the target type's width is unknown");
            }

            HdlConstResult operand = EvaluateSyntax(cast.Operand, scope, context, frameLocals);
            if (!operand.Success)
                return operand;

            // An unknown signedness keeps the operand's own signedness. A known one rebuilds the
            // value with the same bits, width and sizing.
            bool? signedness = queryProvider.TryGetTypeSignedness(cast.TypeName);
            HdlConstValue value = signedness == null
                ? operand.Value
                : HdlConstValue.FromBigInteger(operand.Value.Value, operand.Value.Width, signedness.Value,
                    operand.Value.IsExplicitlySized);
            // The final width comes from a size cast to the type's width, which is wrapped as a
            // 64-bit constant.
            return HdlConstOperatorSemantics.SizeCast(HdlConstValue.FromInt64(width.Value), value, context.Limits);
        }

        /// <remarks>
        /// First tries the flattened <c>Name.Member</c> symbol; otherwise evaluates the target
        /// and selects the member's bits using its offset and width from
        /// <see cref="HdlConstScopeQueryProvider.TryGetMemberSlice"/>.
        /// </remarks>
        private static HdlConstResult EvaluateMemberAccess(MemberAccessExpressionSyntax member, HdlScope scope,
            HdlConstEvalContext context, IReadOnlyDictionary<string, HdlConstValue>? frameLocals)
        {
            // A bare target name tried as a flattened dotted symbol requires a scope. Any failure
            // of that lookup is discarded, not only an unresolved name, and evaluation falls back
            // to slicing the target.
            string? targetName = BareNameOf(member.Target);
            if (targetName != null && scope != null)
            {
                HdlConstResult flattened = ResolveScopedSymbol(targetName + "." + member.MemberName, scope, context);
                if (flattened.Success)
                    return flattened;
            }

            // The target is evaluated even when it has no bare name, so its own failure is
            // reported before the "not a named value" failure.
            HdlConstResult target = EvaluateSyntax(member.Target, scope, context, frameLocals);
            if (!target.Success)
                return target;

            if (targetName == null)
                return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct, "member access on an expression that is not a named value");

            (int offset, int width)? slice = new HdlConstScopeQueryProvider(scope).TryGetMemberSlice(targetName, member.MemberName);
            // The member's bit offset and width come from the named target's type layout. An
            // unknown layout fails as unsupported.
            if (slice == null)
            {
                return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                    $"member '{member.MemberName}' - the containing type's layout is unknown");
            }

            // The slice is taken with 0-based numbering, ignoring any declared range of the
            // target. For example, offset 4 and width 3 select msb 6 and lsb 4.
            return HdlConstSelects.PartSelect(target.Value, HdlConstSelects.Numbering.ZeroBased(target.Value.Width),
                HdlConstValue.FromInt64(slice.Value.offset + slice.Value.width - 1), HdlConstValue.FromInt64(slice.Value.offset), context.Limits);
        }
    }
}
