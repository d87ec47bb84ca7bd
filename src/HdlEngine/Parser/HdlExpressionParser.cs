/*
 * Parses one flat token list into a single expression syntax tree and records errors as
 * diagnostics rather than throwing on malformed input. Parse creates a Cursor that owns the
 * position, the depth counters and the diagnostic list for that one call. Control descends from
 * ParseExpression to ParseTernary, then to ParseBinary (precedence climbing driven by
 * HdlOperatorTable), then to ParseUnary, ParsePrimaryWithPostfix and ParsePrimary, with select,
 * cast, brace and assignment-pattern helpers branching off the primary level. The recursive cycles
 * share one depth counter capped at 256, so over-deep input yields a MissingExpressionSyntax and
 * one diagnostic. Recovery keeps parsing after each error, so the returned tree may contain
 * missing nodes.
 */
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.HdlEngine.Parser;

// Tokens -> expression AST (standalone Pratt parser).
// Operator classification comes from HdlOperatorTable.
internal static class HdlExpressionParser
{
    /// <summary>
    /// Both are read once when the type initialises. ParseUnary treats a token as a prefix operator
    /// only if it is in UnaryOps. ParseBinaryCore treats a token as a binary operator only if it
    /// has an entry in BinaryPrecedence.
    /// </summary>
    private static readonly IReadOnlySet<TokenKind> UnaryOps = HdlOperatorTable.UnaryOperators;
    private static readonly IReadOnlyDictionary<TokenKind, int> BinaryPrecedence =
        HdlOperatorTable.BinaryPrecedence;

    /// <summary>
    /// Parses one expression from the start of the list. The anchor only supplies the position of
    /// the synthetic end token when the list is empty. A budget can be passed in so that one
    /// diagnostic cap covers several calls; when it is null, the Cursor creates a fresh budget
    /// sized by HdlAnalysisLimits.MaxDiagnosticsPerAnalysis.
    /// </summary>
    public static HdlExpressionParseResult Parse(
        IReadOnlyList<Token> tokens,
        HdlLanguageMode language,
        HdlExpressionParseContext context,
        HdlExpressionParseAnchor anchor,
        CancellationToken cancellationToken = default,
        HdlDiagnosticBudget? budget = null)
    {
        Cursor c = new(tokens, language, anchor, context, cancellationToken, budget);
        ExpressionSyntax expr = c.ParseExpression();
        // The whole list must form one expression. Leftover tokens get one diagnostic at the first
        // of them and are otherwise ignored. That diagnostic is marked Recovery when earlier
        // diagnostics exist and Direct when it is the first problem found.
        if (c.Pos < tokens.Count)
        {
            Token extra = tokens[c.Pos];
            c.Error(ParseDiagnosticId.TrailingTokensAfterExpression, $"Unexpected '{extra.Text}' after expression.",
                extra.Line, extra.Column, extra.Text,
                c.Diagnostics.Count > 0 ? HdlDiagnosticOrigin.Recovery : HdlDiagnosticOrigin.Direct);
        }
        // The tree is returned even when errors were recorded, so callers get partial results plus
        // the diagnostics that the budget accepted.
        return new HdlExpressionParseResult(expr, c.Diagnostics);
    }

    // HdlOperatorTable is the single operator-classification source.
    private static bool IsRightAssociative(TokenKind op) => HdlOperatorTable.IsRightAssociative(op);

    // ------------------------------------------------------------------ internal token cursor

    private sealed class Cursor
    {
        /// <summary>
        /// Each Parse call gets its own Cursor holding all mutable state: position, depth counters,
        /// diagnostics and language mode. The static parser therefore keeps nothing between calls
        /// except the read-only keyword and operator sets.
        /// </summary>
        private readonly IReadOnlyList<Token> _tokens;
        private readonly HdlLanguageMode _language;
        /// <summary>
        /// A synthetic end token that Current and PeekNext return once the position runs past the
        /// list, so lookahead never indexes out of range and every check past the end sees
        /// EndOfFile.
        /// </summary>
        private readonly Token _eof;
        private readonly CancellationToken _cancellationToken;
        private readonly HdlExpressionParseContext _context;
        private readonly HdlDiagnosticBudget _budget;
        /// <summary>
        /// Counts the guarded recursive frames that are active; each guard increments it on entry
        /// and restores it in a finally block, so exceptions such as cancellation leave it
        /// balanced.
        /// </summary>
        private int _depth;
        /// <summary>
        /// Ensures the depth-limit diagnostic is recorded at most once per Cursor, even though
        /// every later guarded call made at the limit still returns a missing node.
        /// </summary>
        private bool _depthReported;
        // Nesting level of aggregate assignment-pattern braces, bounded like expression depth.
        private int _assignmentPatternDepth;
        /// <summary>
        /// Checked at each pattern's opening brace. With 32 patterns already open, a 33rd is
        /// skipped to its end rather than parsed, which happens before the shared 256 depth cap is
        /// reached.
        /// </summary>
        private const int MaxAssignmentPatternDepth = 32;
        // Open {...} sets of an `inside` expression. The value-range operand form is legal only
        // inside one; outside an `inside` set `[a:b]` is an ordinary index.
        private int _insideSetDepth;

        /// <summary>
        /// Index of the next unconsumed token. It ranges from 0 to tokens.Count and never goes
        /// beyond, and Parse compares it with the count to detect trailing tokens.
        /// </summary>
        public int Pos { get; private set; }
        /// <summary>
        /// Holds only the errors the budget accepted; once the budget refuses, further errors are
        /// dropped.
        /// </summary>
        public List<ParseDiagnostic> Diagnostics { get; } = new();

        /// <summary>
        /// Gates the two constraint-only forms handled here: the local:: prefix and the with (...)
        /// clause after a method call.
        /// </summary>
        private bool InConstraint => _context == HdlExpressionParseContext.Constraint;

        // [lo:hi] is legal as an operand inside an `inside` set, and in a covergroup bins point
        // list where the ranges are genuinely written unbracketed (`bins x = {[1:10]}`).
        private bool AllowsValueRanges =>
            _insideSetDepth > 0
            || _context is HdlExpressionParseContext.CoverpointOption
                        or HdlExpressionParseContext.BinsRange;

        public Cursor(
            IReadOnlyList<Token> tokens,
            HdlLanguageMode language,
            HdlExpressionParseAnchor anchor,
            HdlExpressionParseContext context = HdlExpressionParseContext.Normal,
            CancellationToken cancellationToken = default,
            HdlDiagnosticBudget? budget = null)
        {
            // A budget passed in by the caller is used as is, so diagnostics recorded here also
            // count against other users of the same budget.
            _budget = budget ?? new HdlDiagnosticBudget(HdlAnalysisLimits.MaxDiagnosticsPerAnalysis);
            _tokens = tokens;
            _language = language;
            _context = context;
            Pos = 0;
            Token last = new();
            if (tokens.Count > 0)
            {
                last = tokens[tokens.Count - 1];
            }
            // The end token sits at the last real token's line and column rather than after it, so
            // end-of-expression errors point at that token. With no tokens at all, the anchor's
            // position is used instead, e.g. an empty list yields 'Expected an expression, found
            // end of expression' at the anchor.
            int eofLine = tokens.Count > 0 ? last.Line : anchor.Line;
            int eofCol = tokens.Count > 0 ? last.Column : anchor.Column;
            _eof = new Token(TokenKind.EndOfFile, "", eofLine, eofCol, 0, 0);
            _cancellationToken = cancellationToken;
        }

        // ----- lookahead / position helpers -----

        private Token Current => Pos < _tokens.Count ? _tokens[Pos] : _eof;

        /// <summary>
        /// One-token lookahead used for the two-token decisions in this parser: '*' followed by
        /// ':', a pattern key followed by ':', 'local' followed by '::', and a keyword followed by
        /// an apostrophe.
        /// </summary>
        private Token PeekNext => Pos + 1 < _tokens.Count ? _tokens[Pos + 1] : _eof;

        /// <summary>
        /// True exactly when Current is the synthetic end token.
        /// </summary>
        private bool IsEof => Pos >= _tokens.Count;

        private bool IsKind(TokenKind k) => Current.Kind == k;

        /// <summary>
        /// Matches only tokens the lexer tagged as Keyword, and compares their text ordinally and
        /// case-sensitively, so an identifier spelled the same way never matches.
        /// </summary>
        private bool IsKeyword(string text) =>
            Current.Kind == TokenKind.Keyword && string.Equals(Current.Text, text, StringComparison.Ordinal);

        /// <summary>
        /// Used by ParseValueRange. On a missing ']' it records a diagnostic and consumes nothing,
        /// leaving the token for the enclosing code.
        /// </summary>
        private void ExpectCloseBracket()
        {
            if (!TryConsume(TokenKind.RBracket, out _))
            {
                Error(ParseDiagnosticId.ExpectedCloseBracketInExpression, "Expected ']' to close the range.", Current.Line, Current.Column, Current.Text);
            }
        }

        /// <summary>
        /// Returns the token it stepped over. At the end the position stays at tokens.Count and
        /// _eof is returned, so repeated calls there are harmless.
        /// </summary>
        private Token Advance()
        {
            Token t = Current;
            if (Pos < _tokens.Count) Pos++;
            return t;
        }

        // Returns true and advances iff current token has the given kind; otherwise leaves Pos
        // unchanged and fills `token` with the current (non-matching) token.
        private bool TryConsume(TokenKind kind, out Token token)
        {
            if (IsKind(kind))
            {
                token = Advance();
                return true;
            }
            token = Current;
            return false;
        }

        /// <summary>
        /// This method is public so that Parse can report trailing tokens. When the budget refuses
        /// an error, the error is dropped silently and parsing continues unchanged; nothing is
        /// thrown.
        /// </summary>
        public void Error(string id, string message, int line, int col, string? tok = null,
            HdlDiagnosticOrigin origin = HdlDiagnosticOrigin.Direct)
        {
            if (!_budget.TryRecord()) { return; }
            Diagnostics.Add(new ParseDiagnostic(id, ParseSeverity.Error, message, line, col, tok,
                origin: origin));
        }

        // ------------------------------------------------------------------ recursion guard

        // Shared recursion bound for the recursive descent cycles (expression, binary, unary and
        // brace parsing); parentheses are not separate tree levels.
        private const int MaxDepth = 256;

        /// <summary>
        /// Callers check this before incrementing _depth, so it returns true once 256 guarded
        /// frames are active. Each nested parenthesis passes through at least ParseExpression and
        /// ParseBinary, costing two units, so about 128 nested parentheses reach the limit.
        /// </summary>
        private bool AtRecursionLimit()
        {
            if (_depth < MaxDepth)
            {
                return false;
            }
            if (!_depthReported)
            {
                _depthReported = true;
                Error(ParseDiagnosticId.RecursionLimitExceeded,
                    $"Expression nesting exceeds the supported depth of {MaxDepth}. Parsing of this expression stopped.",
                    Current.Line, Current.Column, IsEof ? "" : Current.Text);
            }
            return true;
        }

        // ------------------------------------------------------------------ Pratt parser

        // A throttled CancellationToken poll in the binary operator loop bounds how long a
        // pathological expression can compute for.
        private const int PollInterval = 0x100;

        /// <summary>
        /// Entry point for a full expression, including the conditional operator. It is used
        /// wherever a full expression is allowed: parentheses, arguments, selects, brace items,
        /// pattern entries and both branches of a conditional.
        /// </summary>
        public ExpressionSyntax ParseExpression()
        {
            if (AtRecursionLimit())
            {
                return new MissingExpressionSyntax(Current.Line, Current.Column);
            }
            _depth++;
            try
            {
                return ParseTernary();
            }
            finally
            {
                _depth--;
            }
        }

        private ExpressionSyntax ParseTernary()
        {
            // The condition is parsed with minPrec 1, so every binary operator binds before '?'.
            // Both branches go back through ParseExpression, so a ? b : c ? d : e nests to the
            // right inside the false branch.
            ExpressionSyntax cond = ParseBinary(minPrec: 1);
            if (!IsKind(TokenKind.Question))
            {
                return cond;
            }
            Advance(); // ?
            ExpressionSyntax whenTrue = ParseExpression();
            // A missing ':' is reported, but the false branch is still parsed from the current
            // token. For example, a ? b c gives Conditional(a, b, c) with one diagnostic.
            if (!TryConsume(TokenKind.Colon, out _))
            {
                Error(ParseDiagnosticId.ExpectedColonInConditional, "Expected ':' in conditional expression.",
                    Current.Line, Current.Column, Current.Text);
            }
            ExpressionSyntax whenFalse = ParseExpression();
            // The conditional node takes the position of its condition, not of the '?'.
            return new ConditionalExpressionSyntax(cond, whenTrue, whenFalse, cond.Line, cond.Column);
        }

        /// <summary>
        /// The depth-guarded wrapper around the operator loop. Every right operand is parsed
        /// through here, so long binary chains also count toward the shared depth.
        /// </summary>
        private ExpressionSyntax ParseBinary(int minPrec)
        {
            if (AtRecursionLimit())
            {
                return new MissingExpressionSyntax(Current.Line, Current.Column);
            }
            _depth++;
            try
            {
                return ParseBinaryCore(minPrec);
            }
            finally
            {
                _depth--;
            }
        }

        private ExpressionSyntax ParseBinaryCore(int minPrec)
        {
            // Precedence climbing: start from one unary operand, then keep absorbing operators
            // whose precedence is at least minPrec. Each operator's right side is parsed by a
            // recursive call with a raised minimum.
            ExpressionSyntax lhs = ParseUnary();
            int poll = 0;
            while (true)
            {
                // The mask checks cancellation on every 256th pass of this loop instead of every
                // pass.
                if ((++poll & (PollInterval - 1)) == 0) { _cancellationToken.ThrowIfCancellationRequested(); }
                // The loop stops at the first token that is not a binary operator or that binds
                // more loosely than minPrec, leaving that token for an outer call or for
                // ParseTernary.
                if (!BinaryPrecedence.TryGetValue(Current.Kind, out int prec) || prec < minPrec) break;
                // '*' followed by ':' is the mistyped '*:' select direction, not a multiplication
                if (Current.Kind == TokenKind.Star && PeekNext.Kind == TokenKind.Colon) break;
                Token op = Advance();
                // For an operator of precedence p, a left-associative operator parses its right
                // side with minPrec p+1. In a - b - c the inner call therefore stops at the second
                // '-', and this loop builds (a - b) - c. A right-associative operator passes p, so
                // the inner call takes the second operator itself and the result nests as a op (b
                // op c).
                int nextMin = IsRightAssociative(op.Kind) ? prec : prec + 1;
                ExpressionSyntax rhs = ParseBinary(nextMin);
                // The binary node takes the position where its left operand starts.
                lhs = new BinaryExpressionSyntax(lhs, op.Kind, op.Text, rhs, lhs.Line, lhs.Column);
            }
            return lhs;
        }

        private ExpressionSyntax ParseUnary()
        {
            Token t = Current;
            // A prefix operator takes only another unary-level operand. Binary operators therefore
            // apply after it, as in -a + b → (-a) + b, while postfix selects bind first, as in
            // -a[0] → -(a[0]).
            if (UnaryOps.Contains(t.Kind))
            {
                // Unary operators recurse (ParseUnary -> ParseUnary) without passing through the
                // ParseBinary/ParseExpression guards, so a long chain of unary operators is bounded here too.
                if (AtRecursionLimit())
                {
                    Token cur = Current;
                    return new MissingExpressionSyntax(cur.Line, cur.Column);
                }
                _depth++;
                try
                {
                    Advance();
                    ExpressionSyntax operand = ParseUnary();
                    // The unary node takes the position of the operator token.
                    return new UnaryExpressionSyntax(t.Kind, t.Text, operand, t.Line, t.Column);
                }
                finally
                {
                    _depth--;
                }
            }
            return ParsePrimaryWithPostfix();
        }

        private ExpressionSyntax ParsePrimaryWithPostfix()
        {
            // Each loop pass consumes the '[' or '.' it tested, so the chain always makes
            // progress. a[1].b builds MemberAccess(BitSelect(a, 1), b).
            ExpressionSyntax primary = ParsePrimary();
            // Forward postfix chaining: a[1:2].x[3], b[0][1].
            while (IsKind(TokenKind.LBracket) || IsKind(TokenKind.Dot))
            {
                primary = IsKind(TokenKind.LBracket)
                    ? ParseOneSelect(primary)
                    : ParseOneMemberAccess(primary);
            }
            // `expr inside {set}` - a membership test applied to the operand parsed just above
            // (identifier/index/member chain).
            if (IsKeyword("inside"))
            {
                // At most one inside tail is applied, and it is applied before unary and binary
                // operators see the operand. So !x inside {1} parses as !(x inside {1}), and a + b
                // inside {1} parses as a + (b inside {1}).
                primary = ParseInsideTail(primary);
            }
            return primary;
        }

        // Requires the current token to be the `inside` keyword: consumes it and the mandatory
        // {...} set.
        private ExpressionSyntax ParseInsideTail(ExpressionSyntax operand)
        {
            // The node is built before the set is read, so every exit path, including error exits,
            // returns an InsideExpressionSyntax for the operand.
            Token inside = Advance();
            List<ExpressionSyntax> items = new();
            InsideExpressionSyntax node =
                new(operand, items, operand.Line, operand.Column);

            // Without a '{' the 'inside' keyword stays consumed and the current token is left for
            // the enclosing code.
            if (!IsKind(TokenKind.LBrace))
            {
                Error(ParseDiagnosticId.MalformedInsideSet, "Expected '{' to start the 'inside' set.",
                    Current.Line, Current.Column, Current.Text);
                return node;
            }
            Token openSet = Advance();
            node.OpenBraceLine = openSet.Line;
            node.OpenBraceColumn = openSet.Column;
            // x inside {} is accepted with no items and no diagnostic.
            if (TryConsume(TokenKind.RBrace, out _))
            {
                return node;
            }
            // Raising this counter makes AllowsValueRanges true for the items, so [1:5] in the set
            // reaches ParseValueRange. The finally block restores it on the early break and on
            // exceptions.
            _insideSetDepth++;
            try
            {
                do
                {
                    int itemStart = Pos;
                    items.Add(ParseExpression());
                    // Stall guard. If an item consumed nothing, ParsePrimary has already reported
                    // the token. This adds a set-specific diagnostic and stops, so the loop cannot
                    // spin on the same token.
                    if (Pos == itemStart)
                    {
                        Error(ParseDiagnosticId.MalformedInsideSet, $"Unexpected '{Current.Text}' in the 'inside' set.",
                            Current.Line, Current.Column, Current.Text);
                        break;
                    }
                }
                while (TryConsume(TokenKind.Comma, out _));
                // Unlike the other errors here, the unclosed-set error is anchored at the 'inside'
                // keyword rather than at the current token.
                if (!TryConsume(TokenKind.RBrace, out _))
                {
                    Error(ParseDiagnosticId.MalformedInsideSet, "Expected '}' to close the 'inside' set.",
                        inside.Line, inside.Column, inside.Text);
                }
                return node;
            }
            finally
            {
                _insideSetDepth--;
            }
        }

        // `[lo:hi]` as a single value-range operand - legal only where value ranges are allowed;
        // a bracketed range anywhere else is an index.
        private ExpressionSyntax ParseValueRange()
        {
            // The range node takes the position of '['. For example, [1:10] becomes ValueRange(1,
            // 10).
            Token open = Advance(); // [
            ExpressionSyntax lower = ParseExpression();
            // If no ':' follows, the single bound fills both ends: [5] becomes ValueRange(5, 5)
            // with one diagnostic, and the ']' is still expected.
            if (!TryConsume(TokenKind.Colon, out _))
            {
                Error(ParseDiagnosticId.MalformedValueRange, "Expected ':' between the bounds of a value range.",
                    Current.Line, Current.Column, Current.Text);
                ExpectCloseBracket();
                return new ValueRangeExpressionSyntax(lower, lower, open.Line, open.Column);
            }
            ExpressionSyntax upper = ParseExpression();
            ExpectCloseBracket();
            return new ValueRangeExpressionSyntax(lower, upper, open.Line, open.Column);
        }

        /// <summary>
        /// Called from the postfix loop with the current token on '.'. Keywords, identifiers and
        /// escaped identifiers are all accepted as member names.
        /// </summary>
        private ExpressionSyntax ParseOneMemberAccess(ExpressionSyntax target)
        {
            Advance(); // .
            if (!IsKind(TokenKind.Keyword) && !IsKind(TokenKind.Identifier)
                && !IsKind(TokenKind.EscapedIdentifier))
            {
                Error(ParseDiagnosticId.ExpectedExpressionOperand, "Expected a member name after '.'.",
                    Current.Line, Current.Column, Current.Text);
                // The '.' stays consumed and the target is returned unchanged, so the postfix loop
                // continues from the unexpected token.
                return target;
            }
            Token member = Advance();
            // A '(' right after the member name turns the access into a method call. The call node
            // takes the target's position, not the member's.
            if (IsKind(TokenKind.LParen))
            {
                List<ExpressionSyntax> args = ParseArgumentList();
                MethodCallExpressionSyntax call = new(target, member.Text, args, target.Line, target.Column);
                TryAttachWithClause(call);
                return call;
            }
            return new MemberAccessExpressionSyntax(target, member.Text, target.Line, target.Column);
        }

        // A constraint-tier array method carries a `with (expr)` clause. Attached only in
        // Constraint context and only directly after a method call.
        private void TryAttachWithClause(MethodCallExpressionSyntax call)
        {
            // Outside a constraint, or when no 'with' follows, nothing is consumed and the call is
            // left as it is.
            if (!InConstraint || !IsKeyword("with")) return;
            Token with = Advance();
            call.WithLine = with.Line;
            call.WithColumn = with.Column;
            if (!IsKind(TokenKind.LParen))
            {
                Error(ParseDiagnosticId.MalformedConstraintWithClause, "Expected '(' after 'with' in an array method clause.",
                    Current.Line, Current.Column, Current.Text);
                return;
            }
            Advance(); // (
            // A lone identifier body (`with (item)`) also names the iterator; the body is still
            // parsed as the clause expression.
            if (IsKind(TokenKind.Identifier) && PeekNext.Kind == TokenKind.RParen)
            {
                // The iterator is recorded only for the exact form identifier followed by ')'. In
                // that case the same identifier is still parsed below as the whole
                // with-expression.
                call.WithIterator = Current.Text;
            }
            call.WithExpression = ParseExpression();
            if (!TryConsume(TokenKind.RParen, out _))
            {
                Error(ParseDiagnosticId.MalformedConstraintWithClause, "Expected ')' to close the 'with' clause.",
                    Current.Line, Current.Column, Current.Text);
            }
        }

        /// <summary>
        /// Argument list for method calls. The current token must be '(' on entry, and an immediate
        /// ')' yields an empty list.
        /// </summary>
        private List<ExpressionSyntax> ParseArgumentList()
        {
            List<ExpressionSyntax> args = new();
            Advance(); // (
            if (TryConsume(TokenKind.RParen, out _))
            {
                return args;
            }
            // Each comma is followed by another ParseExpression call, and the loop ends at the
            // first argument not followed by a comma.
            do
            {
                args.Add(ParseExpression());
            }
            while (TryConsume(TokenKind.Comma, out _));

            if (!TryConsume(TokenKind.RParen, out _))
            {
                Error(ParseDiagnosticId.ExpectedCloseParenInExpression, "Expected ')' to close the argument list.",
                    Current.Line, Current.Column, Current.Text);
            }
            return args;
        }

        // One `[` ... `]` select, called repeatedly so a[1][2] and a[1:2][0] work: [idx] bit select,
        // ranges [msb:lsb], and indexed part selects [idx+:w], [idx-:w].
        private ExpressionSyntax ParseOneSelect(ExpressionSyntax target)
        {
            // On a missing `]` a diagnostic is recorded and parsing continues.
            void ExpectRBracket()
            {
                if (!TryConsume(TokenKind.RBracket, out _))
                {
                    Error(ParseDiagnosticId.ExpectedCloseBracketInExpression, "Expected ']' to close select.",
                        Current.Line, Current.Column, Current.Text);
                }
            }

            // ParseBinaryCore stops before '*' followed by ':', so a[i*:4] arrives at the checks
            // below with first = i and the current token on '*'.
            Advance(); // [
            ExpressionSyntax first = ParseExpression();

            // Range: [msb:lsb]
            if (TryConsume(TokenKind.Colon, out _))
            {
                // A ':' left over after the first expression makes a range: a[7:0] becomes
                // PartSelect(a, 7, 0).
                ExpressionSyntax low = ParseExpression();
                ExpectRBracket();
                return new PartSelectExpressionSyntax(target, first, low, target.Line, target.Column);
            }

            // Indexed descriptors: [idx +: w] or [idx -: w]
            if (TryConsume(TokenKind.PlusColon, out _))
            {
                // a[i+:8] becomes IndexedPartSelect(a, i, 8); the boolean argument is true for
                // '+:' and false for '-:' below.
                ExpressionSyntax width = ParseExpression();
                ExpectRBracket();
                return new IndexedPartSelectExpressionSyntax(target, first, width, true, target.Line, target.Column);
            }
            if (TryConsume(TokenKind.MinusColon, out _))
            {
                ExpressionSyntax width = ParseExpression();
                ExpectRBracket();
                return new IndexedPartSelectExpressionSyntax(target, first, width, false, target.Line, target.Column);
            }

            // '*:' is not a valid indexed part-select direction (the plausible typo of `+:`)
            if (IsKind(TokenKind.Star) && PeekNext.Kind == TokenKind.Colon)
            {
                Token bad = Current;
                Error(ParseDiagnosticId.InvalidIndexedPartSelectDirection,
                    "Invalid indexed part-select direction '*:' - expected '+:' or '-:'.",
                    bad.Line, bad.Column, "*:");
                // Both tokens are consumed and the select is then built as if '+:' had been
                // written, so the tree keeps the width expression.
                Advance(); // consume '*'
                Advance(); // consume ':'
                ExpressionSyntax width = ParseExpression();
                ExpectRBracket();
                return new IndexedPartSelectExpressionSyntax(target, first, width, true,
                    target.Line, target.Column);
            }

            // With no range or part-select marker, the select is a plain bit select, e.g. a[3]; a
            // missing ']' is reported but the node is still returned.
            ExpectRBracket();
            return new BitSelectExpressionSyntax(target, first, target.Line, target.Column);
        }

        private ExpressionSyntax ParsePrimary()
        {
            // Dispatch on the current token kind. Successful paths consume at least one token. The
            // fallback error at the end consumes nothing, and a brace expression at the depth
            // limit also returns a missing node without consuming.
            switch (Current.Kind)
            {
                case TokenKind.Identifier:
                case TokenKind.EscapedIdentifier:
                {
                    Token id = Advance();
                    // pkg::a::b is joined into the single name "pkg::a::b". The chain continues
                    // only while '::' is followed by a plain Identifier.
                    if (IsKind(TokenKind.ColonColon) && PeekNext.Kind == TokenKind.Identifier)
                    {
                        string qualified = id.Text;
                        while (IsKind(TokenKind.ColonColon) && PeekNext.Kind == TokenKind.Identifier)
                        {
                            Advance(); // ::
                            qualified = $"{qualified}::{Advance().Text}";
                        }
                        // In Verilog mode the scoped name is reported as a SystemVerilog
                        // construct, but the node is still built normally.
                        if (_language == HdlLanguageMode.Verilog)
                        {
                            ErrorSvOnly(qualified, "a package- or class-scoped reference", id.Line, id.Column);
                        }
                        if (IsKind(TokenKind.Apostrophe))
                        {
                            return ParseCastTail(null, qualified, null, id.Line, id.Column);
                        }
                        if (IsKind(TokenKind.LParen))
                        {
                            return ParseCallArgs(qualified, isSystemCall: false, id.Line, id.Column);
                        }
                        // Qualified names are always marked as not escaped, even when the first
                        // segment was an escaped identifier.
                        return new IdentifierExpressionSyntax(qualified, false, id.Line, id.Column);
                    }
                    // Type'(...) cast with a type/struct name.
                    if (IsKind(TokenKind.Apostrophe))
                    {
                        return ParseCastTail(null, id.Text, null, id.Line, id.Column);
                    }
                    if (IsKind(TokenKind.LParen))
                    {
                        // function_call(args)
                        return ParseCallArgs(id.Text, isSystemCall: false, id.Line, id.Column);
                    }
                    // The escaped flag comes straight from the token kind.
                    return new IdentifierExpressionSyntax(
                        id.Text, id.Kind == TokenKind.EscapedIdentifier, id.Line, id.Column);
                }

                // A system task with '(' is parsed as a call with arguments. Without '(', as in
                // $time, it becomes a call with an empty argument list.
                case TokenKind.SystemTask:
                {
                    Token sys = Advance();
                    if (IsKind(TokenKind.LParen))
                    {
                        return ParseCallArgs(sys.Text, isSystemCall: true, sys.Line, sys.Column);
                    }
                    return new CallExpressionSyntax(
                        sys.Text, new List<ExpressionSyntax>(), isSystemCall: true, sys.Line, sys.Column);
                }

                case TokenKind.Keyword:
                {
                    // 'local::name' - the constraint-local scope prefix, recognised only in constraints.
                    if (InConstraint && Current.Text == "local" && PeekNext.Kind == TokenKind.ColonColon)
                    {
                        Token localKw = Advance();
                        Advance(); // ::
                        if (!IsKind(TokenKind.Identifier))
                        {
                            Error(ParseDiagnosticId.MalformedLocalScopeReference, "Expected a name after 'local::'.",
                                Current.Line, Current.Column, Current.Text);
                            // Both 'local' and '::' have already been consumed, so the missing
                            // node still leaves the parser past them.
                            return new MissingExpressionSyntax(localKw.Line, localKw.Column);
                        }
                        Token localName = Advance();
                        return new ScopedNameSyntax(new List<string> { "local" }, localName.Text,
                            localKw.Line, localKw.Column);
                    }
                    // signed'(x) / unsigned'(x) - an apostrophe cast with signing keyword.
                    // Only `signed`/`unsigned` may be the keyword; `byte`/`int` etc. are type keywords handled below.
                    string kwText = Current.Text;
                    // signed or unsigned without a following apostrophe fall through the remaining
                    // keyword checks, none of which match them, and end at the error fallback.
                    if (kwText == "signed" || kwText == "unsigned")
                    {
                        if (PeekNext.Kind == TokenKind.Apostrophe)
                        {
                            Token kw = Advance();
                            return ParseCastTail(null, null, kw.Text, kw.Line, kw.Column);
                        }
                    }
                    // Type lookahead: if current keyword is a type keyword followed by ', it is a cast expression.
                    if (CastableTypeKeywords.Contains(Current.Text))
                    {
                        // A castable type keyword counts as a cast only when an apostrophe comes
                        // right after it; otherwise it falls through to the later checks.
                        if (PeekNext.Kind == TokenKind.Apostrophe)
                        {
                            Token kw = Advance();
                            return ParseCastTail(null, kw.Text, null, kw.Line, kw.Column);
                        }
                    }
                    // The argument list of new is optional: a bare new yields a NewExpression with
                    // no arguments.
                    if (Current.Text == "new")
                    {
                        Token newTok = Advance();
                        List<ExpressionSyntax> args = new();
                        if (IsKind(TokenKind.LParen))
                        {
                            Advance();
                            // An immediate ')' or the end of input leaves the argument list empty.
                            if (!IsKind(TokenKind.RParen) && !IsEof)
                            {
                                args.Add(ParseExpression());
                                while (IsKind(TokenKind.Comma))
                                {
                                    int before = Pos;
                                    Advance();
                                    // A trailing comma before ')' ends the list quietly, so
                                    // new(a,) gives one argument and no diagnostic.
                                    if (IsKind(TokenKind.RParen)) break;
                                    args.Add(ParseExpression());
                                    // If an argument consumed nothing, one token is skipped so
                                    // this loop always advances.
                                    if (Pos == before) Advance();
                                }
                            }
                            if (!TryConsume(TokenKind.RParen, out _))
                            {
                                Error(ParseDiagnosticId.MalformedFunctionCallArguments, "Expected ')' after 'new' constructor arguments.",
                                    Current.Line, Current.Column, Current.Text);
                            }
                        }
                        return new NewExpressionSyntax(args, newTok.Line, newTok.Column);
                    }
                    if (Current.Text == "null")
                    {
                        // The null keyword token itself becomes the literal.
                        return new LiteralExpressionSyntax(Advance());
                    }
                    if (Current.Text == "this")
                    {
                        Token th = Advance();
                        return new ThisExpressionSyntax(th.Line, th.Column);
                    }
                    if (Current.Text == "super")
                    {
                        Token sp = Advance();
                        return new SuperExpressionSyntax(sp.Line, sp.Column);
                    }
                    // Any other keyword, or a matching keyword without its required follow-up
                    // token, drops to the error fallback below.
                    break;
                }

                case TokenKind.IntegerLiteral:
                {
                    Token num = Advance();
                    LiteralExpressionSyntax lit = new(num);
                    // sized literal cast: 8'd127
                    if (IsKind(TokenKind.Apostrophe))
                    {
                        // The literal becomes the cast size, e.g. 8'(x) gives Cast(size 8, x); an
                        // apostrophe followed by '{' becomes an assignment pattern instead.
                        return ParseCastTail(lit, null, null, num.Line, num.Column);
                    }
                    return lit;
                }

                case TokenKind.BasedIntegerLiteral:
                case TokenKind.RealLiteral:
                case TokenKind.TimeLiteral:
                case TokenKind.StringLiteral:
                case TokenKind.TripleQuotedString:
                {
                    // These kinds become literals directly. A BasedIntegerLiteral never starts a
                    // cast here, because only IntegerLiteral checks for a following apostrophe.
                    return new LiteralExpressionSyntax(Advance());
                }

                case TokenKind.LParen:
                {
                    Token open = Advance();
                    ExpressionSyntax inner = ParseExpression();
                    if (!TryConsume(TokenKind.RParen, out _))
                    {
                        Error(ParseDiagnosticId.ExpectedCloseParenInExpression, "Expected ')' to close parenthesized expression.",
                            Current.Line, Current.Column, Current.Text);
                    }
                    // The parentheses are kept as their own node, positioned at '('.
                    return new ParenthesizedExpressionSyntax(inner, open.Line, open.Column);
                }

                case TokenKind.LBrace:
                {
                    return ParseBraceExpr();
                }

                // A standalone `[lo:hi]` value-range operand, only where value ranges are allowed.
                case TokenKind.LBracket:
                {
                    // Outside an inside set or the covergroup contexts, a leading '[' is not an
                    // operand and reaches the error fallback.
                    if (!AllowsValueRanges) break;
                    return ParseValueRange();
                }

                case TokenKind.Apostrophe:
                {
                    // A leading-apostrophe assignment pattern `'{...}` (e.g. `limits = '{7'd1, ...};`).
                    if (PeekNext.Kind != TokenKind.LBrace) break;
                    Token apos = Advance();
                    return ParseAssignmentPatternBody(null, apos.Line, apos.Column);
                }

                // Directives and closing brackets have no operand form, so they share the fallback
                // below.
                case TokenKind.CompilerDirective:
                    break;

                case TokenKind.RParen:
                case TokenKind.RBracket:
                    break; // handled generically below
            }

            // The fallback records one diagnostic, consumes nothing and returns a missing node at
            // the current token. Loops that call into this path need their own progress checks,
            // such as those in the inside set and the argument lists.
            string cur = IsEof ? "end of expression" : $"'{Current.Text}'";
            Error(ParseDiagnosticId.ExpectedExpressionOperand, $"Expected an expression, found {cur}.", Current.Line, Current.Column,
                IsEof ? "" : Current.Text);
            Token p = Current;
            return new MissingExpressionSyntax(p.Line, p.Column);
        }

        // Records a SystemVerilog-only construct used while parsing plain Verilog.
        private void ErrorSvOnly(string constructText, string displayName, int line, int column) =>
            Error(
                ParseDiagnosticId.SystemVerilogConstructInVerilog,
                HdlLanguageFeaturePolicy.BuildMessage(constructText, displayName),
                line, column, constructText);

        // Parsed when an apostrophe cast is detected. typeName is non-null for Type'(expr),
        // signingKeyword is non-null for signed'/unsigned'(expr), or both are null for sized
        // literal cast such as 8'd127.
        private ExpressionSyntax ParseCastTail(ExpressionSyntax? sizeExpr, string? typeName, string? signingKeyword, int line, int column)
        {
            // On entry the current token is the apostrophe. In Verilog mode the reported construct
            // text is built from whichever of the three cast forms is present, for example
            // signed'(...), int'(...) or size'(...).
            if (_language == HdlLanguageMode.Verilog)
            {
                string site = signingKeyword != null ? $"{signingKeyword}'(...)"
                    : (typeName != null ? $"{typeName}'(...)" : "size'(...)");
                ErrorSvOnly(site, "an apostrophe cast expression", line, column);
            }
            // Check for assignment-pattern body: Type'{...}
            if (PeekNext.Kind == TokenKind.LBrace)
            {
                // Only the apostrophe is consumed here; ParseAssignmentPatternBody expects the
                // current token to be '{'.
                Advance(); // consume '
                return ParseAssignmentPatternBody(typeName, line, column);
            }

            Advance(); // consume apostrophe
            Token lp;
            // With no '(' after the apostrophe, the apostrophe stays consumed and the cast is
            // returned with a missing inner expression at the current token.
            if (!TryConsume(TokenKind.LParen, out lp))
            {
                Error(ParseDiagnosticId.ExpectedOpenParenInCast, "Expected '(' after cast type/size - e.g. 8'(expr), signed'(expr), my_type'(expr).",
                    Current.Line, Current.Column, Current.Text);
                return new CastExpressionSyntax(sizeExpr, typeName, signingKeyword, new MissingExpressionSyntax(Current.Line, Current.Column), line, column);
            }

            ExpressionSyntax inner = ParseExpression();
            if (!TryConsume(TokenKind.RParen, out _))
            {
                Error(ParseDiagnosticId.ExpectedCloseParenInExpression, "Expected ')' to close cast.", Current.Line, Current.Column, Current.Text);
            }
            return new CastExpressionSyntax(sizeExpr, typeName, signingKeyword, inner, line, column);
        }

        // Parsed when '{' follows an apostrophe (Type'{...} or '{...}); the current token is '{'.
        // Parses positional/keyed/default assignment-pattern entries.
        private ExpressionSyntax ParseAssignmentPatternBody(string? typeName, int line, int column)
        {
            // The Verilog-mode report comes first, but the pattern is still parsed in full.
            if (_language == HdlLanguageMode.Verilog)
            {
                ErrorSvOnly("'{...}", "an assignment pattern", line, column);
            }
            AssignmentPatternExpressionSyntax pattern = new(typeName, line, column);
            Advance(); // consume {

            // The limit is checked after '{' has been consumed, so SkipToPatternEnd starts from
            // depth 1. The counter has not been raised yet, so no finally block is needed on this
            // path.
            if (_assignmentPatternDepth >= MaxAssignmentPatternDepth)
            {
                Error(ParseDiagnosticId.MalformedAssignmentPattern, "Assignment patterns are nested more than " + MaxAssignmentPatternDepth + " deep; "
                    + "the rest of this pattern was not analyzed.",
                    line, column, "'{");
                SkipToPatternEnd();
                return pattern;
            }

            // An empty `Type'{}` yields a pattern with no entries.
            if (IsKind(TokenKind.RBrace))
            {
                // The closing brace of an empty pattern is consumed here, so the check after the
                // loop is skipped.
                Advance(); // consume }
                return pattern;
            }

            // Raised only for patterns whose body is actually parsed. The finally block below
            // lowers it on every exit from the loop, including the early boundary return.
            _assignmentPatternDepth++;
            bool defaultDiagEmitted = false;
            bool seenDefault = false;
            try
            {
                while (!IsEof)
                {
                    // A boundary keyword reported as closing the pattern is not consumed.
                    // Returning here skips the closing-brace check, so only this one diagnostic is
                    // recorded, anchored at the pattern start.
                    if (IsStrongBoundaryKeyword())
                    {
                        Error(ParseDiagnosticId.MalformedAssignmentPattern, "Expected '}' to close the assignment pattern before '" + Current.Text + "'.",
                            line, column, Current.Text);
                        return pattern;
                    }

                    int entryLine = Current.Line;
                    int entryCol = Current.Column;
                    int entryStart = Pos;
                    (string? key, AssignmentPatternKeyKind kind) = TryReadPatternKey();
                    // Keyed entries take a plain expression. Positional entries may be
                    // replications, so '{2{a,b}, c} gives a Replication entry followed by c.
                    ExpressionSyntax entryExpr = key == null
                        ? ParsePatternEntryValueWithReplication()
                        : ParseExpression();

                    // At most one 'default:' entry is allowed; report the first repeat only.
                    if (kind == AssignmentPatternKeyKind.Default)
                    {
                        // seenDefault is set on every default entry. The diagnostic fires on the
                        // second one and never again, so three default entries still produce one
                        // error.
                        if (seenDefault && !defaultDiagEmitted)
                        {
                            Error(ParseDiagnosticId.DuplicateAssignmentPatternDefault, "An assignment pattern may contain at most one 'default:' entry.",
                                entryLine, entryCol, "default");
                            defaultDiagEmitted = true;
                        }
                        seenDefault = true;
                    }

                    // Every entry is kept, including entries whose value is a missing node.
                    pattern.Entries.Add(new AssignmentPatternEntrySyntax(key, entryExpr, entryLine, entryCol, kind));

                    // Comma separates entries; anything else ends the entry list.
                    if (IsKind(TokenKind.Comma))
                    {
                        Advance();
                    }
                    else if (Pos != entryStart)
                    {
                        break;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            finally
            {
                _assignmentPatternDepth--;
            }

            // Reached after a non-comma token or at the end of input. A missing '}' is reported at
            // the current token.
            if (!TryConsume(TokenKind.RBrace, out _))
            {
                Error(ParseDiagnosticId.MalformedAssignmentPattern, "Expected '}' to close the assignment pattern.",
                    Current.Line, Current.Column, Current.Text);
            }
            return pattern;
        }

        // A positional entry value; a `{` right after it makes the entry a replication `N{a, b}`
        // whose body is read in place.
        private ExpressionSyntax ParsePatternEntryValueWithReplication()
        {
            // The count is parsed as a full expression; the replication form applies only if '{'
            // follows it. For example, 3{x} becomes Replication(3, Concatenation(x)).
            ExpressionSyntax count = ParseExpression();
            if (!IsKind(TokenKind.LBrace))
            {
                return count;
            }
            Token open = Current;
            Advance(); // {
            List<ExpressionSyntax> items = new();
            if (!IsKind(TokenKind.RBrace))
            {
                // Items are comma-separated, and the first item not followed by a comma ends the
                // loop.
                while (!IsEof)
                {
                    items.Add(ParseExpression());
                    if (IsKind(TokenKind.Comma))
                    {
                        Advance();
                    }
                    else
                    {
                        break;
                    }
                }
            }
            // The body is always a concatenation, and an empty N{} gives an empty one with no
            // diagnostic at this point.
            ConcatenationExpressionSyntax body = new(items, open.Line, open.Column);
            if (!TryConsume(TokenKind.RBrace, out _))
            {
                Error(ParseDiagnosticId.MalformedAssignmentPattern, "Expected '}' to close a replicated assignment-pattern entry.",
                    Current.Line, Current.Column, Current.Text);
            }
            return new ReplicationExpressionSyntax(count, body, count.Line, count.Column);
        }

        // Keywords that start or end a design unit or block; an unclosed pattern never runs past them.
        private bool IsStrongBoundaryKeyword()
        {
            // Only keyword tokens can be boundaries. The set covers design-unit openers such as
            // module and class as well as block and unit closers.
            if (Current.Kind != TokenKind.Keyword)
            {
                return false;
            }
            switch (Current.Text)
            {
                case "endmodule":
                case "interface":
                case "endclass":
                case "endpackage":
                case "endprogram":
                case "endchecker":
                case "endinterface":
                case "endfunction":
                case "endgenerate":
                case "endtask":
                case "endcase":
                case "package":
                case "program":
                case "module":
                case "class":
                    return true;
                default:
                    return false;
            }
        }

        // Skips the rest of a pattern body up to its matching '}' or a boundary keyword.
        private void SkipToPatternEnd()
        {
            // Counts nested braces starting from the one already consumed. For '{ {a}, b }' the
            // depth goes 1 → 2 at the inner '{', back to 1 at its '}', and 0 at the final '}',
            // which is consumed. A boundary keyword stops the skip before it, without consuming
            // it.
            int depth = 1; // one open '{' already consumed
            while (!IsEof && depth > 0)
            {
                if (IsStrongBoundaryKeyword()) { return; }
                if (IsKind(TokenKind.LBrace)) { depth++; }
                else if (IsKind(TokenKind.RBrace)) { depth--; }
                Advance();
            }
        }

        /// <summary>
        /// Consumes the key and ':' only when both are present. Otherwise the position is unchanged
        /// and the caller parses the entry positionally from the same token.
        /// </summary>
        private (string? key, AssignmentPatternKeyKind kind) TryReadPatternKey()
        {
            // A key is an identifier, a literal, `default`, or a castable type keyword, followed by ':'.
            bool isIdentKey = Current.Kind is TokenKind.Identifier or TokenKind.EscapedIdentifier;
            bool isIndexKey = Current.Kind is TokenKind.BasedIntegerLiteral or TokenKind.IntegerLiteral;
            bool isDefaultKey = Current.Kind == TokenKind.Keyword && Current.Text == "default";
            bool isCastTypeKeyKeyword = Current.Kind == TokenKind.Keyword && CastableTypeKeywords.Contains(Current.Text);

            if (!(isIdentKey || isIndexKey || isDefaultKey || isCastTypeKeyKeyword))
            {
                return (null, AssignmentPatternKeyKind.Positional);
            }

            if (PeekNext.Kind != TokenKind.Colon)
            {
                return (null, AssignmentPatternKeyKind.Positional);
            }

            string key = Advance().Text; // consume key
            Advance(); // consume ':'
            // The order of checks decides the kind: default: is Default, int: is Type, 0: or a
            // based literal key is Index, and any identifier key is Member.
            AssignmentPatternKeyKind kind = isDefaultKey ? AssignmentPatternKeyKind.Default
                : isCastTypeKeyKeyword ? AssignmentPatternKeyKind.Type
                : isIndexKey ? AssignmentPatternKeyKind.Index
                : AssignmentPatternKeyKind.Member;
            return (key, kind);
        }

        // Shared tail for plain calls name(...) and system tasks $name(...):
        // caller has already consumed the name token; current token is '('.
        private ExpressionSyntax ParseCallArgs(string name, bool isSystemCall, int line, int column)
        {
            // Consumes the '(' that the caller left as the current token.
            Advance(); // (
            List<ExpressionSyntax> args = new();
            if (!IsKind(TokenKind.RParen) && !IsEof)
            {
                args.Add(ParseExpression());
                // comma chaining with progress guard
                while (IsKind(TokenKind.Comma))
                {
                    int before = Pos;
                    Advance();
                    // A comma directly before ')' ends the list quietly: f(a,) gives one argument
                    // and no diagnostic.
                    if (IsKind(TokenKind.RParen)) break;
                    args.Add(ParseExpression());
                    // If an argument consumed nothing, one token is skipped so the comma loop
                    // keeps advancing.
                    if (Pos == before) Advance();
                }
            }
            if (!TryConsume(TokenKind.RParen, out _))
            {
                // The diagnostic id for a missing ')' depends on whether the call is a system call
                // or a plain function call.
                string id = isSystemCall ? ParseDiagnosticId.MalformedSystemFunctionCall : ParseDiagnosticId.MalformedFunctionCallArguments;
                Error(id, $"Expected ')' after arguments to '{name}'.", Current.Line, Current.Column, Current.Text);
            }
            return new CallExpressionSyntax(name, args, isSystemCall, line, column);
        }

        private ExpressionSyntax ParseBraceExpr()
        {
            // Nested braces recurse through here (replication bodies and streaming bodies), so
            // brace nesting counts toward the shared depth limit.
            if (AtRecursionLimit())
            {
                return new MissingExpressionSyntax(Current.Line, Current.Column);
            }
            _depth++;
            try
            {
                return ParseBraceExprCore();
            }
            finally
            {
                _depth--;
            }
        }

        private ExpressionSyntax ParseBraceExprCore()
        {
            // The concatenation, replication and streaming nodes built below take the position of
            // this '{'.
            Token open = Advance(); // {

            // Streaming concatenation {>>{x}} / {<<{x}} / {<<4{a,b}}.
            if (IsKind(TokenKind.ShiftRight) || IsKind(TokenKind.ShiftLeft))
            {
                // Streaming concatenation is reported in Verilog mode but still parsed in full.
                if (_language == HdlLanguageMode.Verilog)
                {
                    ErrorSvOnly(IsKind(TokenKind.ShiftLeft) ? "{<<{...}}" : "{>>{...}}",
                        "a streaming concatenation", open.Line, open.Column);
                }
                return ParseStreamingConcatBody(open);
            }

            // An empty concatenation `{}` is invalid; report it and return an empty concatenation.
            if (IsKind(TokenKind.RBrace))
            {
                // The error is placed at the '}', and the empty node lets the enclosing expression
                // continue normally.
                Error(ParseDiagnosticId.MalformedConcatenationItem, "Empty '{}' is not a valid concatenation.",
                    Current.Line, Current.Column, Current.Text);
                Advance(); // consume }
                return new ConcatenationExpressionSyntax(new List<ExpressionSyntax>(), open.Line, open.Column);
            }

            // The first item is parsed before the code knows whether this is a concatenation or a
            // replication; a '{' right after it means the item was a replication count.
            ExpressionSyntax first = ParseExpression();

            // A first entry that did not parse and stops at '>' or '<' is a mistyped streaming
            // operator: report it, resync to the matching '}', and keep an empty concatenation so the
            // enclosing expression still closes normally.
            if (first is MissingExpressionSyntax
                && (IsKind(TokenKind.GreaterThan) || IsKind(TokenKind.LessThan)))
            {
                // The stray '<' or '>' is consumed before skipping, so the skip starts inside the
                // streaming body and ends after this concatenation's closing '}'.
                Error(ParseDiagnosticId.InvalidStreamingConcatOperator, "'" + Current.Text + "' is not a valid streaming concatenation operator here - did you mean '>>' or '<<'?",
                    Current.Line, Current.Column, Current.Text);
                Advance(); // consume the operator token
                SkipToMatchingCloseBrace();
                return new ConcatenationExpressionSyntax(new List<ExpressionSyntax>(), open.Line, open.Column);
            }

            // Replication: N { value-or-concat } - second '{' follows the count immediately.
            // The body is { expression-list } where a single item may itself be a nested { ... }.
            if (IsKind(TokenKind.LBrace))
            {
                // The inner call consumes its own closing '}'; the outer one is checked next. For
                // {2{a,b}}, the inner call returns Concatenation(a, b), and the result is
                // Replication(2, that concatenation).
                ExpressionSyntax maybeInner = ParseBraceExpr();
                // The replication body is always a concatenation: a non-concatenation inner
                // expression is wrapped into a one-item concatenation.
                ConcatenationExpressionSyntax body = maybeInner is ConcatenationExpressionSyntax asConcat
                    ? asConcat
                    : new ConcatenationExpressionSyntax(
                        new List<ExpressionSyntax> { maybeInner },
                        maybeInner.Line, maybeInner.Column);
                if (!TryConsume(TokenKind.RBrace, out _))
                {
                    Error(ParseDiagnosticId.ExpectedCloseBraceInExpression, "Expected '}' to close replication.",
                        Current.Line, Current.Column, Current.Text);
                }
                // An empty body comes from an inner {} (already reported) or a mistyped streaming
                // operator, so {2{}} gets both the empty-concatenation diagnostic and this one.
                if (body.Items.Count == 0)
                {
                    Error(ParseDiagnosticId.MalformedReplication, "Replication body must not be empty.", open.Line, open.Column);
                }
                return new ReplicationExpressionSyntax(first, body, open.Line, open.Column);
            }

            // Concatenation: { e1, e2, ... } - store the first already-parsed expression.
            List<ExpressionSyntax> items = new() { first };
            // Each loop pass consumes a comma, and the guard skips one more token if the item
            // consumed nothing.
            while (IsKind(TokenKind.Comma))
            {
                int before = Pos;
                Token comma = Advance();
                // A comma right before '}' is reported at the comma, and the loop stops.
                if (IsKind(TokenKind.RBrace))
                {
                    Error(ParseDiagnosticId.MalformedConcatenationItem, "Expected an expression after ',' in concatenation.",
                        comma.Line, comma.Column, comma.Text);
                    break;
                }
                items.Add(ParseExpression());
                if (Pos == before) Advance();
            }
            // Anything other than ',' or '}' after an item means a missing comma.
            if (!IsKind(TokenKind.Comma) && !IsKind(TokenKind.RBrace) && !IsEof)
            {
                // For {a b} this reports 'found b', and the close check below then records a
                // second diagnostic, because 'b' is not '}' either.
                Error(ParseDiagnosticId.MalformedConcatenationItem, $"Expected ',' or '}}', found '{Current.Text}'.",
                    Current.Line, Current.Column, Current.Text);
            }

            if (!TryConsume(TokenKind.RBrace, out _))
            {
                Error(ParseDiagnosticId.ExpectedCloseBraceInExpression, "Expected '}' to close concatenation.",
                    Current.Line, Current.Column, Current.Text);
            }
            return new ConcatenationExpressionSyntax(items, open.Line, open.Column);
        }

        // Malformed `{>...`/`{<...` - resync to the matching `}` so the enclosing expression sees
        // the item as closed.
        private void SkipToMatchingCloseBrace()
        {
            // Unlike SkipToPatternEnd, this skip does not stop at boundary keywords; it runs to
            // the matching '}' or to the end of input.
            int depth = 1;
            while (!IsEof && depth > 0)
            {
                if (IsKind(TokenKind.LBrace)) { depth++; }
                else if (IsKind(TokenKind.RBrace)) { depth--; }
                Advance();
            }
        }

        // `{<< [size] { item, ... }}` / `{>> { item, ... }}`.
        // Caller has already consumed the opening `{`; current token is `<<` or `>>`. The slice
        // size, when present, is a bare type keyword (`bit`/`logic`/`byte`/`int`/...) or an
        // expression, and the body is the inner concatenation.
        private ExpressionSyntax ParseStreamingConcatBody(Token open)
        {
            // true for '<<' and false for '>>'.
            bool pushLeft = IsKind(TokenKind.ShiftLeft);
            Advance(); // consume >> or <<

            ExpressionSyntax? sizeExpr = null;
            string? sizeTypeKeyword = null;
            // With no slice size, the body's '{' follows the operator directly.
            if (IsKind(TokenKind.LBrace))
            {
                // No size prefix: next token is the body's `{`.
            }
            else
            {
                // Bare-type size: `{>> byte {...}}`.
                if (IsKind(TokenKind.Keyword) && StreamingSliceSizeTypeKeywords.Contains(Current.Text))
                {
                    // A bare type size such as byte is kept as keyword text, and sizeExpr stays
                    // null.
                    sizeTypeKeyword = Advance().Text;
                }
                else if (!IsKind(TokenKind.LBrace))
                {
                    // Numeric/expression size (e.g. `{<<4{a,b}}` or `{<<(N){a,b}}`) - kept as an expression.
                    sizeExpr = ParseExpression();
                }
            }

            // Body: a required `{ e1, e2, ... }` (nested braces, replication, or concatenation).
            if (!IsKind(TokenKind.LBrace))
            {
                // Without a body '{', an empty streaming node is returned, and neither the current
                // token nor a closing '}' is consumed.
                Error(ParseDiagnosticId.ExpectedOpenBraceInStreamingConcat, "Expected '{' to open the streamed expression list after a streaming operator - "
                    + "e.g. {>>{a}}, {<<4{a,b}}.", Current.Line, Current.Column, Current.Text);
                return new StreamingConcatenationExpressionSyntax(pushLeft, sizeExpr,
                    new ConcatenationExpressionSyntax(new List<ExpressionSyntax>(), open.Line, open.Column),
                    open.Line, open.Column, sizeTypeKeyword);
            }

            ExpressionSyntax bodyParsed = ParseBraceExpr();
            // A body that is not a concatenation, such as a replication from {>>{2{a}}}, is
            // wrapped into a one-item concatenation, so the node always holds one.
            ConcatenationExpressionSyntax bodyConcat = bodyParsed is ConcatenationExpressionSyntax asConcat
                ? asConcat
                : new ConcatenationExpressionSyntax(
                    new List<ExpressionSyntax> { bodyParsed },
                    bodyParsed.Line, bodyParsed.Column);
            if (!TryConsume(TokenKind.RBrace, out _))
            {
                Error(ParseDiagnosticId.ExpectedCloseBraceInExpression, "Expected '}' to close streaming concatenation.",
                    Current.Line, Current.Column, Current.Text);
            }
            return new StreamingConcatenationExpressionSyntax(pushLeft, sizeExpr, bodyConcat,
                open.Line, open.Column, sizeTypeKeyword);
        }

        /// <summary>
        /// Consulted in two places: ParsePrimary, where a keyword followed by an apostrophe starts
        /// a cast, and TryReadPatternKey, where a keyword followed by ':' is a Type key. Matching
        /// is ordinal, so only lowercase spellings count.
        /// </summary>
        private static readonly HashSet<string> CastableTypeKeywords = new(StringComparer.Ordinal)
        {
            "bit",
            "byte",
            "shortint",
            "int",
            "longint",
            "integer",
            "logic",
            "reg",
            "time",
            "real",
            "shortreal",
            "realtime",
            "void"
        };

        // Type keywords accepted as the slice size of a streaming concatenation.
        private static readonly HashSet<string> StreamingSliceSizeTypeKeywords = new(StringComparer.Ordinal)
        {
            "byte",
            "shortint",
            "int",
            "longint",
            "integer",
            "time",
            "bit",
            "logic",
            "reg"
        };
    }
}
