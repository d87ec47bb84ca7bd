using System.Text;
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.HdlEngine.Parser;

/// <summary>Recursive-descent parser from HdlLexer tokens to the syntax model; reports syntax errors and recovers at item boundaries.</summary>
internal sealed class HdlParser
{
    /// <summary>Most tokens one recovery scan may skip before it stops and reports HDLP0153.</summary>
    public const int MaxRecoveryTokens = 4096;

    /// <summary>Body keywords whose items are consumed with no syntax node.</summary>
    public static readonly IReadOnlySet<string> SkippedBodyItems = new HashSet<string>(StringComparer.Ordinal)
    {
        "alias", "nettype", "interconnect", "extern",
    };

    /// <summary>SVA constructs recognised but not parsed structurally; empty, every supported construct is parsed.</summary>
    public static readonly IReadOnlySet<string> UnsupportedSvaConstructNames = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Net type keywords. ReadDataTypeWords, IsDeclarationStart and IsAnsiPortStart all read this
    /// set, and a declaration that starts with one of these words may have a drive strength right
    /// after it.
    /// </summary>
    static readonly HashSet<string> NetTypes = new(StringComparer.Ordinal)
    {
        "wire", "tri", "wand", "wor", "tri0", "tri1", "supply0", "supply1", "triand", "trior", "trireg", "uwire",
    };

    /// <summary>
    /// Data type keywords that open a declaration or join a type's words. `void` is in the set so
    /// that `void x;` reaches the check that reports it. `var` is in the set so that `var x;` reads
    /// `var` as the type itself.
    /// </summary>
    static readonly HashSet<string> VariableTypes = new(StringComparer.Ordinal)
    {
        "reg", "logic", "bit", "byte", "shortint", "int", "longint", "integer", "time", "real", "shortreal", "realtime",
        "string", "chandle", "event", "var", "void",
    };

    /// <summary>
    /// A module body item that starts with one of these words is parsed as a gate instance. The
    /// instance is kept only when the body belongs to a module.
    /// </summary>
    static readonly HashSet<string> GateTypes = new(StringComparer.Ordinal)
    {
        "and", "nand", "or", "nor", "xor", "xnor", "buf", "not", "bufif0", "bufif1", "notif0", "notif1",
        "nmos", "pmos", "rnmos", "rpmos", "cmos", "rcmos", "tran", "rtran", "tranif0", "tranif1", "rtranif0", "rtranif1",
        "pullup", "pulldown",
    };

    /// <summary>
    /// After a net type, `assign` or a gate, a '(' is read as a strength list only when the next
    /// word is in this set. Otherwise the '(' is left for whatever follows.
    /// </summary>
    static readonly HashSet<string> StrengthWords = new(StringComparer.Ordinal)
    {
        "supply0", "supply1", "strong0", "strong1", "pull0", "pull1", "weak0", "weak1", "highz0", "highz1", "small", "medium", "large",
    };

    /// <summary>
    /// Only these directives are stepped over together with the rest of their line. Any other
    /// backtick name stays in the stream as a macro use.
    /// </summary>
    static readonly HashSet<string> KnownDirectives = new(StringComparer.Ordinal)
    {
        "`timescale", "`default_nettype", "`resetall", "`celldefine", "`endcelldefine", "`line", "`pragma",
        "`unconnected_drive", "`nounconnected_drive", "`define", "`undef", "`undefineall", "`include",
        "`ifdef", "`ifndef", "`elsif", "`else", "`endif", "`begin_keywords", "`end_keywords", "`default_decay_time",
        "`default_trireg_strength", "`delay_mode_distributed", "`delay_mode_path", "`delay_mode_unit", "`delay_mode_zero",
    };

    // Keywords at which a recovery scan inside a design unit stops (the start of the next item or the unit's end).
    static readonly HashSet<string> ItemStartKeywords = new(StringComparer.Ordinal)
    {
        "input", "output", "inout", "ref", "wire", "reg", "logic", "bit", "integer", "int", "parameter", "localparam", "assign",
        "always", "always_ff", "always_comb", "always_latch", "initial", "final", "generate", "endgenerate", "genvar",
        "function", "task", "typedef", "import", "defparam", "specify", "property", "sequence", "clocking", "covergroup",
        "class", "modport", "endmodule", "endinterface", "endpackage", "endprogram", "endchecker", "module", "interface",
        "package", "program", "endfunction", "endtask", "endclass", "endproperty", "endsequence", "endclocking", "endgroup",
        "endspecify", "endprimitive", "primitive", "macromodule",
    };

    /// <summary>
    /// Every recovery loop and body loop stops at these keywords, so one unclosed construct does
    /// not swallow the next unit. `endclass` is in the set, so an unclosed class body also stops
    /// there.
    /// </summary>
    static readonly HashSet<string> DesignUnitEndKeywords = new(StringComparer.Ordinal)
    {
        "endmodule", "endinterface", "endpackage", "endprogram", "endchecker", "endprimitive", "endclass",
    };

    /// <summary>
    /// A unit start keyword ends the body loops of the current unit. For example, a module body
    /// that meets `module` returns with no end token.
    /// </summary>
    static readonly HashSet<string> DesignUnitStartKeywords = new(StringComparer.Ordinal)
    {
        "module", "macromodule", "interface", "package", "program", "primitive", "checker",
    };

    /// <summary>
    /// Every token of the file, trivia included. Text reads from this list so that kept text has
    /// the source spelling.
    /// </summary>
    readonly List<Token> _raw;
    /// <summary>
    /// Significant tokens only, followed by four end-of-file sentinels. Every index the parser uses
    /// is an index into this list.
    /// </summary>
    readonly List<Token> _t = new();
    /// <summary>
    /// For each entry of _t, its index in _raw. The sentinels map to _raw.Count, one past the last
    /// raw token.
    /// </summary>
    readonly List<int> _rawIndex = new();
    /// <summary>
    /// SystemVerilog when any token of the file was lexed as SystemVerilog, otherwise Verilog. This
    /// decides which SV-only diagnostics are reported.
    /// </summary>
    readonly HdlLanguageMode _lang;
    readonly CancellationToken _ct;
    /// <summary>
    /// This budget is shared with HdlExpressionParser, so expression errors and statement errors
    /// count toward one limit.
    /// </summary>
    readonly HdlDiagnosticBudget _budget;
    /// <summary>
    /// Set when the file pulled in includes. In that case an identifier at file scope may start a
    /// declaration even in a Verilog file.
    /// </summary>
    readonly bool _hasIncludes;
    readonly List<ParseDiagnostic> _diagnostics = new();
    /// <summary>
    /// Cursor into _t. It never moves past the last sentinel.
    /// </summary>
    int _p;
    /// <summary>
    /// Nesting depth of the guarded recursive parses. It is kept at or below
    /// HdlAnalysisLimits.MaxParserRecursionDepth.
    /// </summary>
    int _depth;
    /// <summary>
    /// The depth limit and the diagnostic limit are each reported at most once per file.
    /// </summary>
    bool _depthReported;
    bool _budgetReported;
    /// <summary>
    /// Counts Advance calls so that cancellation is checked only on every 1024th call.
    /// </summary>
    int _poll;

    readonly List<ModuleDeclarationSyntax> _modules = new();
    readonly List<PackageDeclarationSyntax> _packages = new();
    readonly List<InterfaceDeclarationSyntax> _interfaces = new();
    readonly List<ProgramDeclarationSyntax> _programs = new();
    readonly List<PrimitiveDeclarationSyntax> _primitives = new();
    readonly List<BindDirectiveSyntax> _binds = new();
    readonly List<CheckerDeclarationSyntax> _fileScopeCheckers = new();
    readonly List<ClassDeclarationSyntax> _fileScopeClasses = new();
    readonly List<TypedefDeclarationSyntax> _fileScopeTypedefs = new();
    readonly List<EnumDeclarationSyntax> _fileScopeEnums = new();
    readonly List<StructDeclarationSyntax> _fileScopeStructs = new();
    readonly List<ImportDeclarationSyntax> _fileScopeImports = new();
    readonly List<CovergroupDeclarationSyntax> _fileScopeCovergroups = new();
    readonly List<OutOfBlockMethodDefinitionSyntax> _fileScopeOutOfBlockMethods = new();
    readonly List<DeclarationSyntax> _fileScopeDeclarations = new();
    readonly List<TaskOrFunctionSyntax> _fileScopeTasksAndFunctions = new();

    HdlParser(IReadOnlyList<Token> tokens, CancellationToken cancellationToken, HdlDiagnosticBudget budget, bool hasIncludes)
    {
        // A List<Token> passed in is used as is, without a copy; any other list is copied once.
        // The parser only reads this list and never writes to it.
        _raw = tokens as List<Token> ?? new List<Token>(tokens);
        _ct = cancellationToken;
        _budget = budget;
        _hasIncludes = hasIncludes;
        _lang = HdlLanguageMode.Verilog;
        for (int i = 0; i < _raw.Count; i++)
        {
            Token tok = _raw[i];
            // A single SystemVerilog token switches the whole file to SystemVerilog, wherever it
            // appears.
            if (tok.Language == HdlLanguageMode.SystemVerilog) _lang = HdlLanguageMode.SystemVerilog;
            // Invalid characters are dropped here along with the trivia, so the grammar never sees
            // them. An end-of-file token from the lexer is left out here and added back below.
            if (IsTrivia(tok.Kind) || tok.Kind == TokenKind.EndOfFile) continue;
            _t.Add(tok);
            _rawIndex.Add(i);
        }
        Token last = _raw.Count > 0 ? _raw[^1] : new Token(TokenKind.EndOfFile, "", 1, 1, 0, 0);
        // A synthesised end-of-file sits just after the last raw token. Its column is that token's
        // column plus its length, and both offsets are at that token's end.
        Token eof = last.Kind == TokenKind.EndOfFile ? last : new Token(TokenKind.EndOfFile, "", last.Line, last.Column + last.Text.Length, last.EndOffset, last.EndOffset);
        // End-of-file plus sentinels, so that a look-ahead of a few tokens past any index stays in range.
        for (int i = 0; i < 4; i++)
        {
            // Four copies keep reads such as Peek(3) or `_t[i + 2]` inside the list from any real
            // index.
            _t.Add(eof);
            // Mapping the sentinels to _raw.Count makes Text stop at the end of the raw tokens.
            _rawIndex.Add(_raw.Count);
        }
    }

    /// <summary>Parses the tokens of one preprocessed file into its design units and file-scope items.</summary>
    public static ParseResult Parse(LexResult lex, CancellationToken cancellationToken = default,
        HdlDiagnosticBudget? budget = null, bool hasIncludes = false)
    {
        // When no budget is passed, this parse gets a fresh one of
        // HdlAnalysisLimits.MaxDiagnosticsPerAnalysis.
        var parser = new HdlParser(lex.Tokens, cancellationToken,
            budget ?? new HdlDiagnosticBudget(HdlAnalysisLimits.MaxDiagnosticsPerAnalysis), hasIncludes);
        parser.ParseCompilationUnit();
        return parser.BuildResult();
    }

    /// <summary>
    /// Tokens of these kinds never reach _t. Text also drops them and writes a single space where
    /// they stood.
    /// </summary>
    static bool IsTrivia(TokenKind kind) => kind is TokenKind.Whitespace or TokenKind.Newline or TokenKind.LineComment
        or TokenKind.BlockComment or TokenKind.UnterminatedBlockComment or TokenKind.InvalidCharacter;

    bool IsSv => _lang == HdlLanguageMode.SystemVerilog;

    // ------------------------------------------------------------------ token cursor

    Token Cur => _t[_p];
    /// <summary>
    /// A read past the end is clamped to the last sentinel, so any look-ahead returns end-of-file
    /// instead of throwing.
    /// </summary>
    Token Peek(int n = 1) => _t[Math.Min(_p + n, _t.Count - 1)];
    /// <summary>
    /// At the first token, Prev returns that same token.
    /// </summary>
    Token Prev => _t[Math.Max(_p - 1, 0)];
    /// <summary>
    /// True from the first sentinel onward. The cursor can sit on a sentinel but never moves past
    /// the last one.
    /// </summary>
    bool AtEnd => Cur.Kind == TokenKind.EndOfFile;
    bool At(TokenKind kind) => Cur.Kind == kind;
    bool AtKw(string text) => IsKw(Cur, text);
    /// <summary>
    /// Keywords are matched on exact, case-sensitive text.
    /// </summary>
    static bool IsKw(Token t, string text) => t.Kind == TokenKind.Keyword && t.Text == text;
    /// <summary>
    /// An escaped identifier counts as a name everywhere the parser expects one.
    /// </summary>
    static bool IsIdent(Token t) => t.Kind is TokenKind.Identifier or TokenKind.EscapedIdentifier;
    bool AtIdent => IsIdent(Cur);

    /// <summary>
    /// Consumes and returns the current token. At the last sentinel it returns end-of-file and does
    /// not move, so every loop that calls Advance must also check AtEnd.
    /// </summary>
    Token Advance()
    {
        Token t = _t[_p];
        if (_p < _t.Count - 1) _p++;
        // `& 0x3FF` is zero on every 1024th call, for example the 1024th and the 2048th. When
        // cancellation has been requested, OperationCanceledException is then thrown out of Parse.
        if ((++_poll & 0x3FF) == 0) _ct.ThrowIfCancellationRequested();
        return t;
    }

    /// <summary>
    /// Consumes the current token only when it is of `kind`.
    /// </summary>
    bool Accept(TokenKind kind)
    {
        if (!At(kind)) return false;
        Advance();
        return true;
    }

    bool AcceptKw(string text)
    {
        if (!AtKw(text)) return false;
        Advance();
        return true;
    }

    /// <summary>
    /// Consumes a token of `kind`, or reports `id` at the current token. On failure nothing is
    /// consumed and the caller decides how to recover.
    /// </summary>
    bool Expect(TokenKind kind, string id, string what)
    {
        if (Accept(kind)) return true;
        ErrorAt(Cur, id, $"Expected {what}, found {Describe(Cur)}.");
        return false;
    }

    /// <summary>
    /// Text for "found ..." messages: "end of file" or the token text in quotes.
    /// </summary>
    static string Describe(Token t) => t.Kind == TokenKind.EndOfFile ? "end of file" : $"'{t.Text}'";

    // Text of significant tokens [start, end), with comments dropped and whitespace collapsed to one space.
    string Text(int start, int end)
    {
        // An empty or reversed range gives "" and reads nothing.
        if (end <= start) return "";
        // The raw range runs from the first to the last significant token. Trivia inside the range
        // is seen; trivia before or after it is not.
        int rawStart = _rawIndex[start];
        int rawEnd = _rawIndex[end - 1];
        var sb = new StringBuilder();
        bool pendingSpace = false;
        for (int i = rawStart; i <= rawEnd && i < _raw.Count; i++)
        {
            Token tok = _raw[i];
            if (IsTrivia(tok.Kind)) { pendingSpace = sb.Length > 0; continue; }
            if (pendingSpace) sb.Append(' ');
            pendingSpace = false;
            sb.Append(tok.Text);
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------ diagnostics

    void ErrorAt(Token at, string id, string message, HdlDiagnosticOrigin origin = HdlDiagnosticOrigin.Direct) =>
        Report(id, ParseSeverity.Error, message, at.Line, at.Column, at.Text, origin);

    void Report(string id, ParseSeverity severity, string message, int line, int column, string? tokenText, HdlDiagnosticOrigin origin)
    {
        if (!_budget.TryRecord())
        {
            if (!_budgetReported)
            {
                _budgetReported = true;
                _diagnostics.Add(new ParseDiagnostic(ParseDiagnosticId.DiagnosticLimitReached, ParseSeverity.Warning,
                    $"The diagnostic limit of {HdlAnalysisLimits.MaxDiagnosticsPerAnalysis} was reached; further parse diagnostics are not reported.",
                    line, column, tokenText, origin: HdlDiagnosticOrigin.Direct));
            }
            return;
        }
        _diagnostics.Add(new ParseDiagnostic(id, severity, message, line, column, tokenText, origin: origin));
    }

    void ErrorSvOnly(Token at, string construct)
    {
        if (!IsSv)
            ErrorAt(at, ParseDiagnosticId.SystemVerilogConstructInVerilog,
                $"{construct} is a SystemVerilog construct; it is not legal in a Verilog (.v) file.");
    }

    bool Enter()
    {
        if (_depth >= HdlAnalysisLimits.MaxParserRecursionDepth)
        {
            if (!_depthReported)
            {
                _depthReported = true;
                ErrorAt(Cur, ParseDiagnosticId.RecursionLimitExceeded,
                    $"Nesting exceeds the supported depth of {HdlAnalysisLimits.MaxParserRecursionDepth}; the rest of this construct is skipped.");
            }
            return false;
        }
        _depth++;
        return true;
    }

    void Leave() => _depth--;

    // ------------------------------------------------------------------ scanning and recovery

    static bool IsOpen(TokenKind k) => k is TokenKind.LParen or TokenKind.LBracket or TokenKind.LBrace;
    static bool IsClose(TokenKind k) => k is TokenKind.RParen or TokenKind.RBracket or TokenKind.RBrace;

    // Index of the first token from `start` at bracket depth 0 for which `stop` holds; stops on ';', on an unbalanced closer
    // and on a design-unit boundary keyword (never inside an expression).
    int ScanTo(int start, Func<Token, bool> stop)
    {
        int depth = 0;
        for (int i = start; i < _t.Count; i++)
        {
            Token t = _t[i];
            if (t.Kind == TokenKind.EndOfFile) return i;
            if (depth == 0 && stop(t)) return i;
            if (IsOpen(t.Kind)) depth++;
            else if (IsClose(t.Kind))
            {
                if (depth == 0) return i;
                depth--;
            }
            else if (t.Kind == TokenKind.Semicolon && depth == 0) return i;
            else if (t.Kind == TokenKind.Keyword && IsHardBoundary(t.Text)) return i;
        }
        return _t.Count - 1;
    }

    static bool IsHardBoundary(string kw) => kw is "endmodule" or "endinterface" or "endpackage" or "endprogram" or "else"
        or "join" or "join_any" or "join_none"
        or "endfunction" or "endtask" or "endgenerate" or "endcase" or "end" or "begin" or "module" or "macromodule"
        or "always" or "always_ff" or "always_comb" or "always_latch" or "initial" or "endclass" or "endproperty"
        or "endsequence" or "endclocking" or "endgroup" or "endspecify" or "endchecker" or "endprimitive";

    // A keyword that cannot stand inside brackets, so an unclosed bracket ends before it. `always`, `if`, `else` and
    // `case` ... `endcase` can, in a property expression; `always` followed by @, # or begin is a procedural block.
    bool IsBracketBoundary(int i)
    {
        string kw = _t[i].Text;
        if (kw == "always") return _t[i + 1].Kind is TokenKind.At or TokenKind.Hash || IsKw(_t[i + 1], "begin");
        return kw is not ("else" or "endcase") && IsHardBoundary(kw);
    }

    static TokenKind CloserOf(TokenKind open) => open switch
    {
        TokenKind.LParen => TokenKind.RParen,
        TokenKind.LBracket => TokenKind.RBracket,
        _ => TokenKind.RBrace,
    };

    // Index of the token that closes the bracket opened at `open`, or -1 (also when a closer of another kind comes first).
    int MatchClose(int open)
    {
        var expected = new Stack<TokenKind>();
        for (int i = open; i < _t.Count; i++)
        {
            TokenKind k = _t[i].Kind;
            if (k == TokenKind.EndOfFile) return -1;
            if (IsOpen(k)) expected.Push(CloserOf(k));
            else if (IsClose(k))
            {
                if (expected.Count == 0 || expected.Pop() != k) return -1;
                if (expected.Count == 0) return i;
            }
            else if (k == TokenKind.Semicolon && _t[open].Kind != TokenKind.LParen && _t[open].Kind != TokenKind.LBrace) return -1;
            else if (_t[i].Kind == TokenKind.Keyword && IsBracketBoundary(i)) return -1;
        }
        return -1;
    }

    // Skips to the end of the current item: past the next ';' at depth 0, or up to an item-start/end keyword.
    void RecoverToItemBoundary()
    {
        int skipped = 0;
        int depth = 0;
        while (!AtEnd)
        {
            Token t = Cur;
            if (depth == 0 && skipped > 0 && t.Kind == TokenKind.Keyword && (ItemStartKeywords.Contains(t.Text) || IsHardBoundary(t.Text)))
                return;
            if (t.Kind == TokenKind.Keyword && DesignUnitEndKeywords.Contains(t.Text)) return;
            if (IsOpen(t.Kind)) depth++;
            else if (IsClose(t.Kind) && depth > 0) depth--;
            Advance();
            skipped++;
            if (t.Kind == TokenKind.Semicolon && depth == 0) return;
            if (skipped >= MaxRecoveryTokens)
            {
                ErrorAt(Cur, ParseDiagnosticId.RecoveryLimitExceeded,
                    $"Recovery skipped {MaxRecoveryTokens} tokens without finding the end of the item; parsing resumes here.",
                    HdlDiagnosticOrigin.Recovery);
                return;
            }
        }
    }

    // Skips a construct up to and including its closing keyword (nesting on `open`), for constructs kept only as text.
    bool SkipToEndKeyword(string open, string close, out Token endToken)
    {
        int nest = 0;
        int skipped = 0;
        while (!AtEnd)
        {
            Token t = Cur;
            if (t.Kind == TokenKind.Keyword)
            {
                if (t.Text == close)
                {
                    if (nest == 0)
                    {
                        endToken = Advance();
                        SkipEndLabel(null);
                        return true;
                    }
                    nest--;
                }
                else if (t.Text == open && (open != "class" || !IsKw(Prev, "interface"))) nest++;
                else if (DesignUnitEndKeywords.Contains(t.Text) && t.Text != close) break;
                else if (DesignUnitStartKeywords.Contains(t.Text) && t.Text != open && close is not ("endclass" or "endgroup" or "endproperty" or "endsequence"))
                    break;
            }
            Advance();
            if (++skipped >= MaxRecoveryTokens * 4)
            {
                ErrorAt(Cur, ParseDiagnosticId.RecoveryLimitExceeded,
                    $"Recovery skipped {MaxRecoveryTokens * 4} tokens without finding '{close}'; parsing resumes here.",
                    HdlDiagnosticOrigin.Recovery);
                break;
            }
        }
        endToken = Cur;
        return false;
    }

    // Optional `: label` after a closing keyword; reports a label that names another construct.
    void SkipEndLabel(string? expectedName)
    {
        if (!At(TokenKind.Colon) || !IsIdent(Peek()) && Peek().Kind != TokenKind.Keyword) return;
        Advance();
        Token label = Advance();
        if (expectedName != null && expectedName.Length > 0 && label.Text != expectedName)
            ErrorAt(label, ParseDiagnosticId.EndLabelMismatch,
                $"The end label '{label.Text}' does not match the name '{expectedName}' of the construct it closes.");
    }

    // ------------------------------------------------------------------ expressions

    ExpressionSyntax? ParseExpr(int start, int end, HdlExpressionParseContext context)
    {
        if (end <= start) return null;
        List<Token> slice = WithoutRandomizeClauses(start, end);
        var anchor = new HdlExpressionParseAnchor(_t[start].Line, _t[start].Column);
        HdlExpressionParseResult r = HdlExpressionParser.Parse(slice, _lang, context, anchor, _ct, _budget);
        _diagnostics.AddRange(r.Diagnostics);
        return r.Expression;
    }

    // The tokens [start, end) with each randomize() call recorded and its `with {...}` clause, which the
    // expression grammar does not hold, left out.
    List<Token> WithoutRandomizeClauses(int start, int end)
    {
        int first = -1;
        for (int i = start; i + 1 < end; i++)
            if (IsRandomizeCall(i)) { first = i; break; }
        if (first < 0) return _t.GetRange(start, end - start);
        var slice = new List<Token>(end - start);
        int k = start;
        while (k < end)
        {
            if (k + 1 < end && IsRandomizeCall(k))
            {
                int close = _t[k + 1].Kind == TokenKind.LParen ? MatchCloseAt(k + 1) : k;
                int after = RecordRandomizeCall(k, ReceiverStart(k, start));
                for (int j = k; j <= close && j < end; j++) slice.Add(_t[j]);
                k = Math.Max(after, close + 1);
                continue;
            }
            slice.Add(_t[k++]);
        }
        return slice;
    }

    bool IsRandomizeCall(int i) => _t[i].Kind == TokenKind.Identifier && _t[i].Text == "randomize" && _t[i + 1].Kind == TokenKind.LParen
        || IsKw(_t[i], "randomize");

    // Start of the receiver `a.b[i].` before a `.randomize` at `name`, not before `lower`.
    int ReceiverStart(int name, int lower)
    {
        int i = name - 1;
        if (i < lower || _t[i].Kind != TokenKind.Dot && _t[i].Kind != TokenKind.ColonColon) return name;
        i--;
        while (i >= lower)
        {
            Token t = _t[i];
            if (t.Kind == TokenKind.RBracket)
            {
                int depth = 0;
                while (i >= lower)
                {
                    if (_t[i].Kind == TokenKind.RBracket) depth++;
                    else if (_t[i].Kind == TokenKind.LBracket && --depth == 0) break;
                    i--;
                }
                i--;
                continue;
            }
            if (IsIdent(t) || t.Kind == TokenKind.Keyword && t.Text is "this" or "super" or "std")
            {
                if (i - 1 >= lower && _t[i - 1].Kind is TokenKind.Dot or TokenKind.ColonColon) { i -= 2; continue; }
                return i;
            }
            return i + 1;
        }
        return lower;
    }

    // Parses the expression from the cursor up to (not including) the first depth-0 token matching `stop`.
    (ExpressionSyntax? Expr, string Text) ParseExprUntil(Func<Token, bool> stop, HdlExpressionParseContext context)
    {
        int start = _p;
        int end = ScanTo(start, stop);
        string text = Text(start, end);
        ExpressionSyntax? expr = end > start ? ParseExpr(start, end, context) : null;
        _p = end;
        return (expr, text);
    }

    static bool IsCommaOrSemi(Token t) => t.Kind is TokenKind.Comma or TokenKind.Semicolon;

    // A single `[ ... ]` dimension at the cursor.
    RangeExpressionSyntax? ParseDimension(out string text)
    {
        Token open = Cur;
        int close = MatchClose(_p);
        if (close < 0)
        {
            text = "";
            ErrorAt(open, ParseDiagnosticId.ExpectedClosingBracket, "Expected ']' to close the dimension.");
            RecoverInsideBrackets();
            return null;
        }
        text = Text(_p, close + 1);
        int a = _p + 1;
        int colon = -1;
        TokenKind op = TokenKind.Colon;
        int depth = 0;
        for (int i = a; i < close; i++)
        {
            TokenKind k = _t[i].Kind;
            if (IsOpen(k)) depth++;
            else if (IsClose(k)) depth--;
            else if (depth == 0 && k is TokenKind.Colon or TokenKind.PlusColon or TokenKind.MinusColon && colon < 0)
            {
                colon = i;
                op = k;
            }
        }
        ExpressionSyntax? msb;
        ExpressionSyntax? lsb = null;
        // [] (dynamic array) and [*] (associative array) have no bound expression.
        if (close == a || close == a + 1 && _t[a].Kind == TokenKind.Star)
            msb = new MissingExpressionSyntax(open.Line, open.Column);
        else if (colon < 0)
            msb = ParseExpr(a, close, HdlExpressionParseContext.Range);
        else
        {
            msb = ParseExpr(a, colon, HdlExpressionParseContext.Range);
            lsb = ParseExpr(colon + 1, close, HdlExpressionParseContext.Range);
        }
        _p = close + 1;
        return new RangeExpressionSyntax(msb ?? new MissingExpressionSyntax(open.Line, open.Column), lsb, open.Line, open.Column, op);
    }

    void RecoverInsideBrackets()
    {
        Advance();
        int skipped = 0;
        while (!AtEnd && !At(TokenKind.RBracket) && !At(TokenKind.Semicolon) && skipped++ < MaxRecoveryTokens) Advance();
        Accept(TokenKind.RBracket);
    }

    List<RangeExpressionSyntax> ParseDimensions(out string firstText, out string allText)
    {
        var dims = new List<RangeExpressionSyntax>();
        firstText = "";
        var all = new StringBuilder();
        while (At(TokenKind.LBracket))
        {
            RangeExpressionSyntax? r = ParseDimension(out string text);
            if (firstText.Length == 0) firstText = text;
            all.Append(text);
            if (r != null) dims.Add(r);
        }
        allText = all.ToString();
        return dims;
    }

    // ------------------------------------------------------------------ compilation unit

    void ParseCompilationUnit()
    {
        while (!AtEnd)
        {
            int before = _p;
            ParseFileScopeItem();
            if (_p == before) Advance();
        }
    }

    void ParseFileScopeItem()
    {
        if (SkipDirective()) return;
        List<HdlAttributeSyntax> attrs = TryParseAttributeInstances();
        Token t = Cur;
        if (t.Kind == TokenKind.Semicolon) { Advance(); return; }
        if (t.Kind != TokenKind.Keyword)
        {
            if (IsIdent(t) && (_hasIncludes || IsSv) && LooksLikeDeclaration())
            {
                ParseDataDeclaration(_fileScopeDeclarations, attrs, _fileScopeEnums, _fileScopeStructs);
                return;
            }
            else
            {
                ErrorAt(t, ParseDiagnosticId.UnexpectedToken, $"Unexpected {Describe(t)} outside of any module, interface or package.");
                RecoverToDesignUnit();
                return;
            }
        }
        switch (t.Text)
        {
            case "module":
            case "macromodule":
                ParseModuleDeclaration(attrs);
                return;
            case "interface":
                if (IsKw(Peek(), "class")) { Advance(); _fileScopeClasses.Add(ParseClassDeclaration(attrs, isInterfaceClass: true)); return; }
                ParseInterfaceDeclaration(attrs);
                return;
            case "package":
                ParsePackageDeclaration(attrs);
                return;
            case "program":
                ParseProgramDeclaration(attrs);
                return;
            case "primitive":
                ParseUserDefinedPrimitive(attrs);
                return;
            case "checker":
                ParseCheckerDeclaration(attrs);
                return;
            case "class":
            case "virtual" when IsKw(Peek(), "class"):
                _fileScopeClasses.Add(ParseClassDeclaration(attrs, isInterfaceClass: false));
                return;
            case "bind":
                ParseBindDirective();
                return;
            case "typedef":
                ParseTypedef(_fileScopeTypedefs, _fileScopeEnums, _fileScopeStructs);
                return;
            case "import":
                if (Peek().Kind == TokenKind.StringLiteral) { ParseDpiSubroutineDeclaration(); return; }
                _fileScopeImports.Add(ParseImportDeclaration(isExport: false));
                return;
            case "export":
                if (Peek().Kind == TokenKind.StringLiteral) { ParseDpiSubroutineDeclaration(); return; }
                ParseImportDeclaration(isExport: true);
                return;
            case "function":
            case "task":
                if (LooksLikeOutOfBlockMethod()) { _fileScopeOutOfBlockMethods.Add(ParseOutOfBlockMethodDefinition()); return; }
                _fileScopeTasksAndFunctions.Add(ParseTaskOrFunction(attrs));
                return;
            case "covergroup":
                _fileScopeCovergroups.Add(ParseCovergroupDeclaration());
                return;
            case "timeunit":
            case "timeprecision":
                ParseTimeScopeDeclaration();
                return;
            case "config":
                SkipToEndKeyword("config", "endconfig", out _);
                return;
            case "extern":
                // extern module/primitive/interface/program prototype: a header only, with no body.
                RecoverToItemBoundary();
                return;
            case "constraint":
                _fileScopeConstraintDefinitions.Add(ParseConstraintDeclaration(new List<string>(), out _));
                return;
            case "library":
            case "include":
                RecoverToItemBoundary();
                return;
        }
        if (IsDeclarationStart(t))
        {
            ParseDataDeclaration(_fileScopeDeclarations, attrs, _fileScopeEnums, _fileScopeStructs);
            return;
        }
        if (DesignUnitEndKeywords.Contains(t.Text) || t.Text is "end" or "endgenerate" or "endfunction" or "endtask" or "endcase")
        {
            ErrorAt(t, ParseDiagnosticId.UnexpectedToken, $"Unexpected '{t.Text}' with no construct open for it to close.");
            Advance();
            return;
        }
        ErrorAt(t, ParseDiagnosticId.UnexpectedToken, $"Unexpected {Describe(t)} outside of any module, interface or package.");
        RecoverToDesignUnit();
    }

    void RecoverToDesignUnit()
    {
        Advance();
        int skipped = 0;
        while (!AtEnd && !(Cur.Kind == TokenKind.Keyword && DesignUnitStartKeywords.Contains(Cur.Text)))
        {
            Advance();
            if (++skipped >= MaxRecoveryTokens)
            {
                ErrorAt(Cur, ParseDiagnosticId.RecoveryLimitExceeded,
                    $"Recovery skipped {MaxRecoveryTokens} tokens without finding the next design unit; parsing resumes here.",
                    HdlDiagnosticOrigin.Recovery);
                return;
            }
        }
    }

    // A compiler directive left in the token stream: the directive and the rest of its line are skipped.
    // A macro use (`NAME) is left in place for the expression it stands in.
    bool SkipDirective()
    {
        if (!At(TokenKind.CompilerDirective) || !KnownDirectives.Contains(Cur.Text)) return false;
        Token d = Advance();
        while (!AtEnd && Cur.Line == d.Line) Advance();
        return true;
    }

    // (* name [= value], ... *) attribute instances, possibly several.
    List<HdlAttributeSyntax> TryParseAttributeInstances()
    {
        var attrs = new List<HdlAttributeSyntax>();
        while (At(TokenKind.LParen) && Peek().Kind == TokenKind.Star && Peek(2).Kind != TokenKind.RParen)
        {
            Advance();
            Advance();
            while (!AtEnd)
            {
                if (At(TokenKind.Star) && Peek().Kind == TokenKind.RParen) break;
                if (At(TokenKind.LParen) && Peek().Kind == TokenKind.Star)
                {
                    ErrorAt(Cur, ParseDiagnosticId.NestedAttributeInstance, "Attribute instances cannot be nested.");
                    Advance();
                    Advance();
                    continue;
                }
                if (!AtIdent && !At(TokenKind.Keyword))
                {
                    ErrorAt(Cur, ParseDiagnosticId.MalformedAttributeInstance, $"Expected an attribute name, found {Describe(Cur)}.");
                    break;
                }
                Token name = Advance();
                ExpressionSyntax? value = null;
                string valueText = "";
                if (Accept(TokenKind.Assign))
                {
                    int s = _p;
                    int e = ScanAttributeValueEnd(s);
                    valueText = Text(s, e);
                    value = ParseExpr(s, e, HdlExpressionParseContext.Constant);
                    _p = e;
                }
                attrs.Add(MakeAttribute(name, valueText, value));
                if (!Accept(TokenKind.Comma)) break;
            }
            if (At(TokenKind.Star) && Peek().Kind == TokenKind.RParen)
            {
                Advance();
                Advance();
            }
            else
            {
                ErrorAt(Cur, ParseDiagnosticId.ExpectedAttributeCloseParenStar, "Expected '*)' to close the attribute instance.");
                while (!AtEnd && !(At(TokenKind.Star) && Peek().Kind == TokenKind.RParen) && !At(TokenKind.Semicolon)) Advance();
                if (At(TokenKind.Star)) { Advance(); Advance(); }
            }
        }
        return attrs;
    }

    int ScanAttributeValueEnd(int start)
    {
        int depth = 0;
        for (int i = start; i < _t.Count; i++)
        {
            TokenKind k = _t[i].Kind;
            if (k == TokenKind.EndOfFile || k == TokenKind.Semicolon) return i;
            if (depth == 0 && (k == TokenKind.Comma || k == TokenKind.Star && _t[i + 1].Kind == TokenKind.RParen)) return i;
            if (IsOpen(k)) depth++;
            else if (IsClose(k)) { if (depth == 0) return i; depth--; }
        }
        return _t.Count - 1;
    }

    // ------------------------------------------------------------------ design units

    void ParseModuleDeclaration(List<HdlAttributeSyntax> attrs)
    {
        Token kw = Advance();
        _explicitHeaderPorts.Clear();
        if (AtKw("automatic") || AtKw("static")) Advance();
        string name = ExpectDesignUnitName(ParseDiagnosticId.ExpectedModuleName, "module");
        var module = new ModuleDeclarationSyntax(name, kw.Line, kw.Column) { Attributes = attrs };
        _modules.Add(module);
        ParseUnitHeader(module.Imports, module.Declarations, module.Ports, module.PortNames, complete => module.HasCompletePortList = complete);
        var body = new BodyScope(module, HdlBodyContext.ModuleBody);
        Token? end = ParseBodyItems(body, "endmodule");
        module.EndLine = end?.Line ?? Prev.Line;
        if (end == null)
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEndModule, $"Expected 'endmodule' to close module '{name}', found {Describe(Cur)}.");
        else
            SkipEndLabel(name);
        CheckHeaderPortDirections(module);
    }

    void ParseInterfaceDeclaration(List<HdlAttributeSyntax> attrs)
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "An interface declaration");
        if (AtKw("automatic") || AtKw("static")) Advance();
        string name = ExpectDesignUnitName(ParseDiagnosticId.ExpectedInterfaceName, "interface");
        var iface = new InterfaceDeclarationSyntax(name, kw.Line, kw.Column) { Attributes = attrs };
        _interfaces.Add(iface);
        ParseUnitHeader(iface.Imports, iface.Declarations, iface.Ports, iface.PortNames, _ => { });
        Token? end = ParseBodyItems(new BodyScope(iface, HdlBodyContext.InterfaceBody), "endinterface");
        iface.EndLine = end?.Line ?? Prev.Line;
        if (end == null)
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEndInterface, $"Expected 'endinterface' to close interface '{name}', found {Describe(Cur)}.");
        else
            SkipEndLabel(name);
    }

    void ParseProgramDeclaration(List<HdlAttributeSyntax> attrs)
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "A program declaration");
        if (AtKw("automatic") || AtKw("static")) Advance();
        string name = ExpectDesignUnitName(ParseDiagnosticId.ExpectedModuleName, "program");
        var program = new ProgramDeclarationSyntax(name, kw.Line, kw.Column) { Attributes = attrs };
        _programs.Add(program);
        // A program's items are parsed like a module's so that their diagnostics are found; the program keeps its extent.
        var shadow = new ModuleDeclarationSyntax(name, kw.Line, kw.Column);
        ParseUnitHeader(shadow.Imports, shadow.Declarations, shadow.Ports, shadow.PortNames, _ => { });
        Token? end = ParseBodyItems(new BodyScope(shadow, HdlBodyContext.ModuleBody) { IsProgram = true }, "endprogram");
        program.EndLine = end?.Line ?? Prev.Line;
        if (end == null)
        {
            program.IsRecovered = true;
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEndProgram, $"Expected 'endprogram' to close program '{name}', found {Describe(Cur)}.");
        }
        else
            SkipEndLabel(name);
    }

    void ParsePackageDeclaration(List<HdlAttributeSyntax> attrs)
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "A package declaration");
        string lifetime = "";
        if (AtKw("automatic") || AtKw("static")) lifetime = Advance().Text;
        string name = ExpectDesignUnitName(ParseDiagnosticId.ExpectedPackageName, "package");
        var pkg = new PackageDeclarationSyntax(name, kw.Line, kw.Column) { Attributes = attrs, Lifetime = lifetime };
        _packages.Add(pkg);
        Expect(TokenKind.Semicolon, ParseDiagnosticId.ExpectedSemicolonAfterModuleHeader, "';' after the package name");
        Token? end = null;
        while (!AtEnd)
        {
            if (SkipDirective()) continue;
            if (AtKw("endpackage")) { end = Advance(); break; }
            if (Cur.Kind == TokenKind.Keyword && DesignUnitStartKeywords.Contains(Cur.Text) && !(AtKw("interface") && IsKw(Peek(), "class")))
            {
                if (AtKw("package"))
                    ErrorAt(Cur, ParseDiagnosticId.PackageNotOutermost, "A package cannot be declared inside another package.");
                break;
            }
            int before = _p;
            ParsePackageItem(pkg);
            if (_p == before) Advance();
        }
        pkg.EndLine = end?.Line ?? Prev.Line;
        if (end == null)
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEndPackage, $"Expected 'endpackage' to close package '{name}', found {Describe(Cur)}.");
        else
            SkipEndLabel(name);
    }

    void ParsePackageItem(PackageDeclarationSyntax pkg)
    {
        List<HdlAttributeSyntax> attrs = TryParseAttributeInstances();
        Token t = Cur;
        if (t.Kind == TokenKind.Semicolon) { Advance(); return; }
        if (t.Kind == TokenKind.Keyword)
        {
            if (t.Text is not ("timeunit" or "timeprecision"))
                pkg.FirstNonTimeItemLine = Math.Min(pkg.FirstNonTimeItemLine, t.Line);
            switch (t.Text)
            {
                case "typedef":
                    if (IsKw(Peek(), "class") || IsKw(Peek(), "interface")) { pkg.ForwardTypedefs.Add(ParseForwardTypedef()); return; }
                    ParseTypedef(pkg.Typedefs, pkg.Enums, pkg.Structs);
                    return;
                case "import":
                    if (Peek().Kind == TokenKind.StringLiteral) { pkg.DpiSubroutines.Add(ParseDpiSubroutineDeclaration()); return; }
                    pkg.Imports.Add(ParseImportDeclaration(isExport: false));
                    return;
                case "export":
                    if (Peek().Kind == TokenKind.StringLiteral) { pkg.DpiSubroutines.Add(ParseDpiSubroutineDeclaration()); return; }
                    pkg.Exports.Add(ParseImportDeclaration(isExport: true));
                    return;
                case "class":
                    pkg.Classes.Add(ParseClassDeclaration(attrs, isInterfaceClass: false));
                    return;
                case "virtual" when IsKw(Peek(), "class"):
                    pkg.Classes.Add(ParseClassDeclaration(attrs, isInterfaceClass: false));
                    return;
                case "interface" when IsKw(Peek(), "class"):
                    Advance();
                    pkg.Classes.Add(ParseClassDeclaration(attrs, isInterfaceClass: true));
                    return;
                case "function":
                case "task":
                    if (LooksLikeOutOfBlockMethod()) { pkg.OutOfBlockMethods.Add(ParseOutOfBlockMethodDefinition()); return; }
                    pkg.TasksAndFunctions.Add(ParseTaskOrFunction(attrs));
                    return;
                case "covergroup":
                    pkg.Covergroups.Add(ParseCovergroupDeclaration());
                    return;
                case "constraint":
                    _fileScopeConstraintDefinitions.Add(ParseConstraintDeclaration(new List<string>(), out _));
                    return;
                case "property":
                    pkg.Properties.Add(ParsePropertyDeclaration());
                    return;
                case "sequence":
                    pkg.Sequences.Add(ParseSequenceDeclaration());
                    return;
                case "let":
                    pkg.Lets.Add(ParseLetDeclaration());
                    return;
                case "timeunit":
                case "timeprecision":
                    TimeScopeDeclarationSyntax? pts = ParseTimeScopeDeclaration();
                    if (pts != null) pkg.TimeScopeDeclarations.Add(pts);
                    return;
                case "always":
                case "always_ff":
                case "always_comb":
                case "always_latch":
                case "initial":
                case "final":
                case "assign":
                    ErrorAt(t, ParseDiagnosticId.ProcessInPackageBody, $"'{t.Text}' is not allowed in a package body.");
                    Advance();
                    RecoverToItemBoundary();
                    return;
            }
        }
        if (IsDeclarationStart(t) || IsIdent(t) && LooksLikeDeclaration())
        {
            pkg.FirstNonTimeItemLine = Math.Min(pkg.FirstNonTimeItemLine, t.Line);
            ParseDataDeclaration(pkg.Declarations, attrs, pkg.Enums, pkg.Structs);
            return;
        }
        ErrorAt(t, ParseDiagnosticId.InvalidModuleItem, $"Unexpected {Describe(t)} in package body.");
        Advance();
        RecoverToItemBoundary();
    }

    void ParseCheckerDeclaration(List<HdlAttributeSyntax> attrs)
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "A checker declaration");
        string name = ExpectDesignUnitName(ParseDiagnosticId.MalformedChecker, "checker");
        string paramText = "";
        var shadow = new ModuleDeclarationSyntax(name, kw.Line, kw.Column);
        if (At(TokenKind.LParen))
        {
            int close = MatchClose(_p);
            paramText = close > _p ? Text(_p + 1, close) : "";
            ParsePortList(shadow.Ports, shadow.PortNames, _ => { });
        }
        var checker = new CheckerDeclarationSyntax(name, paramText, kw.Line, kw.Column) { Attributes = attrs };
        checker.Ports.AddRange(shadow.Ports);
        Expect(TokenKind.Semicolon, ParseDiagnosticId.ExpectedSemicolonAfterModuleHeader, "';' after the checker header");
        Token? end = ParseBodyItems(new BodyScope(shadow, HdlBodyContext.CheckerBody), "endchecker");
        checker.Declarations.AddRange(shadow.Declarations);
        checker.Typedefs.AddRange(shadow.Typedefs);
        checker.Enums.AddRange(shadow.Enums);
        checker.Structs.AddRange(shadow.Structs);
        checker.Imports.AddRange(shadow.Imports);
        checker.Classes.AddRange(shadow.Classes);
        checker.Covergroups.AddRange(shadow.Covergroups);
        checker.ConcurrentAssertions.AddRange(shadow.ConcurrentAssertions);
        checker.Properties.AddRange(shadow.Properties);
        checker.Sequences.AddRange(shadow.Sequences);
        checker.ClockingBlocks.AddRange(shadow.ClockingBlocks);
        checker.EndLine = end?.Line ?? Prev.Line;
        _fileScopeCheckers.Add(checker);
        if (end == null)
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEndChecker, $"Expected 'endchecker' to close checker '{name}', found {Describe(Cur)}.");
        else
            SkipEndLabel(name);
    }

    string ExpectDesignUnitName(string id, string what)
    {
        if (AtIdent) return Advance().Text;
        if (At(TokenKind.Keyword) && !ItemStartKeywords.Contains(Cur.Text) && Peek().Kind is TokenKind.Semicolon or TokenKind.LParen or TokenKind.Hash)
        {
            Token kw = Advance();
            ErrorAt(kw, ParseDiagnosticId.KeywordUsedAsIdentifier, $"'{kw.Text}' is a reserved keyword and cannot name a {what}.");
            return kw.Text;
        }
        ErrorAt(Cur, id, $"Expected a {what} name, found {Describe(Cur)}.");
        return "";
    }

    // Package imports, `#(parameters)`, `(ports)` and the closing ';' of a module/interface/program header.
    void ParseUnitHeader(List<ImportDeclarationSyntax> imports, List<DeclarationSyntax> declarations,
        List<PortDeclarationSyntax> ports, List<(string Name, int Line, int Column)> portNames, Action<bool> setComplete)
    {
        while (AtKw("import")) imports.Add(ParseImportDeclaration(isExport: false));
        if (At(TokenKind.Hash)) ParseParameterList(declarations);
        if (At(TokenKind.LParen)) ParsePortList(ports, portNames, setComplete);
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolonAfterModuleHeader, $"Expected ';' after the header, found {Describe(Cur)}.");
            // Resynchronise on the header's ';' if it is near; otherwise parse the body from here.
            int semi = ScanTo(_p, x => false);
            if (_t[semi].Kind == TokenKind.Semicolon && _t[semi].Line <= Cur.Line + 1) _p = semi + 1;
        }
    }

    // ------------------------------------------------------------------ parameters and ports

    // #( parameter_port_declaration {, parameter_port_declaration} )
    void ParseParameterList(List<DeclarationSyntax> declarations)
    {
        Advance();
        if (!At(TokenKind.LParen))
        {
            ErrorAt(Cur, ParseDiagnosticId.UnexpectedToken, $"Expected '(' after '#' in the parameter port list, found {Describe(Cur)}.");
            return;
        }
        int close = MatchClose(_p);
        Advance();
        if (Accept(TokenKind.RParen)) return;
        string keyword = "parameter";
        string typeWords = "";
        bool isType = false;
        List<RangeExpressionSyntax> dims = new();
        string rangeText = "";
        while (!AtEnd)
        {
            List<HdlAttributeSyntax> attrs = TryParseAttributeInstances();
            if (AtKw("parameter") || AtKw("localparam"))
            {
                keyword = Advance().Text;
                typeWords = "";
                isType = false;
                dims = new();
                rangeText = "";
            }
            if (AtKw("type"))
            {
                Advance();
                isType = true;
                typeWords = "";
            }
            else if (!(AtIdent && Peek().Kind is TokenKind.Assign or TokenKind.Comma or TokenKind.RParen or TokenKind.LBracket))
            {
                string words = ReadDataTypeWords(out List<RangeExpressionSyntax> d, out string r);
                if (words.Length > 0 || d.Count > 0)
                {
                    typeWords = words;
                    dims = d;
                    rangeText = r;
                    isType = false;
                }
            }
            if (!AtIdent)
            {
                ErrorAt(Cur, isType ? ParseDiagnosticId.ExpectedTypeParameterName : ParseDiagnosticId.ExpectedParameterName,
                    $"Expected a parameter name, found {Describe(Cur)}.");
                _p = close > 0 ? close : ScanTo(_p, x => false);
                Accept(TokenKind.RParen);
                return;
            }
            Token name = Advance();
            DeclarationSyntax decl = ParseDeclaratorTail(Join(keyword, typeWords), name, rangeText, dims,
                x => x.Kind is TokenKind.Comma or TokenKind.RParen, HdlExpressionParseContext.Parameter, attrs, valueIsType: isType);
            decl.IsTypeParameter = isType;
            declarations.Add(decl);
            if (Accept(TokenKind.Comma)) continue;
            if (Accept(TokenKind.RParen)) return;
            ErrorAt(Cur, ParseDiagnosticId.ExpectedCloseParenAfterParamList, $"Expected ',' or ')' in the parameter port list, found {Describe(Cur)}.");
            if (close > 0) _p = close + 1;
            return;
        }
    }

    static string Join(string a, string b) => a.Length == 0 ? b : b.Length == 0 ? a : a + " " + b;

    // The words of a data type at the cursor (keywords, signing, a user type name with an optional package scope)
    // followed by packed dimensions. Returns "" when no type is written (implicit type).
    string ReadDataTypeWords(out List<RangeExpressionSyntax> dims, out string firstRangeText)
    {
        var words = new List<string>();
        while (true)
        {
            Token t = Cur;
            if (t.Kind == TokenKind.Keyword && (NetTypes.Contains(t.Text) || VariableTypes.Contains(t.Text)
                || t.Text is "signed" or "unsigned" or "vectored" or "scalared" or "const" or "static" or "automatic"
                    or "rand" or "randc" or "interconnect"))
            {
                words.Add(Advance().Text);
                continue;
            }
            if (t.Kind == TokenKind.Keyword && t.Text is "struct" or "union" or "enum")
                break;
            if (words.Count == 0 && IsIdent(t) && (IsIdent(Peek()) || Peek().Kind is TokenKind.LBracket or TokenKind.ColonColon or TokenKind.Hash)
                && !IsAssignmentAhead())
            {
                int start = _p;
                Advance();
                while (At(TokenKind.ColonColon) && IsIdent(Peek())) { Advance(); Advance(); }
                if (At(TokenKind.Hash) && Peek().Kind == TokenKind.LParen)
                {
                    Advance();
                    int c = MatchClose(_p);
                    _p = c > 0 ? c + 1 : _p;
                }
                words.Add(Text(start, _p));
                continue;
            }
            break;
        }
        string first = "";
        dims = At(TokenKind.LBracket) ? ParseDimensions(out first, out _) : new List<RangeExpressionSyntax>();
        firstRangeText = dims.Count == 0 ? "" : first;
        while (AtKw("signed") || AtKw("unsigned")) words.Add(Advance().Text);
        return string.Join(" ", words);
    }

    // True when the identifier at the cursor begins `name [dims] =` (an assignment or a declarator, not a type).
    bool IsAssignmentAhead()
    {
        int i = _p + 1;
        while (_t[i].Kind == TokenKind.LBracket)
        {
            int c = MatchCloseAt(i);
            if (c < 0) return false;
            i = c + 1;
        }
        return _t[i].Kind is TokenKind.Assign or TokenKind.Comma or TokenKind.RParen or TokenKind.Semicolon;
    }

    int MatchCloseAt(int open)
    {
        int save = _p;
        int c = MatchClose(open);
        _p = save;
        return c;
    }

    // After a declarator's name: unpacked dimensions and an optional `= value` that ends where `stop` holds at depth 0.
    DeclarationSyntax ParseDeclaratorTail(string typeText, Token name, string rangeText, List<RangeExpressionSyntax> packed,
        Func<Token, bool> stop, HdlExpressionParseContext valueContext, List<HdlAttributeSyntax> attrs, bool valueIsType = false)
    {
        string unpackedText = "";
        List<RangeExpressionSyntax> unpacked = At(TokenKind.LBracket)
            ? ParseDimensions(out _, out unpackedText)
            : new List<RangeExpressionSyntax>();
        ExpressionSyntax? value = null;
        string valueText = "";
        if (Accept(TokenKind.Assign))
        {
            int s = _p;
            int e = ScanTo(s, stop);
            valueText = Text(s, e);
            if (e == s)
                ErrorAt(Cur, ParseDiagnosticId.ExpectedExpressionOperand, $"Expected a value after '=', found {Describe(Cur)}.");
            else if (!valueIsType)
                value = ParseExpr(s, e, valueContext);
            _p = e;
        }
        var decl = new DeclarationSyntax(typeText, name.Text, name.Line, name.Column, rangeText, valueText)
        {
            ValueExpression = value,
            RangeExpression = packed.Count > 0 ? packed[0] : null,
            PackedDimensions = packed,
            UnpackedDimensionText = unpackedText,
            UnpackedDimensionExpression = unpacked.Count > 0 ? unpacked[0] : null,
            AllUnpackedDimensions = unpacked,
            Attributes = attrs,
            EndLine = Prev.Line,
            EndColumn = Prev.Column + Prev.Text.Length,
        };
        return decl;
    }

    // ( port {, port} ) of a module, interface or program header: ANSI declarations or non-ANSI names.
    void ParsePortList(List<PortDeclarationSyntax> ports, List<(string Name, int Line, int Column)> portNames, Action<bool> setComplete)
    {
        int close = MatchClose(_p);
        Advance();
        if (Accept(TokenKind.RParen)) return;
        bool ansi = IsAnsiPortStart();
        PortDirection direction = PortDirection.Unknown;
        string typeText = "";
        string rangeText = "";
        List<RangeExpressionSyntax> dims = new();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (!AtEnd)
        {
            List<HdlAttributeSyntax> attrs = TryParseAttributeInstances();
            if (At(TokenKind.Comma) || At(TokenKind.RParen))
            {
                ErrorAt(Cur, ParseDiagnosticId.InvalidPortDeclaration, $"Expected a port, found {Describe(Cur)}.");
                setComplete(false);
                if (Accept(TokenKind.Comma)) continue;
                Advance();
                return;
            }
            if (!ansi)
            {
                if (AtIdent)
                {
                    Token n = Advance();
                    if (!seen.Add(n.Text))
                        ErrorAt(n, ParseDiagnosticId.DuplicatePortName, $"Port '{n.Text}' is listed more than once.");
                    portNames.Add((n.Text, n.Line, n.Column));
                    if (At(TokenKind.LBracket)) ParseDimensions(out _, out _);
                }
                else if (At(TokenKind.Dot) && IsIdent(Peek()))
                {
                    // .external_name(internal_expression): the body declares the internal names, not this one
                    Advance();
                    Token n = Advance();
                    portNames.Add((n.Text, n.Line, n.Column));
                    _explicitHeaderPorts.Add(n.Text);
                    if (At(TokenKind.LParen)) { int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p; }
                }
                else if (At(TokenKind.LBrace))
                {
                    int c = MatchClose(_p);
                    setComplete(false);
                    _p = c > 0 ? c + 1 : _p + 1;
                }
                else
                {
                    ErrorAt(Cur, ParseDiagnosticId.InvalidPortDeclaration, $"Expected a port name, found {Describe(Cur)}.");
                    setComplete(false);
                    _p = close > 0 ? close : ScanTo(_p, x => false);
                    Accept(TokenKind.RParen);
                    return;
                }
            }
            else
            {
                bool newDirection = false;
                if (Cur.Kind == TokenKind.Keyword && Cur.Text is "input" or "output" or "inout" or "ref")
                {
                    direction = Cur.Text switch
                    {
                        "input" => PortDirection.Input,
                        "output" => PortDirection.Output,
                        "inout" => PortDirection.Inout,
                        _ => PortDirection.Unknown,
                    };
                    Advance();
                    newDirection = true;
                }
                string words = "";
                List<RangeExpressionSyntax> d = new();
                string r = "";
                if (AtIdent && Peek().Kind == TokenKind.Dot && IsIdent(Peek(2)) && IsIdent(Peek(3))
                    || AtKw("interface"))
                {
                    // interface_name.modport_name port_name, or a generic `interface[.modport] port_name`: no direction
                    int s = _p;
                    Advance();
                    if (At(TokenKind.Dot) && IsIdent(Peek())) { Advance(); Advance(); }
                    words = Text(s, _p);
                    if (!newDirection) direction = PortDirection.Unknown;
                }
                else if (!(AtIdent && Peek().Kind is TokenKind.Comma or TokenKind.RParen or TokenKind.Assign or TokenKind.LBracket))
                    words = ReadDataTypeWords(out d, out r);
                else if (AtIdent && Peek().Kind == TokenKind.LBracket && !newDirection)
                {
                    // `name [dims]` continues the previous port's type with unpacked dimensions
                }
                if (newDirection || words.Length > 0 || d.Count > 0)
                {
                    typeText = words;
                    dims = d;
                    rangeText = r;
                }
                if (!AtIdent)
                {
                    ErrorAt(Cur, ParseDiagnosticId.InvalidPortDeclaration, $"Expected a port name, found {Describe(Cur)}.");
                    setComplete(false);
                    _p = ScanTo(_p, x => x.Kind == TokenKind.Comma);
                    if (Accept(TokenKind.Comma)) continue;
                    Accept(TokenKind.RParen);
                    return;
                }
                Token n = Advance();
                if (!seen.Add(n.Text))
                    ErrorAt(n, ParseDiagnosticId.DuplicatePortName, $"Port '{n.Text}' is declared more than once.");
                PortDeclarationSyntax port = ParsePortTail(n, direction, typeText, rangeText, dims, isAnsi: true,
                    x => x.Kind is TokenKind.Comma or TokenKind.RParen);
                port.Attributes = attrs;
                ports.Add(port);
            }
            if (Accept(TokenKind.Comma)) continue;
            if (Accept(TokenKind.RParen)) return;
            ErrorAt(Cur, ParseDiagnosticId.ExpectedCommaOrParen, $"Expected ',' or ')' in the port list, found {Describe(Cur)}.");
            setComplete(false);
            if (close > 0) { _p = close + 1; return; }
            return;
        }
    }

    bool IsAnsiPortStart()
    {
        Token t = Cur;
        if (t.Kind == TokenKind.LParen && Peek().Kind == TokenKind.Star) return true;
        if (t.Kind == TokenKind.Keyword) return t.Text is not ("input" or "output" or "inout" or "ref") ? NetTypes.Contains(t.Text) || VariableTypes.Contains(t.Text) || t.Text is "signed" or "unsigned" or "interface" : true;
        if (IsIdent(t)) return IsIdent(Peek()) || Peek().Kind == TokenKind.Dot && IsIdent(Peek(2)) && IsIdent(Peek(3)) || Peek().Kind == TokenKind.ColonColon;
        return false;
    }

    PortDeclarationSyntax ParsePortTail(Token name, PortDirection direction, string typeText, string rangeText,
        List<RangeExpressionSyntax> packed, bool isAnsi, Func<Token, bool> stop)
    {
        string unpackedText = "";
        List<RangeExpressionSyntax> unpacked = At(TokenKind.LBracket)
            ? ParseDimensions(out _, out unpackedText)
            : new List<RangeExpressionSyntax>();
        string defaultText = "";
        ExpressionSyntax? defaultValue = null;
        if (Accept(TokenKind.Assign))
        {
            int s = _p;
            int e = ScanTo(s, stop);
            defaultText = Text(s, e);
            defaultValue = ParseExpr(s, e, HdlExpressionParseContext.Normal);
            _p = e;
        }
        PortDeclarationSyntax port = MakePort(name, direction, typeText, rangeText, isAnsi);
        port.RangeExpression = packed.Count > 0 ? packed[0] : null;
        port.PackedDimensions = packed;
        port.UnpackedDimensionText = unpackedText;
        port.UnpackedDimensionExpression = unpacked.Count > 0 ? unpacked[0] : null;
        port.AllUnpackedDimensions = unpacked;
        port.DefaultValueText = defaultText;
        port.DefaultValueExpression = defaultValue;
        port.EndLine = Prev.Line;
        port.EndColumn = Prev.Column + Prev.Text.Length;
        return port;
    }

    // ------------------------------------------------------------------ body items

    /// <summary>The design unit or generate body that items are being parsed into.</summary>
    sealed class BodyScope
    {
        public BodyScope(IHdlBodyItemTarget target, HdlBodyContext context)
        {
            Target = target;
            Context = context;
        }

        public IHdlBodyItemTarget Target { get; }
        public HdlBodyContext Context { get; }
        public bool IsProgram { get; init; }
    }

    // Items up to `endKeyword`; returns the end token, or null when the unit ended without it.
    Token? ParseBodyItems(BodyScope scope, string endKeyword)
    {
        while (!AtEnd)
        {
            if (SkipDirective()) continue;
            if (AtKw(endKeyword)) return Advance();
            Token t = Cur;
            if (t.Kind == TokenKind.Keyword)
            {
                if (t.Text is "module" or "macromodule" or "package" or "program" or "primitive" or "checker"
                    || t.Text == "interface" && !IsKw(Peek(), "class") && scope.Context != HdlBodyContext.InterfaceBody)
                {
                    if (t.Text is "module" or "macromodule" && scope.Context == HdlBodyContext.InterfaceBody)
                        ErrorAt(t, ParseDiagnosticId.ModuleInsideInterface, "A module cannot be declared inside an interface.");
                    return null;
                }
                if (DesignUnitEndKeywords.Contains(t.Text) && t.Text != "endclass")
                {
                    ErrorAt(t, ParseDiagnosticId.UnexpectedToken, $"'{t.Text}' does not close this construct; expected '{endKeyword}'.");
                    Advance();
                    return t;
                }
            }
            int before = _p;
            ParseBodyItem(scope);
            if (_p == before) Advance();
        }
        return null;
    }

    void ParseBodyItem(BodyScope scope)
    {
        List<HdlAttributeSyntax> attrs = TryParseAttributeInstances();
        Token t = Cur;
        IHdlBodyItemTarget target = scope.Target;
        if (t.Kind == TokenKind.Semicolon) { Advance(); return; }
        if (!(t.Kind == TokenKind.Keyword && t.Text is "timeunit" or "timeprecision"))
            NoteItemLine(target, t.Line);
        if (t.Kind == TokenKind.Keyword)
        {
            switch (t.Text)
            {
                case "input":
                case "output":
                case "inout":
                case "ref":
                    ParsePortDeclarationItem(target.Ports, attrs);
                    return;
                case "parameter":
                case "localparam":
                case "specparam":
                    ParseParameterDeclaration(target.Declarations, attrs);
                    return;
                case "assign":
                    ParseAssignStatement(target, attrs);
                    return;
                case "always":
                case "always_ff":
                case "always_comb":
                case "always_latch":
                case "initial":
                case "final":
                    if (scope.IsProgram && t.Text.StartsWith("always", StringComparison.Ordinal))
                        ErrorAt(t, ParseDiagnosticId.AlwaysProcedureInProgram, $"'{t.Text}' is not allowed in a program block.");
                    target.ProceduralBlocks.Add(ParseProceduralBlock(attrs));
                    return;
                case "generate":
                    ParseGenerateRegion(scope, attrs);
                    return;
                case "for":
                case "if":
                case "case":
                    ParseLooseGenerateConstruct(scope, attrs);
                    return;
                case "begin" when scope.Context == HdlBodyContext.GenerateBody:
                    ParseGenerateBlockInto(scope.Target as GenerateBodySyntax ?? new GenerateBodySyntax(), out _);
                    return;
                case "genvar":
                    ParseGenvarDeclaration(target.Declarations);
                    return;
                case "function":
                case "task":
                    target.TasksAndFunctions.Add(ParseTaskOrFunction(attrs));
                    return;
                case "typedef":
                    ParseTypedef(target.Typedefs, target.Enums, target.Structs);
                    return;
                case "import":
                    if (Peek().Kind == TokenKind.StringLiteral) { AddDpi(target, ParseDpiSubroutineDeclaration()); return; }
                    AddImport(target, ParseImportDeclaration(isExport: false));
                    return;
                case "export":
                    if (Peek().Kind == TokenKind.StringLiteral) { AddDpi(target, ParseDpiSubroutineDeclaration()); return; }
                    ParseImportDeclaration(isExport: true);
                    return;
                case "defparam":
                    target.Defparams.Add(ParseDefparamStatement());
                    return;
                case "specify":
                    if (target is ModuleDeclarationSyntax sm) sm.SpecifyBlocks.Add(ParseSpecifyBlock());
                    else ParseSpecifyBlock();
                    return;
                case "property":
                    AddProperty(target, ParsePropertyDeclaration());
                    return;
                case "sequence":
                    AddSequence(target, ParseSequenceDeclaration());
                    return;
                case "assert":
                case "assume":
                case "cover":
                case "restrict":
                    ParseAssertionItem(target, null);
                    return;
                case "clocking":
                case "default" when IsKw(Peek(), "clocking"):
                case "global" when IsKw(Peek(), "clocking"):
                    ParseClockingItem(target);
                    return;
                case "covergroup":
                    AddCovergroup(target, ParseCovergroupDeclaration());
                    return;
                case "class":
                case "virtual" when IsKw(Peek(), "class"):
                    AddClass(target, ParseClassDeclaration(attrs, isInterfaceClass: false));
                    return;
                case "interface" when IsKw(Peek(), "class"):
                    Advance();
                    AddClass(target, ParseClassDeclaration(attrs, isInterfaceClass: true));
                    return;
                case "modport":
                    if (target is InterfaceDeclarationSyntax mi) ParseModportDeclaration(mi.Modports, attrs);
                    else
                    {
                        ErrorAt(t, ParseDiagnosticId.InvalidModuleItem, "A modport can only be declared inside an interface.");
                        Advance();
                        RecoverToItemBoundary();
                    }
                    return;
                case "let":
                    LetDeclarationSyntax let = ParseLetDeclaration();
                    if (target is InterfaceDeclarationSyntax li) li.Lets.Add(let);
                    return;
                case "timeunit":
                case "timeprecision":
                    TimeScopeDeclarationSyntax? ts = ParseTimeScopeDeclaration();
                    if (ts != null) AddTimeScope(target, ts);
                    return;
                case "end":
                case "endcase":
                case "endfunction":
                case "endtask":
                case "endgenerate":
                case "join":
                case "join_any":
                case "join_none":
                case "else":
                    ErrorAt(t, ParseDiagnosticId.InvalidModuleItem, $"Unexpected '{t.Text}' here: there is no open construct for it to close.");
                    Advance();
                    return;
            }
            if (SkippedBodyItems.Contains(t.Text))
            {
                Advance();
                RecoverToItemBoundary();
                return;
            }
            if (GateTypes.Contains(t.Text))
            {
                GatePrimitiveSyntax gate = ParseGatePrimitive();
                if (target is ModuleDeclarationSyntax gm) gm.GatePrimitives.Add(gate);
                return;
            }
            if (IsDeclarationStart(t))
            {
                ParseDataDeclaration(target.Declarations, attrs, target.Enums, target.Structs);
                return;
            }
            ErrorAt(t, ParseDiagnosticId.InvalidModuleItem, $"Unexpected '{t.Text}' in {BodyName(scope)}.");
            Advance();
            RecoverToItemBoundary();
            return;
        }
        if (t.Kind == TokenKind.SystemTask)
        {
            // Elaboration system tasks ($error, $warning, $info, $fatal) as module items.
            Token sys = Advance();
            if (At(TokenKind.LParen)) { int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p + 1; }
            if (!Accept(TokenKind.Semicolon))
            {
                ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after '{sys.Text}', found {Describe(Cur)}.");
                RecoverToItemBoundary();
            }
            return;
        }
        if (IsIdent(t))
        {
            if (Peek().Kind == TokenKind.Colon && Peek(2).Kind == TokenKind.Keyword
                && Peek(2).Text is "assert" or "assume" or "cover" or "restrict")
            {
                Advance();
                Advance();
                ParseAssertionItem(target, t.Text);
                return;
            }
            if (Peek().Kind == TokenKind.Colon && Peek(2).Kind == TokenKind.Keyword && Peek(2).Text is "for" or "if" or "case" or "begin")
            {
                // A labelled generate construct: label : for (...)
                Advance();
                Advance();
                if (AtKw("begin") && scope.Context == HdlBodyContext.GenerateBody)
                    ParseGenerateBlockInto(scope.Target as GenerateBodySyntax ?? new GenerateBodySyntax(), out _);
                else if (!AtKw("begin"))
                    ParseLooseGenerateConstruct(scope, attrs);
                else
                {
                    ErrorAt(Cur, ParseDiagnosticId.InvalidModuleItem, "A 'begin' block is not a module item outside a generate construct.");
                    Advance();
                    SkipToEndKeyword("begin", "end", out _);
                }
                return;
            }
            switch (ClassifyIdentifierItem())
            {
                case HdlBodyItemCategory.Instantiation:
                    ParseModuleInstantiation(target, attrs);
                    return;
                case HdlBodyItemCategory.TypedDeclaration:
                    ParseDataDeclaration(target.Declarations, attrs, target.Enums, target.Structs);
                    return;
                case HdlBodyItemCategory.AssignmentMissingKeyword:
                    ErrorAt(t, ParseDiagnosticId.MissingContinuousAssignKeyword,
                        $"'{t.Text} = ...' is not a module item; a continuous assignment needs the 'assign' keyword.");
                    RecoverToItemBoundary();
                    return;
            }
        }
        ErrorAt(t, ParseDiagnosticId.InvalidModuleItem, $"Unexpected {Describe(t)} in {BodyName(scope)}.");
        Advance();
        RecoverToItemBoundary();
    }

    static string BodyName(BodyScope scope) => scope.Context switch
    {
        HdlBodyContext.InterfaceBody => "interface body",
        HdlBodyContext.GenerateBody => "generate block",
        HdlBodyContext.CheckerBody => "checker body",
        HdlBodyContext.PackageBody => "package body",
        _ => scope.IsProgram ? "program body" : "module body",
    };

    // Decides what an item that starts with an identifier is.
    HdlBodyItemCategory ClassifyIdentifierItem()
    {
        int i = _p + 1;
        while (_t[i].Kind == TokenKind.ColonColon && IsIdent(_t[i + 1])) i += 2;
        Token next = _t[i];
        if (next.Kind == TokenKind.Hash) return HdlBodyItemCategory.Instantiation;
        if (next.Kind is TokenKind.Assign) return HdlBodyItemCategory.AssignmentMissingKeyword;
        if (next.Kind == TokenKind.LParen) return HdlBodyItemCategory.Instantiation;
        if (next.Kind == TokenKind.Dot || next.Kind == TokenKind.LBracket)
        {
            // `name[...] =` / `name.x =` is an assignment missing `assign`; `type [dims] name` a declaration.
            int j = i;
            while (_t[j].Kind is TokenKind.LBracket or TokenKind.Dot)
            {
                if (_t[j].Kind == TokenKind.Dot) { j += 2; continue; }
                int c = MatchCloseAt(j);
                if (c < 0) return HdlBodyItemCategory.UnrecognizedIdentifierConstruct;
                j = c + 1;
            }
            if (_t[j].Kind == TokenKind.Assign) return HdlBodyItemCategory.AssignmentMissingKeyword;
            if (IsIdent(_t[j])) return HdlBodyItemCategory.TypedDeclaration;
            return HdlBodyItemCategory.UnrecognizedIdentifierConstruct;
        }
        if (IsIdent(next))
        {
            // type name ... ; or module_type instance_name [array] ( ... )
            int j = i + 1;
            while (_t[j].Kind == TokenKind.LBracket)
            {
                int c = MatchCloseAt(j);
                if (c < 0) break;
                j = c + 1;
            }
            return _t[j].Kind == TokenKind.LParen ? HdlBodyItemCategory.Instantiation : HdlBodyItemCategory.TypedDeclaration;
        }
        return HdlBodyItemCategory.UnrecognizedIdentifierConstruct;
    }

    bool IsDeclarationStart(Token t)
    {
        if (t.Kind != TokenKind.Keyword) return false;
        return NetTypes.Contains(t.Text) || VariableTypes.Contains(t.Text)
            || t.Text is "struct" or "union" or "enum" or "const" or "static" or "automatic" or "rand" or "randc"
                or "signed" or "unsigned" or "interconnect"
            || t.Text == "virtual" && !IsKw(Peek(), "class")
            || t.Text is "parameter" or "localparam";
    }

    // True when the identifier at the cursor starts `type name ...` (a declaration with a user-defined type).
    bool LooksLikeDeclaration()
    {
        if (!AtIdent) return false;
        return ClassifyIdentifierItem() == HdlBodyItemCategory.TypedDeclaration;
    }

    void NoteItemLine(IHdlBodyItemTarget target, int line)
    {
        switch (target)
        {
            case ModuleDeclarationSyntax m: m.FirstNonTimeItemLine = Math.Min(m.FirstNonTimeItemLine, line); break;
            case InterfaceDeclarationSyntax i: i.FirstNonTimeItemLine = Math.Min(i.FirstNonTimeItemLine, line); break;
        }
    }

    static void AddImport(IHdlBodyItemTarget target, ImportDeclarationSyntax import)
    {
        switch (target)
        {
            case ModuleDeclarationSyntax m: m.Imports.Add(import); break;
            case InterfaceDeclarationSyntax i: i.Imports.Add(import); break;
        }
    }

    static void AddDpi(IHdlBodyItemTarget target, DpiSubroutineDeclarationSyntax dpi)
    {
        switch (target)
        {
            case ModuleDeclarationSyntax m: m.DpiSubroutines.Add(dpi); break;
            case InterfaceDeclarationSyntax i: i.DpiSubroutines.Add(dpi); break;
        }
    }

    static void AddProperty(IHdlBodyItemTarget target, PropertyDeclarationSyntax p)
    {
        switch (target)
        {
            case ModuleDeclarationSyntax m: m.Properties.Add(p); break;
            case InterfaceDeclarationSyntax i: i.Properties.Add(p); break;
        }
    }

    static void AddSequence(IHdlBodyItemTarget target, SequenceDeclarationSyntax s)
    {
        switch (target)
        {
            case ModuleDeclarationSyntax m: m.Sequences.Add(s); break;
            case InterfaceDeclarationSyntax i: i.Sequences.Add(s); break;
        }
    }

    static void AddCovergroup(IHdlBodyItemTarget target, CovergroupDeclarationSyntax c)
    {
        switch (target)
        {
            case ModuleDeclarationSyntax m: m.Covergroups.Add(c); break;
            case InterfaceDeclarationSyntax i: i.Covergroups.Add(c); break;
        }
    }

    static void AddClass(IHdlBodyItemTarget target, ClassDeclarationSyntax c)
    {
        switch (target)
        {
            case ModuleDeclarationSyntax m: m.Classes.Add(c); break;
            case InterfaceDeclarationSyntax i: i.Classes.Add(c); break;
        }
    }

    static void AddTimeScope(IHdlBodyItemTarget target, TimeScopeDeclarationSyntax ts)
    {
        switch (target)
        {
            case ModuleDeclarationSyntax m: m.TimeScopeDeclarations.Add(ts); break;
            case InterfaceDeclarationSyntax i: i.TimeScopeDeclarations.Add(ts); break;
        }
    }

    // input/output/inout [type] [range] name {, name} ;  (non-ANSI body declaration)
    void ParsePortDeclarationItem(List<PortDeclarationSyntax> ports, List<HdlAttributeSyntax> attrs)
    {
        Token dirTok = Advance();
        PortDirection direction = dirTok.Text switch
        {
            "input" => PortDirection.Input,
            "output" => PortDirection.Output,
            "inout" => PortDirection.Inout,
            _ => PortDirection.Unknown,
        };
        string typeText = ReadDataTypeWords(out List<RangeExpressionSyntax> dims, out string rangeText);
        while (true)
        {
            if (!AtIdent)
            {
                ErrorAt(Cur, ParseDiagnosticId.InvalidPortDeclaration, $"Expected a port name after '{dirTok.Text}', found {Describe(Cur)}.");
                RecoverToItemBoundary();
                return;
            }
            Token name = Advance();
            PortDeclarationSyntax port = ParsePortTail(name, direction, typeText, rangeText, dims, isAnsi: false, IsCommaOrSemi);
            port.Attributes = attrs;
            ports.Add(port);
            if (Accept(TokenKind.Comma)) continue;
            if (Accept(TokenKind.Semicolon)) return;
            ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after the port declaration, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return;
        }
    }

    // parameter|localparam [type] [signed] [range] name = value {, name = value} ;
    void ParseParameterDeclaration(List<DeclarationSyntax> declarations, List<HdlAttributeSyntax> attrs)
    {
        Token kw = Advance();
        var made = new List<DeclarationSyntax>();
        var ends = new List<Token>();
        var commas = new List<Token>();
        bool isType = AcceptKw("type");
        List<RangeExpressionSyntax> dims = new();
        string rangeText = "";
        string words = isType ? "" : ReadDataTypeWords(out dims, out rangeText);
        while (true)
        {
            if (!AtIdent)
            {
                ErrorAt(Cur, isType ? ParseDiagnosticId.ExpectedTypeParameterName : ParseDiagnosticId.ExpectedParameterName,
                    $"Expected a parameter name after '{kw.Text}', found {Describe(Cur)}.");
                RecoverToItemBoundary();
                return;
            }
            Token name = Advance();
            DeclarationSyntax decl = ParseDeclaratorTail(Join(kw.Text, words), name, rangeText, dims, IsCommaOrSemi,
                HdlExpressionParseContext.Parameter, attrs, valueIsType: isType);
            decl.IsTypeParameter = isType;
            decl.ExtentStartLine = kw.Line;
            decl.ExtentStartColumn = kw.Column;
            declarations.Add(decl);
            made.Add(decl);
            ends.Add(Prev);
            if (At(TokenKind.Comma)) { commas.Add(Advance()); continue; }
            if (At(TokenKind.Semicolon))
            {
                SetGeometry(made, ends, commas, kw, Advance());
                return;
            }
            ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after the parameter declaration, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return;
        }
    }

    void ParseGenvarDeclaration(List<DeclarationSyntax> declarations)
    {
        Advance();
        while (AtIdent)
        {
            Token name = Advance();
            declarations.Add(new DeclarationSyntax("genvar", name.Text, name.Line, name.Column)
            {
                EndLine = name.Line,
                EndColumn = name.Column + name.Text.Length,
            });
            if (!Accept(TokenKind.Comma)) break;
        }
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after the genvar declaration, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
    }

    // net/variable declaration: [qualifiers] type [strength] [range] [#delay] name [dims] [= value] {, ...} ;
    void ParseDataDeclaration(List<DeclarationSyntax> declarations, List<HdlAttributeSyntax> attrs,
        List<EnumDeclarationSyntax>? enums, List<StructDeclarationSyntax>? structs)
    {
        Token first = Cur;
        if (AtKw("parameter") || AtKw("localparam")) { ParseParameterDeclaration(declarations, attrs); return; }
        if (AtKw("virtual"))
        {
            ParseVirtualInterfaceDeclaration(declarations, attrs);
            return;
        }
        var prefix = new List<string>();
        while (Cur.Kind == TokenKind.Keyword && Cur.Text is "const" or "static" or "automatic" or "rand" or "randc" or "var")
        {
            if (AtKw("var") && (IsIdent(Peek()) && !IsIdent(Peek(2)) && Peek(2).Kind != TokenKind.LBracket)) break;
            prefix.Add(Advance().Text);
        }
        if (AtKw("struct") || AtKw("union") || AtKw("enum"))
        {
            ParseInlineAggregateDeclaration(enums, structs);
            return;
        }
        NetStrengthSyntax? strength = null;
        string words;
        List<RangeExpressionSyntax> dims;
        string rangeText;
        if (Cur.Kind == TokenKind.Keyword && NetTypes.Contains(Cur.Text))
        {
            string net = Advance().Text;
            if (At(TokenKind.LParen) && Peek().Kind == TokenKind.Keyword && StrengthWords.Contains(Peek().Text))
                strength = ParseStrength();
            string rest = ReadDataTypeWords(out dims, out rangeText);
            words = Join(net, rest);
        }
        else
            words = ReadDataTypeWords(out dims, out rangeText);
        words = Join(string.Join(" ", prefix), words);
        if (words.Length == 0 && dims.Count == 0)
        {
            ErrorAt(first, ParseDiagnosticId.MalformedVariableDeclaration, $"Expected a data type, found {Describe(first)}.");
            Advance();
            RecoverToItemBoundary();
            return;
        }
        if (At(TokenKind.Hash)) SkipDelay();
        if (words is "real" or "realtime" or "shortreal" && dims.Count > 0)
            ErrorAt(first, ParseDiagnosticId.RealDeclarationCannotHaveRange, $"A '{words}' declaration cannot have a packed range.");
        if (words == "void")
            ErrorAt(first, ParseDiagnosticId.VoidObjectDeclaration, "'void' is not a legal type for a data object.");
        var made = new List<DeclarationSyntax>();
        var ends = new List<Token>();
        var commas = new List<Token>();
        while (true)
        {
            if (!AtIdent)
            {
                bool isNet = NetTypes.Contains(words.Split(' ')[0]);
                ErrorAt(Cur, isNet ? ParseDiagnosticId.MalformedNetDeclaration : ParseDiagnosticId.MalformedVariableDeclaration,
                    $"Expected a name in the declaration, found {Describe(Cur)}.");
                RecoverToItemBoundary();
                return;
            }
            Token name = Advance();
            DeclarationSyntax decl = ParseDeclaratorTail(words, name, rangeText, dims, IsCommaOrSemi, HdlExpressionParseContext.Normal, attrs);
            decl.Strength = strength;
            decl.ExtentStartLine = first.Line;
            decl.ExtentStartColumn = first.Column;
            declarations.Add(decl);
            made.Add(decl);
            ends.Add(Prev);
            if (At(TokenKind.Comma)) { commas.Add(Advance()); continue; }
            if (At(TokenKind.Semicolon))
            {
                SetGeometry(made, ends, commas, first, Advance());
                return;
            }
            ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after the declaration of '{name.Text}', found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return;
        }
    }

    // Where each declarator of one `type a, b, c;` statement sits, for edits that remove one name.
    static void SetGeometry(List<DeclarationSyntax> made, List<Token> ends, List<Token> commas, Token first, Token semi)
    {
        for (int i = 0; i < made.Count; i++)
        {
            Token? before = i > 0 ? commas[i - 1] : null;
            Token? after = i < commas.Count ? commas[i] : null;
            made[i].Geometry = new DeclaratorGeometry(i, made.Count, first.Line, first.Column, semi.Line, semi.Column + 1,
                ends[i].Line, ends[i].Column + ends[i].Text.Length,
                before?.Line ?? 0, before?.Column ?? 0, after?.Line ?? 0, after?.Column ?? 0);
        }
    }

    // virtual [interface] if_name[.modport] name {, name};
    void ParseVirtualInterfaceDeclaration(List<DeclarationSyntax> declarations, List<HdlAttributeSyntax> attrs)
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "A virtual interface declaration");
        AcceptKw("interface");
        int s = _p;
        if (!AtIdent)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedVariableDeclaration, $"Expected an interface name after 'virtual', found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return;
        }
        Advance();
        if (At(TokenKind.Hash) && Peek().Kind == TokenKind.LParen) { Advance(); int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p; }
        if (At(TokenKind.Dot) && IsIdent(Peek())) { Advance(); Advance(); }
        string type = "virtual " + Text(s, _p);
        while (AtIdent)
        {
            Token name = Advance();
            declarations.Add(ParseDeclaratorTail(type, name, "", new List<RangeExpressionSyntax>(), IsCommaOrSemi, HdlExpressionParseContext.Normal, attrs));
            if (!Accept(TokenKind.Comma)) break;
        }
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after the virtual interface declaration, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
    }

    NetStrengthSyntax ParseStrength()
    {
        Token open = Cur;
        int c = MatchClose(_p);
        // The strengths inside the parentheses: "strong0, pull1".
        string text = c > 0 ? Text(_p + 1, c) : "";
        string first = Peek().Text;
        NetStrengthKind kind = first is "small" or "medium" or "large" ? NetStrengthKind.Charge
            : StrengthWords.Contains(first) ? NetStrengthKind.Drive : NetStrengthKind.Unrecognized;
        _p = c > 0 ? c + 1 : _p + 1;
        return new NetStrengthSyntax(kind, text, open.Line, open.Column);
    }

    // #delay: a number, an identifier, or a parenthesised list.
    string SkipDelay()
    {
        int s = _p;
        Advance();
        if (At(TokenKind.LParen))
        {
            int c = MatchClose(_p);
            _p = c > 0 ? c + 1 : _p + 1;
        }
        else if (!AtEnd)
            Advance();
        return Text(s, _p);
    }

    // ------------------------------------------------------------------ continuous assignment, instantiation, defparam, gates

    // assign [strength] [#delay] lhs = rhs {, lhs = rhs} ;
    void ParseAssignStatement(IHdlBodyItemTarget target, List<HdlAttributeSyntax> attrs)
    {
        Advance();
        if (At(TokenKind.LParen) && Peek().Kind == TokenKind.Keyword && StrengthWords.Contains(Peek().Text)) ParseStrength();
        if (At(TokenKind.Hash)) SkipDelay();
        while (true)
        {
            Token start = Cur;
            var (lhs, lhsText) = ParseExprUntil(x => x.Kind == TokenKind.Assign || x.Kind == TokenKind.Comma, HdlExpressionParseContext.Lhs);
            if (!Accept(TokenKind.Assign))
            {
                ErrorAt(Cur, ParseDiagnosticId.ExpectedAssignmentOperator, $"Expected '=' in the continuous assignment, found {Describe(Cur)}.");
                RecoverToItemBoundary();
                return;
            }
            var (rhs, rhsText) = ParseExprUntil(x => x.Kind == TokenKind.Comma, HdlExpressionParseContext.Rhs);
            if (rhsText.Length == 0)
                ErrorAt(Cur, ParseDiagnosticId.ExpectedExpressionOperand, $"Expected an expression after '=', found {Describe(Cur)}.");
            target.Assignments.Add(new AssignmentSyntax(lhsText, rhsText, start.Line, start.Column)
            {
                LhsExpression = lhs,
                RhsExpression = rhs,
                EndLine = Prev.Line,
                EndColumn = Prev.Column + Prev.Text.Length,
                Attributes = attrs,
            });
            if (Accept(TokenKind.Comma)) continue;
            if (Accept(TokenKind.Semicolon)) return;
            ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolonAfterAssign, $"Expected ';' after the continuous assignment, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return;
        }
    }

    // module_type [#(overrides)] name [range] (connections) {, name [range] (connections)} ;
    void ParseModuleInstantiation(IHdlBodyItemTarget target, List<HdlAttributeSyntax> attrs)
    {
        Token typeTok = Cur;
        int typeStart = _p;
        Advance();
        while (At(TokenKind.ColonColon) && IsIdent(Peek())) { Advance(); Advance(); }
        string moduleType = Text(typeStart, _p);
        string overrideText = "";
        var overrides = new List<ParameterOverrideSyntax>();
        if (At(TokenKind.Hash))
        {
            Advance();
            if (At(TokenKind.LParen))
            {
                int close = MatchClose(_p);
                overrideText = close > 0 ? Text(_p + 1, close) : "";
                ParseConnectionList(close, (formal, text, expr, tok) =>
                {
                    var o = new ParameterOverrideSyntax(formal, text, tok.Line, tok.Column) { ValueExpression = expr };
                    o.IsTypeLikeValue = expr == null && text.Length > 0;
                    overrides.Add(o);
                }, HdlExpressionParseContext.Parameter, out _, out _);
            }
            else if (!AtEnd)
            {
                Token v = Advance();
                overrideText = v.Text;
                overrides.Add(new ParameterOverrideSyntax("", v.Text, v.Line, v.Column) { ValueExpression = ParseExpr(_p - 1, _p, HdlExpressionParseContext.Parameter) });
            }
        }
        bool first = true;
        while (true)
        {
            Token nameTok = Cur;
            string instanceName = "";
            if (AtIdent) instanceName = Advance().Text;
            else if (!At(TokenKind.LParen) || first == false)
            {
                ErrorAt(Cur, ParseDiagnosticId.MissingInstanceName, $"Expected an instance name for '{moduleType}', found {Describe(Cur)}.");
                RecoverToItemBoundary();
                return;
            }
            else
                ErrorAt(Cur, ParseDiagnosticId.MissingInstanceName, $"The instance of '{moduleType}' has no instance name.");
            var inst = new ModuleInstantiationSyntax(moduleType, instanceName, nameTok.Line, nameTok.Column, overrideText)
            {
                TypeNameLine = typeTok.Line,
                TypeNameColumn = typeTok.Column,
                ExtentStartLine = typeTok.Line,
                ExtentStartColumn = typeTok.Column,
                Attributes = attrs,
            };
            inst.ParameterOverrides.AddRange(overrides);
            if (At(TokenKind.LBracket)) inst.ArrayRange = ParseDimension(out _);
            if (!At(TokenKind.LParen))
            {
                ErrorAt(Cur, ParseDiagnosticId.UnexpectedToken,
                    $"Expected '(' to start the port connections of '{instanceName}', found {Describe(Cur)}.");
                target.Instantiations.Add(inst);
                RecoverToItemBoundary();
                return;
            }
            int close = MatchClose(_p);
            bool complete = ParseConnectionList(close, (formal, text, expr, tok) =>
            {
                inst.PortConnections.Add(new PortConnectionSyntax(formal, text, tok.Line, tok.Column) { ActualExpression = expr });
                if (text.Length > 0) target.InstantiationPortExprs.Add((text, tok.Line, tok.Column));
            }, HdlExpressionParseContext.PortConnection, out bool wildcard, out _);
            inst.HasWildcardConnection = wildcard;
            inst.HasCompleteConnectionList = complete;
            inst.EndLine = Prev.Line;
            inst.EndColumn = Prev.Column + Prev.Text.Length;
            target.Instantiations.Add(inst);
            first = false;
            if (Accept(TokenKind.Comma)) continue;
            if (Accept(TokenKind.Semicolon)) return;
            ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolonAfterInstantiation, $"Expected ';' after the instance '{instanceName}', found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return;
        }
    }

    // A parameter value written as a data type (`logic [7:0]`, `int unsigned`): kept as text, not parsed as an expression.
    bool IsTypeValue(int start, int end, HdlExpressionParseContext context) =>
        context == HdlExpressionParseContext.Parameter && _t[start].Kind == TokenKind.Keyword
        && (VariableTypes.Contains(_t[start].Text) || NetTypes.Contains(_t[start].Text) || _t[start].Text is "struct" or "enum" or "union" or "type")
        && _t[start + 1].Kind != TokenKind.Apostrophe;

    // ( .name(expr), .name, .*, expr, ... ) — calls `add` for each connection; returns true when the list closed cleanly.
    bool ParseConnectionList(int close, Action<string, string, ExpressionSyntax?, Token> add, HdlExpressionParseContext context,
        out bool wildcard, out bool named)
    {
        wildcard = false;
        named = false;
        Advance();
        if (Accept(TokenKind.RParen)) return true;
        bool ok = true;
        while (!AtEnd)
        {
            TryParseAttributeInstances();
            Token start = Cur;
            if (At(TokenKind.Dot) && Peek().Kind == TokenKind.Star)
            {
                Advance();
                Advance();
                wildcard = true;
            }
            else if (At(TokenKind.Dot))
            {
                named = true;
                Advance();
                if (!AtIdent && !At(TokenKind.Keyword))
                {
                    ErrorAt(Cur, ParseDiagnosticId.InvalidPortConnectionSeparator, $"Expected a port name after '.', found {Describe(Cur)}.");
                    ok = false;
                    break;
                }
                Token formal = Advance();
                if (At(TokenKind.LParen))
                {
                    int c = MatchClose(_p);
                    if (c < 0)
                    {
                        ErrorAt(Cur, ParseDiagnosticId.ExpectedClosingParen, $"Expected ')' to close the connection of '{formal.Text}'.");
                        ok = false;
                        break;
                    }
                    string text = Text(_p + 1, c);
                    ExpressionSyntax? expr = c > _p + 1 && !IsTypeValue(_p + 1, c, context) ? ParseExpr(_p + 1, c, context) : null;
                    add(formal.Text, text, expr, start);
                    _p = c + 1;
                }
                else
                {
                    // .name — implicit connection to the signal of the same name
                    add(formal.Text, formal.Text, ParseExpr(_p - 1, _p, context), start);
                }
            }
            else if (At(TokenKind.Comma) || At(TokenKind.RParen))
                add("", "", null, start);
            else
            {
                int e = ScanTo(_p, x => x.Kind == TokenKind.Comma);
                string text = Text(_p, e);
                ExpressionSyntax? expr = IsTypeValue(_p, e, context) ? null : ParseExpr(_p, e, context);
                add("", text, expr, start);
                _p = e;
            }
            if (Accept(TokenKind.Comma)) continue;
            if (Accept(TokenKind.RParen)) return ok;
            ErrorAt(Cur, At(TokenKind.Semicolon) ? ParseDiagnosticId.ExpectedClosingParen : ParseDiagnosticId.InvalidPortConnectionSeparator,
                $"Expected ',' or ')' in the connection list, found {Describe(Cur)}.");
            ok = false;
            break;
        }
        if (close > 0 && close >= _p) _p = close + 1;
        return false;
    }

    // defparam path.name = value {, path.name = value} ;
    DefparamStatementSyntax ParseDefparamStatement()
    {
        Token kw = Advance();
        var stmt = new DefparamStatementSyntax(kw.Line, kw.Column);
        while (true)
        {
            Token start = Cur;
            var segments = new List<string>();
            int s = _p;
            while (AtIdent)
            {
                int seg = _p;
                Advance();
                if (At(TokenKind.LBracket)) { int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p + 1; }
                segments.Add(Text(seg, _p));
                if (!Accept(TokenKind.Dot)) break;
            }
            string targetText = Text(s, _p);
            if (segments.Count < 1 || !Accept(TokenKind.Assign))
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedDefparam, $"Expected 'path.parameter = value' in defparam, found {Describe(Cur)}.");
                RecoverToItemBoundary();
                return stmt;
            }
            var (value, valueText) = ParseExprUntil(x => x.Kind == TokenKind.Comma, HdlExpressionParseContext.Parameter);
            stmt.Assignments.Add(new DefparamAssignmentSyntax(segments, targetText, valueText, start.Line, start.Column) { ValueExpression = value });
            if (Accept(TokenKind.Comma)) continue;
            if (Accept(TokenKind.Semicolon)) return stmt;
            ErrorAt(Cur, ParseDiagnosticId.MalformedDefparam, $"Expected ';' after the defparam assignment, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return stmt;
        }
    }

    // gate_type [strength] [#delay] [name [range]] (terminals) {, ...} ;
    GatePrimitiveSyntax ParseGatePrimitive()
    {
        Token kw = Advance();
        var gate = new GatePrimitiveSyntax(kw.Text, kw.Line, kw.Column);
        if (At(TokenKind.LParen) && Peek().Kind == TokenKind.Keyword && StrengthWords.Contains(Peek().Text))
            gate.StrengthText = ParseStrength().Text;
        if (At(TokenKind.Hash)) gate.DelayText = SkipDelay();
        while (true)
        {
            var instance = new GateInstanceSyntax { Line = Cur.Line, Column = Cur.Column };
            if (AtIdent)
            {
                instance.Name = Advance().Text;
                if (At(TokenKind.LBracket)) ParseDimension(out _);
            }
            if (!At(TokenKind.LParen))
            {
                ErrorAt(Cur, ParseDiagnosticId.ExpectedGateTerminalList, $"Expected '(' to start the terminal list of '{kw.Text}', found {Describe(Cur)}.");
                RecoverToItemBoundary();
                return gate;
            }
            int close = MatchClose(_p);
            Advance();
            while (!AtEnd && _p != close)
            {
                Token s = Cur;
                int e = ScanTo(_p, x => x.Kind == TokenKind.Comma);
                instance.Terminals.Add((Text(_p, e), s.Line, s.Column));
                ParseExpr(_p, e, HdlExpressionParseContext.PortConnection);
                _p = e;
                if (!Accept(TokenKind.Comma)) break;
            }
            if (!Accept(TokenKind.RParen))
            {
                ErrorAt(Cur, ParseDiagnosticId.ExpectedClosingParen, $"Expected ')' to close the terminal list, found {Describe(Cur)}.");
                RecoverToItemBoundary();
                gate.Instances.Add(instance);
                return gate;
            }
            int min = kw.Text is "pullup" or "pulldown" ? 1 : kw.Text.StartsWith("tran", StringComparison.Ordinal) || kw.Text.StartsWith("rtran", StringComparison.Ordinal) ? 2 : 2;
            if (instance.Terminals.Count < min)
                ErrorAt(kw, ParseDiagnosticId.GateTerminalCount, $"'{kw.Text}' needs at least {min} terminal(s); {instance.Terminals.Count} given.");
            gate.Instances.Add(instance);
            if (Accept(TokenKind.Comma)) continue;
            if (!Accept(TokenKind.Semicolon))
            {
                ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after the gate instance, found {Describe(Cur)}.");
                RecoverToItemBoundary();
            }
            return gate;
        }
    }

    // ------------------------------------------------------------------ generate constructs

    void ParseGenerateRegion(BodyScope scope, List<HdlAttributeSyntax> attrs)
    {
        Token kw = Advance();
        if (scope.Target is GenerateBodySyntax inner)
        {
            // A generate region nested in a generate body adds its items to that body.
            if (ParseBodyItems(new BodyScope(inner, HdlBodyContext.GenerateBody), "endgenerate") == null)
                ErrorAt(Cur, ParseDiagnosticId.MissingEndGenerate, $"Expected 'endgenerate', found {Describe(Cur)}.");
            return;
        }
        var region = new GenerateRegionSyntax(kw.Line, kw.Column, kw.Line) { Attributes = attrs };
        Token? end = ParseBodyItems(new BodyScope(region.Body, HdlBodyContext.GenerateBody), "endgenerate");
        region.EndLine = end?.Line ?? Prev.Line;
        if (end == null)
            ErrorAt(Cur, ParseDiagnosticId.MissingEndGenerate, $"Expected 'endgenerate' to close the generate region opened on line {kw.Line}, found {Describe(Cur)}.");
        AddGenerateRegion(scope.Target, region);
    }

    static void AddGenerateRegion(IHdlBodyItemTarget target, GenerateRegionSyntax region)
    {
        switch (target)
        {
            case ModuleDeclarationSyntax m: m.GenerateRegions.Add(region); break;
            case InterfaceDeclarationSyntax i: i.GenerateRegions.Add(region); break;
        }
    }

    // A for/if/case generate construct written without `generate`: inside a generate body it is nested there,
    // at module level it forms a generate region of its own.
    void ParseLooseGenerateConstruct(BodyScope scope, List<HdlAttributeSyntax> attrs)
    {
        Token kw = Cur;
        if (scope.Target is GenerateBodySyntax body)
        {
            ParseGenerateConstruct(body, attrs);
            return;
        }
        var region = new GenerateRegionSyntax(kw.Line, kw.Column, kw.Line) { Attributes = attrs };
        ParseGenerateConstruct(region.Body, attrs);
        region.EndLine = Prev.Line;
        AddGenerateRegion(scope.Target, region);
    }

    void ParseGenerateConstruct(GenerateBodySyntax into, List<HdlAttributeSyntax> attrs)
    {
        if (!Enter()) { RecoverToItemBoundary(); return; }
        try
        {
            if (AtKw("for")) TryParseGenerateFor(into, attrs);
            else if (AtKw("if")) TryParseGenerateIf(into, attrs);
            else TryParseGenerateCase(into, attrs);
        }
        finally { Leave(); }
    }

    // for ( [genvar] i = init ; i op bound ; step ) generate_block
    void TryParseGenerateFor(GenerateBodySyntax into, List<HdlAttributeSyntax> attrs)
    {
        Advance();
        if (!Expect(TokenKind.LParen, ParseDiagnosticId.ExpectedOpenParenAfterFor, "'(' after 'for'")) { RecoverToItemBoundary(); return; }
        int close = MatchClose(_p - 1);
        bool inlineGenvar = AcceptKw("genvar");
        if (!AtIdent)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedForLoopHeader, $"Expected the loop variable in the generate-for header, found {Describe(Cur)}.");
            SkipGenerateForRest(close);
            return;
        }
        Token genvar = Advance();
        if (!Expect(TokenKind.Assign, ParseDiagnosticId.MalformedForLoopHeader, $"'=' after '{genvar.Text}'")) { SkipGenerateForRest(close); return; }
        var (init, _) = ParseExprUntil(x => false, HdlExpressionParseContext.Constant);
        if (!Expect(TokenKind.Semicolon, ParseDiagnosticId.ExpectedFirstSemicolonInFor, "';' after the loop initialisation")) { SkipGenerateForRest(close); return; }
        int condStart = _p;
        int condEnd = ScanTo(condStart, x => false);
        string compareOp = "";
        ExpressionSyntax? bound = null;
        for (int i = condStart; i < condEnd; i++)
        {
            if (_t[i].Kind is TokenKind.LessThan or TokenKind.LessEqual or TokenKind.GreaterThan or TokenKind.GreaterEqual or TokenKind.NotEqual)
            {
                if (i == condStart + 1 && _t[condStart].Text == genvar.Text)
                {
                    compareOp = _t[i].Text;
                    bound = ParseExpr(i + 1, condEnd, HdlExpressionParseContext.Constant);
                }
                break;
            }
        }
        if (bound == null) bound = ParseExpr(condStart, condEnd, HdlExpressionParseContext.Constant);
        _p = condEnd;
        if (!Expect(TokenKind.Semicolon, ParseDiagnosticId.ExpectedSecondSemicolonInFor, "';' after the loop condition")) { SkipGenerateForRest(close); return; }
        int stepStart = _p;
        int stepEnd = close > 0 ? close : ScanTo(stepStart, x => false);
        (string stepOp, ExpressionSyntax? step) = ParseGenerateStep(stepStart, stepEnd, genvar.Text);
        _p = stepEnd;
        if (!Expect(TokenKind.RParen, ParseDiagnosticId.ExpectedCloseParenAfterFor, "')' to close the generate-for header")) { RecoverToItemBoundary(); return; }
        var loop = new GenerateForSyntax(genvar.Text, genvar.Line, genvar.Column,
            init ?? new MissingExpressionSyntax(genvar.Line, genvar.Column), compareOp,
            bound ?? new MissingExpressionSyntax(genvar.Line, genvar.Column), stepOp,
            step ?? new MissingExpressionSyntax(genvar.Line, genvar.Column), null)
        {
            HasInlineGenvar = inlineGenvar,
            Attributes = attrs,
        };
        loop.BlockLabel = ParseGenerateItemBody(loop.Body);
        into.NestedForLoops.Add(loop);
    }

    // After a broken generate-for header the body is still parsed, so that its diagnostics are found, and not kept.
    void SkipGenerateForRest(int close)
    {
        if (close < 0) { RecoverToItemBoundary(); return; }
        _p = close + 1;
        ParseGenerateItemBody(new GenerateBodySyntax());
    }

    // The step of a generate-for: i++ / i-- / ++i / i += k / i -= k / i = i + k / i = i - k / i = expr.
    (string Op, ExpressionSyntax? Value) ParseGenerateStep(int start, int end, string genvar)
    {
        if (end <= start)
        {
            ErrorAt(_t[start], ParseDiagnosticId.MalformedForLoopHeader, "The generate-for header has no step.");
            return ("", null);
        }
        Token a = _t[start];
        bool plusplus(int i) => i + 1 < end && _t[i].Kind == _t[i + 1].Kind && _t[i].Kind is TokenKind.Plus or TokenKind.Minus;
        if (a.Text == genvar && plusplus(start + 1) && start + 3 == end)
            return (_t[start + 1].Text, One(_t[start + 1]));
        if (plusplus(start) && start + 3 == end && _t[start + 2].Text == genvar)
            return (a.Text, One(a));
        if (a.Text == genvar && start + 2 < end && _t[start + 1].Kind is TokenKind.Plus or TokenKind.Minus or TokenKind.Star or TokenKind.Slash
            && _t[start + 2].Kind == TokenKind.Assign)
            return (_t[start + 1].Text, ParseExpr(start + 3, end, HdlExpressionParseContext.Constant));
        if (a.Text == genvar && start + 1 < end && _t[start + 1].Kind == TokenKind.Assign)
        {
            int r = start + 2;
            if (r + 1 < end && _t[r].Text == genvar && _t[r + 1].Kind is TokenKind.Plus or TokenKind.Minus or TokenKind.Star or TokenKind.Slash
                or TokenKind.ShiftLeft or TokenKind.ShiftRight)
                return (_t[r + 1].Text, ParseExpr(r + 2, end, HdlExpressionParseContext.Constant));
            return ("=", ParseExpr(r, end, HdlExpressionParseContext.Constant));
        }
        ErrorAt(a, ParseDiagnosticId.MalformedForLoopHeader, $"The generate-for step must assign the loop variable '{genvar}'.");
        return ("", ParseExpr(start, end, HdlExpressionParseContext.Constant));
    }

    ExpressionSyntax? One(Token at)
    {
        var one = new List<Token> { new Token(TokenKind.IntegerLiteral, "1", at.Line, at.Column, at.StartOffset, at.EndOffset) };
        HdlExpressionParseResult r = HdlExpressionParser.Parse(one, _lang, HdlExpressionParseContext.Constant,
            new HdlExpressionParseAnchor(at.Line, at.Column), _ct, _budget);
        return r.Expression;
    }

    // begin [: label] items end [: label], or a single item; returns the block label.
    string? ParseGenerateItemBody(GenerateBodySyntax body)
    {
        if (AtKw("begin")) return ParseGenerateBlockInto(body, out _);
        if (AtIdent && Peek().Kind == TokenKind.Colon && IsKw(Peek(2), "begin"))
        {
            string label = Advance().Text;
            Advance();
            ParseGenerateBlockInto(body, out _);
            return label;
        }
        var scope = new BodyScope(body, HdlBodyContext.GenerateBody);
        if (AtKw("end") || AtKw("endgenerate") || AtEnd)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedGenerateItem, $"Expected a generate item, found {Describe(Cur)}.");
            return null;
        }
        ParseBodyItem(scope);
        return null;
    }

    string? ParseGenerateBlockInto(GenerateBodySyntax body, out Token? end)
    {
        end = null;
        if (!Enter())
        {
            Advance();
            SkipToEndKeyword("begin", "end", out _);
            return null;
        }
        try { return ParseGenerateBlockCore(body, out end); }
        finally { Leave(); }
    }

    string? ParseGenerateBlockCore(GenerateBodySyntax body, out Token? end)
    {
        Token begin = Advance();
        string? label = null;
        if (At(TokenKind.Colon) && IsIdent(Peek())) { Advance(); label = Advance().Text; }
        end = ParseBodyItems(new BodyScope(body, HdlBodyContext.GenerateBody), "end");
        if (end == null)
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEnd, $"Expected 'end' to close the generate block opened on line {begin.Line}, found {Describe(Cur)}.");
        else
            SkipEndLabel(label);
        return label;
    }

    // if (cond) generate_block [else generate_block]
    void TryParseGenerateIf(GenerateBodySyntax into, List<HdlAttributeSyntax> attrs)
    {
        Token kw = Advance();
        if (!Expect(TokenKind.LParen, ParseDiagnosticId.ExpectedOpenParenAfterIf, "'(' after 'if'")) { RecoverToItemBoundary(); return; }
        var (cond, _) = ParseExprUntil(x => false, HdlExpressionParseContext.Constant);
        if (!Expect(TokenKind.RParen, ParseDiagnosticId.ExpectedCloseParenAfterIfCond, "')' after the generate-if condition")) { RecoverToItemBoundary(); return; }
        var gif = new GenerateIfSyntax(cond ?? new MissingExpressionSyntax(kw.Line, kw.Column), null, null) { Attributes = attrs };
        gif.ThenLabel = ParseGenerateItemBody(gif.ThenBody);
        if (AcceptKw("else"))
        {
            if (AtKw("if"))
            {
                if (Enter())
                {
                    try { TryParseGenerateIf(gif.ElseBody, new List<HdlAttributeSyntax>()); }
                    finally { Leave(); }
                }
            }
            else
                gif.ElseLabel = ParseGenerateItemBody(gif.ElseBody);
        }
        into.NestedConditionals.Add(gif);
    }

    // case (expr) { labels : generate_block } endcase
    void TryParseGenerateCase(GenerateBodySyntax into, List<HdlAttributeSyntax> attrs)
    {
        Token kw = Advance();
        if (!Expect(TokenKind.LParen, ParseDiagnosticId.ExpectedOpenParenAfterCase, "'(' after 'case'")) { RecoverToItemBoundary(); return; }
        var (sel, _) = ParseExprUntil(x => false, HdlExpressionParseContext.Constant);
        if (!Expect(TokenKind.RParen, ParseDiagnosticId.ExpectedCloseParenAfterCaseExpr, "')' after the case expression")) { RecoverToItemBoundary(); return; }
        var gcase = new GenerateCaseSyntax(sel ?? new MissingExpressionSyntax(kw.Line, kw.Column), kw.Text) { Attributes = attrs };
        while (!AtEnd && !AtKw("endcase"))
        {
            if (Cur.Kind == TokenKind.Keyword && (DesignUnitEndKeywords.Contains(Cur.Text) || Cur.Text is "endgenerate" or "end")) break;
            GenerateCaseItemSyntax item;
            if (AtKw("default"))
            {
                Advance();
                Accept(TokenKind.Colon);
                item = new GenerateCaseItemSyntax(true, null);
            }
            else
            {
                item = new GenerateCaseItemSyntax(false, null);
                int before = _p;
                while (true)
                {
                    var (label, text) = ParseExprUntil(x => x.Kind is TokenKind.Comma or TokenKind.Colon, HdlExpressionParseContext.Constant);
                    if (label != null) item.Labels.Add(label);
                    if (!Accept(TokenKind.Comma)) break;
                }
                if (!Accept(TokenKind.Colon) || _p == before + 1)
                {
                    ErrorAt(Cur, ParseDiagnosticId.InvalidCaseItem, $"Expected ':' after the case item label, found {Describe(Cur)}.");
                    RecoverToItemBoundary();
                    continue;
                }
            }
            item.BlockLabel = ParseGenerateItemBody(item.Body);
            gcase.Items.Add(item);
        }
        if (!AcceptKw("endcase"))
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEndCase, $"Expected 'endcase' to close the generate case opened on line {kw.Line}, found {Describe(Cur)}.");
        into.NestedCases.Add(gcase);
    }

    // ------------------------------------------------------------------ types

    // typedef data_type name [dims] ; | typedef enum {...} name ; | typedef struct {...} name ;
    void ParseTypedef(List<TypedefDeclarationSyntax> typedefs, List<EnumDeclarationSyntax> enums, List<StructDeclarationSyntax> structs)
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "A typedef");
        if (AtKw("enum"))
        {
            EnumDeclarationSyntax? e = ParseEnumDeclaration(kw, isTypedef: true);
            if (e != null) enums.Add(e);
            return;
        }
        if (AtKw("struct") || AtKw("union"))
        {
            StructDeclarationSyntax? s = ParseStructDeclaration(kw, isTypedef: true);
            if (s != null) structs.Add(s);
            return;
        }
        if ((AtKw("class") || AtKw("interface")) || AtIdent && Peek().Kind == TokenKind.Semicolon)
        {
            ParseForwardTypedefTail(kw);
            return;
        }
        int typeStart = _p;
        string words = ReadDataTypeWords(out List<RangeExpressionSyntax> dims, out string rangeText);
        if (words.Length == 0 && dims.Count == 0 && AtIdent && IsIdent(Peek()))
            words = Advance().Text;
        if (!AtIdent)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedTypedefName, $"Expected the new type name in the typedef, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return;
        }
        Token name = Advance();
        if (At(TokenKind.LBracket)) ParseDimensions(out _, out _);
        var td = new TypedefDeclarationSyntax(name.Text, words.Length > 0 ? words : Text(typeStart, _p - 1), rangeText, name.Line, name.Column)
        {
            RangeExpression = dims.Count > 0 ? dims[0] : null,
            PackedDimensions = dims.Count > 1 ? dims.GetRange(1, dims.Count - 1) : new List<RangeExpressionSyntax>(),
        };
        typedefs.Add(td);
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after the typedef, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
    }

    ForwardTypedefSyntax ParseForwardTypedef()
    {
        return ParseForwardTypedefTail(Advance());
    }

    ForwardTypedefSyntax ParseForwardTypedefTail(Token kw)
    {
        string kind = "";
        if (AtKw("interface") && IsKw(Peek(), "class")) { Advance(); Advance(); kind = "interface class"; }
        else if (At(TokenKind.Keyword) && Cur.Text is "class" or "enum" or "struct" or "union") kind = Advance().Text;
        if (!AtIdent)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedForwardTypedef, $"Expected a type name in the forward typedef, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return new ForwardTypedefSyntax(kind, "", kw.Line, kw.Column);
        }
        Token name = Advance();
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedForwardTypedef, $"Expected ';' after the forward typedef, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
        return new ForwardTypedefSyntax(kind, name.Text, name.Line, name.Column);
    }

    // enum [base type] { name [= value], ... } name  (the cursor is on `enum`; the declared name and ';' follow).
    EnumDeclarationSyntax? ParseEnumDeclaration(Token start, bool isTypedef)
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "An enum");
        string baseType = ReadDataTypeWords(out List<RangeExpressionSyntax> dims, out string rangeText);
        if (!At(TokenKind.LBrace))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEnumClosingBrace, $"Expected '{{' to start the enum literals, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return null;
        }
        int close = MatchClose(_p);
        Advance();
        var literals = new List<EnumLiteralSyntax>();
        while (AtIdent)
        {
            Token lit = Advance();
            string litName = lit.Text;
            if (At(TokenKind.LBracket)) { int c = MatchClose(_p); litName += c > 0 ? Text(_p, c + 1).Replace(" ", "") : ""; _p = c > 0 ? c + 1 : _p + 1; }
            ExpressionSyntax? value = null;
            string valueText = "";
            if (Accept(TokenKind.Assign))
            {
                int s = _p;
                int e = ScanTo(s, x => x.Kind == TokenKind.Comma);
                valueText = Text(s, e);
                value = ParseExpr(s, e, HdlExpressionParseContext.Constant);
                _p = e;
            }
            literals.Add(new EnumLiteralSyntax(litName, valueText, lit.Line, lit.Column) { ValueExpression = value });
            if (!Accept(TokenKind.Comma)) break;
        }
        if (!Accept(TokenKind.RBrace))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEnumClosingBrace, $"Expected '}}' to close the enum literals, found {Describe(Cur)}.");
            if (close > 0) _p = close + 1;
            else { RecoverToItemBoundary(); return null; }
        }
        if (At(TokenKind.LBracket)) ParseDimensions(out _, out _);
        string declared = "";
        if (AtIdent)
        {
            declared = Advance().Text;
            if (At(TokenKind.LBracket)) ParseDimensions(out _, out _);
            if (Accept(TokenKind.Assign)) _p = ScanTo(_p, x => x.Kind == TokenKind.Comma);
            while (Accept(TokenKind.Comma))
            {
                if (AtIdent) Advance();
                if (At(TokenKind.LBracket)) ParseDimensions(out _, out _);
                if (Accept(TokenKind.Assign)) _p = ScanTo(_p, x => x.Kind == TokenKind.Comma);
            }
        }
        else if (isTypedef)
            ErrorAt(Cur, ParseDiagnosticId.ExpectedTypedefName, $"Expected the new type name after the enum, found {Describe(Cur)}.");
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after the enum declaration, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
        var ed = new EnumDeclarationSyntax(declared, isTypedef, Join(baseType, rangeText), start.Line, start.Column)
        {
            RangeExpression = dims.Count > 0 ? dims[0] : null,
        };
        ed.Literals.AddRange(literals);
        return ed;
    }

    // struct|union [tagged] [packed [signed]] { fields } name  (the cursor is on struct/union).
    StructDeclarationSyntax? ParseStructDeclaration(Token start, bool isTypedef)
    {
        Token kw = Advance();
        ErrorSvOnly(kw, $"A {kw.Text}");
        bool isUnion = kw.Text == "union";
        bool tagged = AcceptKw("tagged");
        bool packed = AcceptKw("packed");
        while (AtKw("signed") || AtKw("unsigned")) Advance();
        if (!At(TokenKind.LBrace))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedStructClosingBrace, $"Expected '{{' to start the {kw.Text} members, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return null;
        }
        int close = MatchClose(_p);
        Advance();
        var fields = new List<StructFieldSyntax>();
        while (!AtEnd && !At(TokenKind.RBrace))
        {
            int before = _p;
            TryParseAttributeInstances();
            while (AtKw("rand") || AtKw("randc")) Advance();
            string typeText;
            List<RangeExpressionSyntax> dims;
            string rangeText;
            if (AtKw("struct") || AtKw("union"))
            {
                int s = _p;
                Advance();
                while (At(TokenKind.Keyword) && Cur.Text is "packed" or "tagged" or "signed" or "unsigned") Advance();
                int c = At(TokenKind.LBrace) ? MatchClose(_p) : -1;
                _p = c > 0 ? c + 1 : _p;
                typeText = Text(s, s + 1);
                string r = "";
                dims = At(TokenKind.LBracket) ? ParseDimensions(out r, out _) : new List<RangeExpressionSyntax>();
                rangeText = dims.Count == 0 ? "" : r;
            }
            else if (AtKw("enum"))
            {
                Advance();
                ReadDataTypeWords(out List<RangeExpressionSyntax> _, out string _);
                int c = At(TokenKind.LBrace) ? MatchClose(_p) : -1;
                _p = c > 0 ? c + 1 : _p;
                typeText = "enum";
                dims = new();
                rangeText = "";
            }
            else
            {
                typeText = ReadDataTypeWords(out dims, out rangeText);
                if (typeText.Length == 0 && AtIdent && IsIdent(Peek())) typeText = Advance().Text;
            }
            while (AtIdent)
            {
                Token name = Advance();
                var field = new StructFieldSyntax(typeText, rangeText, name.Text, name.Line, name.Column)
                {
                    RangeExpression = dims.Count > 0 ? dims[0] : null,
                    PackedDimensions = dims.Count > 1 ? dims.GetRange(1, dims.Count - 1) : new List<RangeExpressionSyntax>(),
                };
                if (At(TokenKind.LBracket))
                {
                    List<RangeExpressionSyntax> u = ParseDimensions(out _, out string uText);
                    field.UnpackedDimensionText = uText;
                    field.UnpackedDimensionExpression = u.Count > 0 ? u[0] : null;
                }
                if (Accept(TokenKind.Assign)) _p = ScanTo(_p, x => x.Kind == TokenKind.Comma);
                fields.Add(field);
                if (!Accept(TokenKind.Comma)) break;
            }
            if (!Accept(TokenKind.Semicolon))
            {
                ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after the {kw.Text} member, found {Describe(Cur)}.");
                while (!AtEnd && !At(TokenKind.Semicolon) && !At(TokenKind.RBrace)) Advance();
                Accept(TokenKind.Semicolon);
            }
            if (_p == before) Advance();
        }
        if (!Accept(TokenKind.RBrace))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedStructClosingBrace, $"Expected '}}' to close the {kw.Text} members, found {Describe(Cur)}.");
            if (close > 0) _p = close + 1;
        }
        if (At(TokenKind.LBracket)) ParseDimensions(out _, out _);
        string declared = "";
        if (AtIdent)
        {
            declared = Advance().Text;
            if (At(TokenKind.LBracket)) ParseDimensions(out _, out _);
            if (Accept(TokenKind.Assign)) _p = ScanTo(_p, x => x.Kind == TokenKind.Comma);
            while (Accept(TokenKind.Comma))
            {
                if (AtIdent) Advance();
                if (At(TokenKind.LBracket)) ParseDimensions(out _, out _);
                if (Accept(TokenKind.Assign)) _p = ScanTo(_p, x => x.Kind == TokenKind.Comma);
            }
        }
        else if (isTypedef)
            ErrorAt(Cur, ParseDiagnosticId.ExpectedTypedefName, $"Expected the new type name after the {kw.Text}, found {Describe(Cur)}.");
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after the {kw.Text} declaration, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
        var sd = new StructDeclarationSyntax(declared, isTypedef, packed, start.Line, start.Column) { IsUnion = isUnion, IsTagged = tagged };
        sd.Fields.AddRange(fields);
        return sd;
    }

    // `enum {...} v;` / `struct packed {...} s;` as a data declaration.
    void ParseInlineAggregateDeclaration(List<EnumDeclarationSyntax>? enums, List<StructDeclarationSyntax>? structs)
    {
        Token start = Cur;
        if (AtKw("enum"))
        {
            EnumDeclarationSyntax? e = ParseEnumDeclaration(start, isTypedef: false);
            if (e != null) enums?.Add(e);
        }
        else
        {
            StructDeclarationSyntax? s = ParseStructDeclaration(start, isTypedef: false);
            if (s != null) structs?.Add(s);
        }
    }

    // ------------------------------------------------------------------ import/export, modport, let, timeunit, DPI, bind

    // import pkg::name {, pkg::*} ;   export pkg::name ; export *::* ;
    ImportDeclarationSyntax ParseImportDeclaration(bool isExport)
    {
        Token kw = Advance();
        ErrorSvOnly(kw, isExport ? "A package export" : "A package import");
        var decl = new ImportDeclarationSyntax(kw.Line, kw.Column, isExport);
        string id = isExport ? ParseDiagnosticId.MalformedPackageExport : ParseDiagnosticId.MalformedImport;
        while (true)
        {
            Token pkg = Cur;
            if (!(AtIdent || isExport && At(TokenKind.Star)) || Peek().Kind != TokenKind.ColonColon
                || !(IsIdent(Peek(2)) || Peek(2).Kind == TokenKind.Star))
            {
                ErrorAt(Cur, id, $"Expected 'package::name' or 'package::*' in the {(isExport ? "export" : "import")}, found {Describe(Cur)}.");
                RecoverToItemBoundary();
                return decl;
            }
            Advance();
            Advance();
            Token member = Advance();
            decl.Imports.Add((pkg.Text, member.Text, pkg.Line, pkg.Column));
            if (Accept(TokenKind.Comma)) continue;
            if (Accept(TokenKind.Semicolon)) return decl;
            ErrorAt(Cur, id, $"Expected ';' after the {(isExport ? "export" : "import")}, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return decl;
        }
    }

    // modport name ( [direction] port {, ...} ) {, name (...)} ;
    void ParseModportDeclaration(List<ModportDeclarationSyntax> modports, List<HdlAttributeSyntax> attrs)
    {
        Advance();
        while (true)
        {
            if (!AtIdent)
            {
                ErrorAt(Cur, ParseDiagnosticId.ExpectedModportName, $"Expected a modport name, found {Describe(Cur)}.");
                RecoverToItemBoundary();
                return;
            }
            Token name = Advance();
            var mp = new ModportDeclarationSyntax(name.Text, name.Line, name.Column) { Attributes = attrs };
            if (!At(TokenKind.LParen))
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedModport, $"Expected '(' after the modport name '{name.Text}', found {Describe(Cur)}.");
                RecoverToItemBoundary();
                return;
            }
            int close = MatchClose(_p);
            Advance();
            string direction = "";
            while (!AtEnd && _p != close)
            {
                if (At(TokenKind.Keyword) && Cur.Text is "input" or "output" or "inout" or "ref" or "import" or "export" or "clocking")
                    direction = Advance().Text;
                if (AtIdent)
                {
                    Token port = Advance();
                    mp.Entries.Add((direction, port.Text, port.Line, port.Column));
                    if (At(TokenKind.LParen)) { int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p + 1; }
                }
                else if (At(TokenKind.Dot) && IsIdent(Peek()))
                {
                    Advance();
                    Token port = Advance();
                    mp.Entries.Add((direction, port.Text, port.Line, port.Column));
                    if (At(TokenKind.LParen)) { int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p + 1; }
                }
                else if (AtKw("task") || AtKw("function"))
                {
                    _p = ScanTo(_p, x => x.Kind == TokenKind.Comma);
                }
                else
                {
                    ErrorAt(Cur, ParseDiagnosticId.MalformedModport, $"Unexpected {Describe(Cur)} in modport '{name.Text}'.");
                    break;
                }
                if (!Accept(TokenKind.Comma)) break;
            }
            if (close > 0) _p = close + 1;
            else { ErrorAt(Cur, ParseDiagnosticId.MalformedModport, $"Expected ')' to close modport '{name.Text}'."); RecoverToItemBoundary(); }
            modports.Add(mp);
            if (Accept(TokenKind.Comma)) continue;
            if (!Accept(TokenKind.Semicolon))
            {
                ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after the modport declaration, found {Describe(Cur)}.");
                RecoverToItemBoundary();
            }
            return;
        }
    }

    // let name [( ports )] = expression ;
    LetDeclarationSyntax ParseLetDeclaration()
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "A let declaration");
        if (!AtIdent)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedLetDeclaration, $"Expected a name after 'let', found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return new LetDeclarationSyntax("", kw.Line, kw.Column);
        }
        Token name = Advance();
        var let = new LetDeclarationSyntax(name.Text, name.Line, name.Column);
        if (At(TokenKind.LParen))
        {
            int close = MatchClose(_p);
            Advance();
            while (!AtEnd && _p != close && close > 0)
            {
                int s = _p;
                int e = ScanTo(s, x => x.Kind == TokenKind.Comma);
                int eq = -1;
                for (int i = s; i < e; i++) if (_t[i].Kind == TokenKind.Assign) { eq = i; break; }
                int nameEnd = eq >= 0 ? eq : e;
                Token pn = _t[Math.Max(s, nameEnd - 1)];
                let.Ports.Add(new LetPortSyntax(pn.Text, Text(s, nameEnd - 1), eq >= 0 ? Text(eq + 1, e) : "", pn.Line, pn.Column));
                _p = e;
                if (!Accept(TokenKind.Comma)) break;
            }
            if (close > 0) _p = close + 1;
        }
        if (!Accept(TokenKind.Assign))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedLetDeclaration, $"Expected '=' in the let declaration, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return let;
        }
        var (body, text) = ParseExprUntil(x => false, HdlExpressionParseContext.Normal);
        let.Body = body;
        let.BodyText = text;
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedLetDeclaration, $"Expected ';' after the let declaration, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
        return let;
    }

    // timeunit 1ns [/ 1ps] ;   timeprecision 1ps ;
    TimeScopeDeclarationSyntax? ParseTimeScopeDeclaration()
    {
        Token kw = Advance();
        ErrorSvOnly(kw, $"A '{kw.Text}' declaration");
        TimeScopeKind kind = kw.Text == "timeunit" ? TimeScopeKind.TimeUnit : TimeScopeKind.TimePrecision;
        if (!TryReadTimeValue(out string text, out int mag, out int exp))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedTimeScopeDeclaration, $"Expected a time literal such as 1ns after '{kw.Text}', found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return null;
        }
        var ts = new TimeScopeDeclarationSyntax(kind, text, kw.Line, kw.Column) { Magnitude = mag, UnitExponent = exp };
        if (kind == TimeScopeKind.TimeUnit && Accept(TokenKind.Slash))
        {
            if (TryReadTimeValue(out string t2, out int m2, out int e2))
            {
                ts.SecondValueText = t2;
                ts.SecondMagnitude = m2;
                ts.SecondUnitExponent = e2;
            }
            else
                ErrorAt(Cur, ParseDiagnosticId.MalformedTimeScopeDeclaration, $"Expected a time precision after '/', found {Describe(Cur)}.");
        }
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedTimeScopeDeclaration, $"Expected ';' after the '{kw.Text}' declaration, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
        return ts;
    }

    bool TryReadTimeValue(out string text, out int magnitude, out int exponent)
    {
        text = "";
        magnitude = int.MinValue;
        exponent = int.MinValue;
        string number;
        string unit;
        if (At(TokenKind.TimeLiteral))
        {
            text = Advance().Text;
            int k = 0;
            while (k < text.Length && (char.IsDigit(text[k]) || text[k] is '.' or '_')) k++;
            number = text[..k];
            unit = text[k..];
        }
        else if (At(TokenKind.IntegerLiteral) && IsIdent(Peek()) && UnitExponentOf(Peek().Text) != int.MinValue)
        {
            Token n = Advance();
            Token u = Advance();
            ErrorAt(u, ParseDiagnosticId.TimeLiteralSpaceBeforeUnit, $"A time literal cannot have a space between '{n.Text}' and its unit '{u.Text}'.");
            number = n.Text;
            unit = u.Text;
            text = n.Text + u.Text;
        }
        else
            return false;
        exponent = UnitExponentOf(unit);
        magnitude = number is "1" or "10" or "100" ? int.Parse(number) : int.MinValue;
        return true;
    }

    static int UnitExponentOf(string unit) => unit switch
    {
        "s" => 0,
        "ms" => -3,
        "us" => -6,
        "ns" => -9,
        "ps" => -12,
        "fs" => -15,
        _ => int.MinValue,
    };

    // import "DPI-C" [context|pure] [c_name =] function|task prototype ;   export "DPI-C" [c_name =] function|task name ;
    DpiSubroutineDeclarationSyntax ParseDpiSubroutineDeclaration()
    {
        Token kw = Advance();
        bool isImport = kw.Text == "import";
        var dpi = new DpiSubroutineDeclarationSyntax(isImport, kw.Line, kw.Column) { SpecString = Advance().Text.Trim('"') };
        string id = isImport ? ParseDiagnosticId.MalformedDpiImport : ParseDiagnosticId.MalformedDpiExport;
        if (At(TokenKind.Keyword) && Cur.Text is "context" or "pure") dpi.Property = Advance().Text;
        if (AtIdent && Peek().Kind == TokenKind.Assign) { dpi.LinkageName = Advance().Text; Advance(); }
        if (!(AtKw("function") || AtKw("task")))
        {
            ErrorAt(Cur, id, $"Expected 'function' or 'task' in the DPI declaration, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return dpi;
        }
        dpi.IsFunction = Advance().Text == "function";
        if (isImport)
        {
            if (dpi.IsFunction) dpi.ReturnTypeText = ReadDataTypeWords(out List<RangeExpressionSyntax> _, out string _);
            if (!AtIdent)
            {
                ErrorAt(Cur, id, $"Expected the subroutine name, found {Describe(Cur)}.");
                RecoverToItemBoundary();
                return dpi;
            }
            dpi.Name = Advance().Text;
            if (At(TokenKind.LParen)) ParseSubroutinePorts(dpi.Formals);
        }
        else if (AtIdent)
            dpi.Name = Advance().Text;
        if (dpi.LinkageName.Length == 0) dpi.LinkageName = dpi.Name;
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, id, $"Expected ';' after the DPI declaration, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
        return dpi;
    }

    // bind target [: instance {, instance}] module_type [#(...)] name (connections) ;
    void ParseBindDirective()
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "A bind directive");
        if (!AtIdent)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedBindTargetName, $"Expected the bind target after 'bind', found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return;
        }
        Token targetTok = Cur;
        int s = _p;
        Advance();
        while ((At(TokenKind.Dot) || At(TokenKind.ColonColon)) && IsIdent(Peek())) { Advance(); Advance(); }
        string targetText = Text(s, _p);
        var instances = new List<string>();
        if (Accept(TokenKind.Colon))
        {
            while (AtIdent)
            {
                int i = _p;
                Advance();
                while (At(TokenKind.Dot) && IsIdent(Peek())) { Advance(); Advance(); }
                instances.Add(Text(i, _p));
                if (!Accept(TokenKind.Comma)) break;
            }
            if (instances.Count > 1)
                ErrorAt(targetTok, ParseDiagnosticId.UnsupportedSvaConstruct, "A bind target with several instances is recognised but each instance is not bound separately.");
        }
        if (!AtIdent)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedBindCheckerName, $"Expected the module, interface or checker to bind, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return;
        }
        var scratch = new GenerateBodySyntax();
        if (!IsIdent(Peek()) && Peek().Kind != TokenKind.Hash)
        {
            ErrorAt(Peek(), ParseDiagnosticId.ExpectedBindInstanceName, $"Expected an instance name after '{Cur.Text}' in the bind directive.");
            RecoverToItemBoundary();
            return;
        }
        ParseModuleInstantiation(scratch, new List<HdlAttributeSyntax>());
        if (scratch.Instantiations.Count == 0) return;
        _binds.Add(new BindDirectiveSyntax(targetText, instances, scratch.Instantiations[0], kw.Line, kw.Column, targetTok.Line, targetTok.Column));
    }

    // ------------------------------------------------------------------ specify

    SpecifyBlockSyntax ParseSpecifyBlock()
    {
        Token kw = Advance();
        var block = new SpecifyBlockSyntax(kw.Line, kw.Column);
        while (!AtEnd)
        {
            if (AtKw("endspecify")) { block.EndLine = Advance().Line; block.IsClosed = true; return block; }
            if (Cur.Kind == TokenKind.Keyword && (DesignUnitEndKeywords.Contains(Cur.Text) || DesignUnitStartKeywords.Contains(Cur.Text))) break;
            int before = _p;
            Token t = Cur;
            if (AtKw("specparam"))
            {
                Advance();
                var sp = new SpecparamDeclarationSyntax(t.Line, t.Column);
                if (At(TokenKind.LBracket)) sp.Range = ParseDimension(out _);
                while (AtIdent)
                {
                    Token n = Advance();
                    if (!Accept(TokenKind.Assign)) break;
                    var (v, vt) = ParseExprUntil(x => x.Kind == TokenKind.Comma, HdlExpressionParseContext.Constant);
                    sp.Assignments.Add(new SpecparamAssignmentSyntax(n.Text, vt, n.Line, n.Column) { Value = v });
                    if (!Accept(TokenKind.Comma)) break;
                }
                if (!Accept(TokenKind.Semicolon))
                {
                    ErrorAt(Cur, ParseDiagnosticId.MalformedSpecparamDeclaration, $"Expected ';' after the specparam declaration, found {Describe(Cur)}.");
                    RecoverToItemBoundary();
                }
                block.Specparams.Add(sp);
            }
            else if (t.Kind == TokenKind.SystemTask)
            {
                Advance();
                var tc = new SystemTimingCheckSyntax(t.Text, t.Line, t.Column);
                if (At(TokenKind.LParen))
                {
                    int close = MatchClose(_p);
                    Advance();
                    while (!AtEnd && close > 0 && _p < close)
                    {
                        Token a = Cur;
                        int e = ScanTo(_p, x => x.Kind == TokenKind.Comma);
                        tc.Arguments.Add((Text(_p, e), a.Line, a.Column));
                        _p = e;
                        if (!Accept(TokenKind.Comma)) break;
                    }
                    if (close > 0) _p = close + 1;
                }
                if (!Accept(TokenKind.Semicolon))
                {
                    ErrorAt(Cur, ParseDiagnosticId.MalformedSystemTimingCheck, $"Expected ';' after '{t.Text}', found {Describe(Cur)}.");
                    RecoverToItemBoundary();
                }
                block.TimingChecks.Add(tc);
            }
            else if (AtKw("if") || AtKw("ifnone") || At(TokenKind.LParen))
            {
                bool stateDependent = false;
                string cond = "";
                if (AtKw("ifnone")) { Advance(); stateDependent = true; }
                else if (AtKw("if"))
                {
                    Advance();
                    stateDependent = true;
                    int c = At(TokenKind.LParen) ? MatchClose(_p) : -1;
                    if (c > 0) { cond = Text(_p + 1, c); _p = c + 1; }
                }
                ParsePathDeclaration(block, t, stateDependent, cond);
            }
            else if (Cur.Kind == TokenKind.Keyword && Cur.Text is "pulsestyle_onevent" or "pulsestyle_ondetect" or "showcancelled" or "noshowcancelled")
            {
                Advance();
                RecoverToItemBoundary();
            }
            else
            {
                ErrorAt(t, ParseDiagnosticId.InvalidSpecifyItem, $"Unexpected {Describe(t)} in a specify block.");
                Advance();
                while (!AtEnd && !At(TokenKind.Semicolon) && !AtKw("endspecify")) Advance();
                Accept(TokenKind.Semicolon);
            }
            if (_p == before) Advance();
        }
        ErrorAt(Cur, ParseDiagnosticId.ExpectedEndSpecify, $"Expected 'endspecify' to close the specify block opened on line {kw.Line}, found {Describe(Cur)}.");
        block.EndLine = Prev.Line;
        return block;
    }

    // ( source => | *> destination ) = delay ;
    void ParsePathDeclaration(SpecifyBlockSyntax block, Token start, bool stateDependent, string condition)
    {
        int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
        if (close < 0)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedPathDeclaration, $"Expected '(' to start the module path, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return;
        }
        int arrow = -1;
        SpecifyPathKind kind = SpecifyPathKind.Parallel;
        for (int i = _p + 1; i < close; i++)
        {
            if (_t[i].Kind is TokenKind.Assign or TokenKind.Star && _t[i + 1].Kind == TokenKind.GreaterThan)
            {
                arrow = i;
                kind = _t[i].Kind == TokenKind.Star ? SpecifyPathKind.Full : SpecifyPathKind.Parallel;
                break;
            }
        }
        if (arrow < 0)
        {
            ErrorAt(_t[_p], ParseDiagnosticId.MalformedPathDeclaration, "Expected '=>' or '*>' in the module path.");
            _p = close + 1;
            RecoverToItemBoundary();
            return;
        }
        int srcStart = _p + 1;
        if (_t[arrow - 1].Kind is TokenKind.Plus or TokenKind.Minus) arrow--;
        string src = Text(srcStart, arrow);
        int dstStart = _t[arrow].Kind is TokenKind.Plus or TokenKind.Minus ? arrow + 3 : arrow + 2;
        string dst = Text(dstStart, close);
        var path = new SpecifyPathDeclarationSyntax(kind, src, dst, start.Line, start.Column)
        {
            IsStateDependent = stateDependent,
            ConditionText = condition,
        };
        _p = close + 1;
        if (Accept(TokenKind.Assign))
        {
            int s = _p;
            int e = ScanTo(s, x => false);
            path.DelayText = Text(s, e);
            _p = e;
        }
        else
            ErrorAt(Cur, ParseDiagnosticId.MalformedPathDeclaration, $"Expected '=' and a delay after the module path, found {Describe(Cur)}.");
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedPathDeclaration, $"Expected ';' after the module path, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
        block.Paths.Add(path);
    }

    // ------------------------------------------------------------------ assertions, properties, sequences, clocking

    PropertyDeclarationSyntax ParsePropertyDeclaration()
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "A property declaration");
        string name = AtIdent ? Advance().Text : "";
        if (name.Length == 0) ErrorAt(Cur, ParseDiagnosticId.ExpectedPropertyOperand, $"Expected a property name, found {Describe(Cur)}.");
        List<SvaFormalArgSyntax> formals = At(TokenKind.LParen) ? ParseSvaFormals() : new List<SvaFormalArgSyntax>();
        string body = ParseSvaDeclarationBody("endproperty", ParseDiagnosticId.ExpectedEndProperty, name, out int endLine, out SvaBodySyntax sva);
        return new PropertyDeclarationSyntax(name, body, kw.Line, kw.Column) { EndLine = endLine, Formals = formals, Sva = sva };
    }

    SequenceDeclarationSyntax ParseSequenceDeclaration()
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "A sequence declaration");
        string name = AtIdent ? Advance().Text : "";
        if (name.Length == 0) ErrorAt(Cur, ParseDiagnosticId.ExpectedSequenceOperand, $"Expected a sequence name, found {Describe(Cur)}.");
        List<SvaFormalArgSyntax> formals = At(TokenKind.LParen) ? ParseSvaFormals() : new List<SvaFormalArgSyntax>();
        string body = ParseSvaDeclarationBody("endsequence", ParseDiagnosticId.ExpectedEndSequence, name, out int endLine, out SvaBodySyntax sva);
        return new SequenceDeclarationSyntax(name, body, kw.Line, kw.Column) { EndLine = endLine, Formals = formals, Sva = sva };
    }

    // ; body endproperty|endsequence [: name] — returns the body text; `sva` is the structured body.
    string ParseSvaDeclarationBody(string endKeyword, string missingEndId, string name, out int endLine, out SvaBodySyntax sva)
    {
        Expect(TokenKind.Semicolon, ParseDiagnosticId.ExpectedSemicolon, "';' after the header");
        int s = _p;
        int skipped = 0;
        while (!AtEnd && !AtKw(endKeyword))
        {
            if (Cur.Kind == TokenKind.Keyword && (DesignUnitEndKeywords.Contains(Cur.Text) || IsSvaDeclarationBoundary(_p))) break;
            Advance();
            if (++skipped > MaxRecoveryTokens) break;
        }
        int e = _p;
        while (e > s && _t[e - 1].Kind == TokenKind.Semicolon) e--;
        string body = Text(s, e);
        sva = ParseSvaBody(s, e, allowLocals: true);
        if (AtKw(endKeyword))
        {
            endLine = Advance().Line;
            SkipEndLabel(name);
        }
        else
        {
            endLine = Prev.Line;
            ErrorAt(Cur, missingEndId, $"Expected '{endKeyword}' to close '{name}', found {Describe(Cur)}.");
        }
        return body;
    }

    // A keyword that cannot stand in a property or sequence body: the declaration's end keyword is missing.
    bool IsSvaDeclarationBoundary(int i)
    {
        string kw = _t[i].Text;
        if (kw == "always") return _t[i + 1].Kind is TokenKind.At or TokenKind.Hash || IsKw(_t[i + 1], "begin");
        return kw is "module" or "macromodule" or "assign" or "initial" or "always_ff" or "always_comb" or "always_latch" or "final"
            or "generate" or "endgenerate" or "function" or "task" or "endfunction" or "endtask" or "property" or "sequence"
            or "endproperty" or "endsequence" or "endclocking" or "covergroup" or "class" or "clocking" or "modport";
    }

    // assert|assume|cover|restrict property ( spec ) [action_block] — a concurrent assertion;
    // assert #0 / assert final ( expr ) — a deferred immediate assertion.
    void ParseAssertionItem(IHdlBodyItemTarget target, string? label)
    {
        Token kw = Advance();
        ErrorSvOnly(kw, $"An '{kw.Text}' assertion");
        if (AtKw("property") || AtKw("sequence"))
        {
            Advance();
            if (!At(TokenKind.LParen))
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedConcurrentAssertion, $"Expected '(' after '{kw.Text} property', found {Describe(Cur)}.");
                RecoverToItemBoundary();
                return;
            }
            int close = MatchClose(_p);
            if (close < 0)
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedConcurrentAssertion, "Expected ')' to close the property specification.");
                RecoverToItemBoundary();
                return;
            }
            string spec = Text(_p + 1, close);
            SvaBodySyntax sva = ParseSvaBody(_p + 1, close, allowLocals: false);
            _p = close + 1;
            target.ConcurrentAssertions.Add(new ConcurrentAssertionSyntax(kw.Text, spec, kw.Line, kw.Column) { Label = label, Sva = sva });
            ParseActionBlock();
            return;
        }
        if (At(TokenKind.Hash) || AtKw("final"))
        {
            if (At(TokenKind.Hash)) { Advance(); if (!AtEnd) Advance(); } else Advance();
            ParseImmediateAssertionTail(kw);
            return;
        }
        ErrorAt(kw, ParseDiagnosticId.MalformedConcurrentAssertion,
            $"'{kw.Text}' here needs 'property' (a concurrent assertion) or '#0'/'final' (a deferred assertion); a simple immediate assertion belongs in procedural code.");
        RecoverToItemBoundary();
    }

    AssertStatementSyntax? ParseImmediateAssertionTail(Token kw)
    {
        if (!At(TokenKind.LParen))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedImmediateAssertion, $"Expected '(' after '{kw.Text}', found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return null;
        }
        int close = MatchClose(_p);
        if (close < 0)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedImmediateAssertion, "Expected ')' to close the assertion condition.");
            RecoverToItemBoundary();
            return null;
        }
        ExpressionSyntax? cond = ParseExpr(_p + 1, close, HdlExpressionParseContext.Condition);
        _p = close + 1;
        ParseActionBlock();
        return new AssertStatementSyntax(kw.Text, cond ?? new MissingExpressionSyntax(kw.Line, kw.Column), kw.Line, kw.Column);
    }

    // action_block ::= statement_or_null | [statement] else statement_or_null
    void ParseActionBlock()
    {
        if (Accept(TokenKind.Semicolon))
        {
            if (AcceptKw("else")) ParseStatement();
            return;
        }
        if (AcceptKw("else")) { ParseStatement(); return; }
        ParseStatement();
        if (AcceptKw("else")) ParseStatement();
    }

    // [default|global] clocking [name] @(event) ; items endclocking   |   default clocking name ;
    void ParseClockingItem(IHdlBodyItemTarget target)
    {
        Token start = Cur;
        bool isDefault = AcceptKw("default");
        bool isGlobal = !isDefault && AcceptKw("global");
        Token kw = Advance();
        ErrorSvOnly(kw, "A clocking block");
        string name = AtIdent ? Advance().Text : "";
        if ((isDefault || isGlobal) && name.Length > 0 && At(TokenKind.Semicolon))
        {
            Advance();
            var reference = new ClockingReferenceSyntax(name, isGlobal, start.Line, start.Column);
            if (target is ModuleDeclarationSyntax m) m.ClockingReferences.Add(reference);
            else if (target is InterfaceDeclarationSyntax i) i.ClockingReferences.Add(reference);
            return;
        }
        if (!At(TokenKind.At))
        {
            ErrorAt(Cur, isDefault ? ParseDiagnosticId.MalformedDefaultClocking : ParseDiagnosticId.ExpectedClockingEventExpression,
                $"Expected '@' and the clocking event, found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return;
        }
        int evStart = _p;
        Advance();
        if (At(TokenKind.LParen)) { int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p + 1; }
        else if (AtIdent) Advance();
        string eventText = Text(evStart, _p);
        var block = new ClockingBlockSyntax(name, eventText, start.Line, start.Column) { IsDefault = isDefault, IsGlobal = isGlobal };
        Expect(TokenKind.Semicolon, ParseDiagnosticId.ExpectedSemicolon, "';' after the clocking event");
        while (!AtEnd && !AtKw("endclocking"))
        {
            if (Cur.Kind == TokenKind.Keyword && (DesignUnitEndKeywords.Contains(Cur.Text) || Cur.Text is "always" or "assign" or "initial")) break;
            int before = _p;
            ParseClockingBlockItem(block);
            if (_p == before) Advance();
        }
        if (AtKw("endclocking"))
        {
            block.EndLine = Advance().Line;
            SkipEndLabel(name);
        }
        else
        {
            block.EndLine = Prev.Line;
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEndClocking, $"Expected 'endclocking' to close the clocking block opened on line {start.Line}, found {Describe(Cur)}.");
        }
        if (target is ModuleDeclarationSyntax mm) mm.ClockingBlocks.Add(block);
        else if (target is InterfaceDeclarationSyntax ii) ii.ClockingBlocks.Add(block);
    }

    void ParseClockingBlockItem(ClockingBlockSyntax block)
    {
        Token t = Cur;
        if (AtKw("default"))
        {
            Advance();
            while (AtKw("input") || AtKw("output"))
            {
                bool input = Advance().Text == "input";
                ClockingSkewSyntax? skew = ParseClockingSkew();
                if (input) block.DefaultInputSkew = skew; else block.DefaultOutputSkew = skew;
            }
            if (!Accept(TokenKind.Semicolon))
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedClockingSkew, $"Expected ';' after the default skew, found {Describe(Cur)}.");
                RecoverToItemBoundary();
            }
            return;
        }
        if (At(TokenKind.Keyword) && t.Text is "input" or "output" or "inout")
        {
            string direction = Advance().Text;
            ClockingSkewSyntax? inSkew = null;
            ClockingSkewSyntax? outSkew = null;
            if (direction == "input") inSkew = ParseClockingSkew();
            else if (direction == "output") outSkew = ParseClockingSkew();
            if (direction == "input" && AtKw("output")) { Advance(); direction = "inout"; outSkew = ParseClockingSkew(); }
            while (AtIdent)
            {
                Token sig = Advance();
                if (Accept(TokenKind.Assign)) _p = ScanTo(_p, x => x.Kind == TokenKind.Comma);
                block.Items.Add(new ClockingItemSyntax(direction, sig.Text, sig.Line, sig.Column) { InputSkew = inSkew, OutputSkew = outSkew });
                if (!Accept(TokenKind.Comma)) break;
            }
            if (!Accept(TokenKind.Semicolon))
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedClockingItem, $"Expected ';' after the clocking item, found {Describe(Cur)}.");
                RecoverToItemBoundary();
            }
            return;
        }
        if (AtKw("property") || AtKw("sequence"))
        {
            if (AtKw("property")) ParsePropertyDeclaration(); else ParseSequenceDeclaration();
            return;
        }
        ErrorAt(t, ParseDiagnosticId.MalformedClockingItem, $"Unexpected {Describe(t)} in a clocking block.");
        Advance();
        RecoverToItemBoundary();
    }

    // [posedge|negedge|edge] [#delay | #1step]
    ClockingSkewSyntax? ParseClockingSkew()
    {
        Token start = Cur;
        if (!(At(TokenKind.Hash) || At(TokenKind.Keyword) && Cur.Text is "posedge" or "negedge" or "edge")) return null;
        var skew = new ClockingSkewSyntax(start.Line, start.Column);
        if (At(TokenKind.Keyword) && Cur.Text is "posedge" or "negedge" or "edge") skew.EdgeKeyword = Advance().Text;
        if (Accept(TokenKind.Hash))
        {
            if (At(TokenKind.IntegerLiteral) && Cur.Text == "1" && IsIdent(Peek()) && Peek().Text == "step"
                || At(TokenKind.Identifier) && Cur.Text == "1step")
            {
                if (Cur.Text == "1") Advance();
                Advance();
                skew.IsOneStep = true;
            }
            else if (At(TokenKind.LParen))
            {
                int c = MatchClose(_p);
                skew.DelayText = c > 0 ? Text(_p + 1, c) : "";
                _p = c > 0 ? c + 1 : _p + 1;
            }
            else if (!AtEnd && !At(TokenKind.Semicolon))
                skew.DelayText = Advance().Text;
            else
                ErrorAt(Cur, ParseDiagnosticId.MalformedClockingSkew, $"Expected a skew value after '#', found {Describe(Cur)}.");
        }
        return skew;
    }

    // covergroup name [( formals )] [@(event) | @@(block event) | with function sample( formals )] ; items endgroup
    CovergroupDeclarationSyntax ParseCovergroupDeclaration()
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "A covergroup");
        Token nameTok = Cur;
        string name = AtIdent ? Advance().Text : "";
        if (name.Length == 0) ErrorAt(Cur, ParseDiagnosticId.MalformedCovergroup, $"Expected a covergroup name, found {Describe(Cur)}.");
        var formals = new List<CovergroupFormalSyntax>();
        if (At(TokenKind.LParen)) ParseCovergroupFormals(formals, ParseDiagnosticId.MalformedCovergroupFormal);
        string eventText = "";
        CovergroupSamplingEventSyntax? sampling = null;
        CovergroupSampleMethodSyntax? sample = null;
        int evStart = _p;
        if (At(TokenKind.At))
        {
            Token at = Advance();
            Accept(TokenKind.At);
            int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
            if (close < 0)
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedSamplingEvent, $"Expected '(' and the sampling event after '@', found {Describe(Cur)}.");
                _p = ScanTo(_p, x => false);
            }
            else
            {
                int s = _p + 1;
                string edge = _t[s].Kind == TokenKind.Keyword && _t[s].Text is "posedge" or "negedge" or "edge" ? _t[s].Text : "";
                ExpressionSyntax? ev = ParseExpr(edge.Length > 0 ? s + 1 : s, close, HdlExpressionParseContext.Normal);
                _p = close + 1;
                sampling = new CovergroupSamplingEventSyntax(Text(evStart, _p), at.Line, at.Column) { EdgeKeyword = edge, Expression = ev };
            }
            eventText = Text(evStart, _p);
        }
        else if (AtKw("with"))
        {
            Token with = Advance();
            if (!AcceptKw("function") || !(AtIdent && Cur.Text == "sample"))
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedSampleMethod, $"Expected 'with function sample(...)', found {Describe(Cur)}.");
                _p = ScanTo(_p, x => false);
            }
            else
            {
                Advance();
                sample = new CovergroupSampleMethodSyntax(with.Line, with.Column);
                if (At(TokenKind.LParen)) ParseCovergroupFormals(sample.Formals, ParseDiagnosticId.MalformedSampleMethod);
            }
            eventText = Text(evStart, _p);
        }
        var cg = new CovergroupDeclarationSyntax(name, eventText, kw.Line, kw.Column)
        {
            NameLine = nameTok.Line,
            NameColumn = nameTok.Column,
            SamplingEvent = sampling,
            SampleMethod = sample,
        };
        cg.Formals.AddRange(formals);
        Expect(TokenKind.Semicolon, ParseDiagnosticId.MalformedCovergroup, "';' after the covergroup header");
        while (!AtEnd && !AtKw("endgroup"))
        {
            if (Cur.Kind == TokenKind.Keyword && (DesignUnitEndKeywords.Contains(Cur.Text) || DesignUnitStartKeywords.Contains(Cur.Text)
                || Cur.Text is "always" or "initial" or "assign" or "endfunction" or "endtask")) break;
            int before = _p;
            ParseCovergroupItem(cg);
            if (_p == before) Advance();
        }
        if (AtKw("endgroup"))
        {
            cg.EndLine = Advance().Line;
            SkipEndLabel(name);
        }
        else
        {
            cg.EndLine = Prev.Line;
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEndGroup, $"Expected 'endgroup' to close covergroup '{name}', found {Describe(Cur)}.");
        }
        return cg;
    }

    // ( [direction] [type] name [= default] {, ...} ) of a covergroup or of its sample method.
    void ParseCovergroupFormals(List<CovergroupFormalSyntax> formals, string id)
    {
        int close = MatchClose(_p);
        if (close < 0)
        {
            ErrorAt(Cur, id, "Expected ')' to close the formal arguments.");
            RecoverToItemBoundary();
            return;
        }
        Advance();
        string direction = "";
        while (_p < close)
        {
            if (At(TokenKind.Keyword) && Cur.Text is "ref" or "input" or "output" or "inout" or "const")
            {
                direction = AcceptKw("const") ? "const ref" : Cur.Text;
                Advance();
            }
            int s = _p;
            string type = ReadDataTypeWords(out List<RangeExpressionSyntax> _, out string _);
            if (type.Length == 0 && AtIdent && IsIdent(Peek())) type = Advance().Text;
            if (!AtIdent)
            {
                ErrorAt(Cur, id, $"Expected a formal argument name, found {Describe(Cur)}.");
                break;
            }
            Token n = Advance();
            var formal = new CovergroupFormalSyntax(n.Text, n.Line, n.Column) { Direction = direction, TypeText = type.Length > 0 ? type : Text(s, _p - 1) };
            if (Accept(TokenKind.Assign))
            {
                int e = ScanTo(_p, x => x.Kind == TokenKind.Comma);
                if (e > close) e = close;
                formal.DefaultValue = ParseExpr(_p, e, HdlExpressionParseContext.Normal);
                _p = e;
            }
            formals.Add(formal);
            if (!Accept(TokenKind.Comma)) break;
        }
        if (_p != close) ErrorAt(Cur, id, $"Unexpected {Describe(Cur)} in the formal arguments.");
        _p = close + 1;
    }

    void ParseCovergroupItem(CovergroupDeclarationSyntax cg)
    {
        Token start = Cur;
        string label = "";
        Token labelTok = Cur;
        if (AtIdent && Peek().Kind == TokenKind.Colon && Peek(2).Kind == TokenKind.Keyword && Peek(2).Text is "coverpoint" or "cross")
        {
            label = Advance().Text;
            Advance();
        }
        if (AtKw("coverpoint"))
        {
            Advance();
            var cp = new CoverpointDeclarationSyntax(start.Line, start.Column);
            if (label.Length > 0) { cp.Label = label; cp.LabelLine = labelTok.Line; cp.LabelColumn = labelTok.Column; }
            var (expr, text) = ParseExprUntil(x => x.Kind == TokenKind.LBrace || IsKw(x, "iff"), HdlExpressionParseContext.Coverage);
            if (expr == null) ErrorAt(Cur, ParseDiagnosticId.MalformedCoverpoint, $"Expected the coverpoint expression, found {Describe(Cur)}.");
            cp.Expression = expr;
            cp.ExpressionText = text;
            cp.Iff = ParseCoverageIff();
            if (At(TokenKind.LBrace)) ParseCoverageBody(bin => cp.Bins.Add(bin), cross: null, opt => cp.Options.Add(opt));
            else if (!Accept(TokenKind.Semicolon))
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedCoverpoint, $"Expected ';' or '{{' after the coverpoint, found {Describe(Cur)}.");
                RecoverToItemBoundary();
            }
            cp.EndLine = Prev.Line;
            cg.Items.Add(cp);
            cg.Coverpoints.Add(new CoverpointSyntax(label, text, start.Line, start.Column) { Expression = expr });
            return;
        }
        if (AtKw("cross"))
        {
            Token kw = Advance();
            var cross = new CrossDeclarationSyntax(start.Line, start.Column);
            if (label.Length > 0) { cross.Label = label; cross.LabelLine = labelTok.Line; cross.LabelColumn = labelTok.Column; }
            var simple = new CoverCrossSyntax(label, start.Line, start.Column);
            while (AtIdent)
            {
                Token item = Advance();
                cross.Items.Add(new CrossItemReferenceSyntax(item.Text, item.Line, item.Column));
                simple.ItemNames.Add(item.Text);
                if (!Accept(TokenKind.Comma)) break;
            }
            if (cross.Items.Count < 2)
                ErrorAt(kw, ParseDiagnosticId.MalformedCross, "A cross needs at least two coverpoints or variables.");
            cross.Iff = ParseCoverageIff();
            if (At(TokenKind.LBrace)) ParseCoverageBody(bin: null, b => cross.CrossBins.Add(b), opt => cross.Options.Add(opt));
            else if (!Accept(TokenKind.Semicolon))
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedCross, $"Expected ';' or '{{' after the cross, found {Describe(Cur)}.");
                RecoverToItemBoundary();
            }
            cross.EndLine = Prev.Line;
            cg.Items.Add(cross);
            cg.Crosses.Add(simple);
            return;
        }
        if (AtIdent && Cur.Text is "option" or "type_option" && Peek().Kind == TokenKind.Dot)
        {
            CoverageOptionAssignmentSyntax? opt = ParseCoverageOption();
            if (opt != null) { cg.Options.Add(opt); cg.Items.Add(opt); }
            return;
        }
        if (AtKw("function"))
        {
            ParseTaskOrFunction(new List<HdlAttributeSyntax>());
            return;
        }
        ErrorAt(Cur, ParseDiagnosticId.MalformedCovergroup, $"Unexpected {Describe(Cur)} in the covergroup body.");
        Advance();
        RecoverToItemBoundary();
    }

    CoverageIffClauseSyntax? ParseCoverageIff()
    {
        if (!AtKw("iff")) return null;
        Token iff = Advance();
        var clause = new CoverageIffClauseSyntax(iff.Line, iff.Column);
        int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
        if (close < 0)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedCoverageIff, $"Expected '(' and a condition after 'iff', found {Describe(Cur)}.");
            return clause;
        }
        clause.Condition = ParseExpr(_p + 1, close, HdlExpressionParseContext.Condition);
        _p = close + 1;
        return clause;
    }

    // option.name = value ;  |  type_option.name = value ;
    CoverageOptionAssignmentSyntax? ParseCoverageOption()
    {
        Token head = Advance();
        var opt = new CoverageOptionAssignmentSyntax(head.Text == "type_option", head.Line, head.Column);
        Advance();
        if (!AtIdent)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedCoverageOption, $"Expected an option name after '{head.Text}.', found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return null;
        }
        Token name = Advance();
        opt.OptionName = name.Text;
        opt.NameLine = name.Line;
        opt.NameColumn = name.Column;
        if (!At(TokenKind.Assign))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedCoverageOption, $"Expected '=' after '{head.Text}.{name.Text}', found {Describe(Cur)}.");
            RecoverToItemBoundary();
            return null;
        }
        Token assign = Advance();
        opt.AssignLine = assign.Line;
        opt.AssignColumn = assign.Column;
        var (value, text) = ParseExprUntil(x => false, HdlExpressionParseContext.Normal);
        opt.Value = value;
        opt.ValueText = text;
        if (value == null) ErrorAt(Cur, ParseDiagnosticId.MalformedCoverageOption, $"Expected a value for '{head.Text}.{name.Text}'.");
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedCoverageOption, $"Expected ';' after the option, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
        opt.EndLine = Prev.Line;
        return opt;
    }

    // { bins ... ; option.x = v ; } of a coverpoint (bin != null) or of a cross (cross != null).
    void ParseCoverageBody(Action<CoverageBinSyntax>? bin, Action<CrossBinSyntax>? cross, Action<CoverageOptionAssignmentSyntax> option)
    {
        Token open = Advance();
        int close = BraceClose(_p - 1);
        while (!AtEnd && !At(TokenKind.RBrace))
        {
            if (close > 0 && _p >= close) break;
            int before = _p;
            if (AtIdent && Cur.Text is "option" or "type_option" && Peek().Kind == TokenKind.Dot)
            {
                CoverageOptionAssignmentSyntax? opt = ParseCoverageOption();
                if (opt != null) option(opt);
            }
            else if (AtKw("wildcard") || AtKw("bins") || AtKw("ignore_bins") || AtKw("illegal_bins"))
            {
                if (bin != null) { CoverageBinSyntax? b = ParseCoverageBin(); if (b != null) bin(b); }
                else { CrossBinSyntax? b = ParseCrossBin(); if (b != null) cross!(b); }
            }
            else if (AtKw("function"))
                ParseTaskOrFunction(new List<HdlAttributeSyntax>());
            else
            {
                ErrorAt(Cur, bin != null ? ParseDiagnosticId.MalformedCoverageBin : ParseDiagnosticId.MalformedCrossBin,
                    $"Unexpected {Describe(Cur)} in the bins.");
                SkipConstraintItem();
            }
            if (_p == before) Advance();
        }
        if (!Accept(TokenKind.RBrace))
            ErrorAt(Cur, ParseDiagnosticId.MalformedCoverageBin, $"Expected '}}' to close the bins opened on line {open.Line}, found {Describe(Cur)}.");
        Accept(TokenKind.Semicolon);
    }

    static CoverageBinKind BinKindOf(string kw) => kw switch
    {
        "ignore_bins" => CoverageBinKind.IgnoreBins,
        "illegal_bins" => CoverageBinKind.IllegalBins,
        _ => CoverageBinKind.Bins,
    };

    // [wildcard] bins name [[] | [n]] = { values } | default | default sequence | (transitions) [with (expr)] [iff (expr)] ;
    CoverageBinSyntax? ParseCoverageBin()
    {
        Token start = Cur;
        bool wildcard = AcceptKw("wildcard");
        if (!(AtKw("bins") || AtKw("ignore_bins") || AtKw("illegal_bins")))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedCoverageBin, $"Expected 'bins' after 'wildcard', found {Describe(Cur)}.");
            SkipConstraintItem();
            return null;
        }
        var b = new CoverageBinSyntax(BinKindOf(Advance().Text), start.Line, start.Column) { IsWildcard = wildcard };
        if (!AtIdent)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedCoverageBin, $"Expected a bin name, found {Describe(Cur)}.");
            SkipConstraintItem();
            return null;
        }
        Token name = Advance();
        b.Name = name.Text;
        b.NameLine = name.Line;
        b.NameColumn = name.Column;
        if (At(TokenKind.LBracket))
        {
            int rb = MatchClose(_p);
            if (rb == _p + 1) b.ArrayKind = CoverageBinArrayKind.Unsized;
            else if (rb > 0)
            {
                b.ArrayKind = CoverageBinArrayKind.Sized;
                b.ArraySize = ParseExpr(_p + 1, rb, HdlExpressionParseContext.Constant);
            }
            _p = rb > 0 ? rb + 1 : _p + 1;
        }
        if (!Accept(TokenKind.Assign))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedCoverageBin, $"Expected '=' after bin '{name.Text}', found {Describe(Cur)}.");
            SkipConstraintItem();
            return b;
        }
        if (AtKw("default"))
        {
            Advance();
            b.IsDefault = true;
            if (AtKw("sequence")) { Advance(); b.IsDefaultSequence = true; }
        }
        else if (At(TokenKind.LBrace))
            b.ValueSet = ParseCoverageValueSet(ParseDiagnosticId.MalformedCoverageValueSet);
        else if (At(TokenKind.LParen))
        {
            while (At(TokenKind.LParen))
            {
                CoverageTransitionSyntax? tr = ParseCoverageTransition();
                if (tr != null) b.Transitions.Add(tr);
                if (!Accept(TokenKind.Comma)) break;
            }
        }
        else
        {
            // bins x = expression (an array-valued expression)
            var (e, _) = ParseExprUntil(x => IsKw(x, "with") || IsKw(x, "iff"), HdlExpressionParseContext.BinsRange);
            b.ValueSet = new CoverageValueSetSyntax(Cur.Line, Cur.Column);
            if (e != null) b.ValueSet.Items.Add(e);
            else ErrorAt(Cur, ParseDiagnosticId.MalformedCoverageValueSet, $"Expected the bin values, found {Describe(Cur)}.");
        }
        if (AtKw("with"))
        {
            Token with = Advance();
            var clause = new CoverageWithClauseSyntax(with.Line, with.Column);
            int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
            if (close < 0) ErrorAt(Cur, ParseDiagnosticId.MalformedCoverageWith, $"Expected '(' after 'with', found {Describe(Cur)}.");
            else
            {
                clause.Expression = ParseExpr(_p + 1, close, HdlExpressionParseContext.Coverage);
                _p = close + 1;
            }
            b.With = clause;
        }
        b.Iff = ParseCoverageIff();
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedCoverageBin, $"Expected ';' after bin '{name.Text}', found {Describe(Cur)}.");
            SkipConstraintItem();
        }
        b.EndLine = Prev.Line;
        return b;
    }

    // { value | [lo:hi] | [lo:$] , ... }
    CoverageValueSetSyntax ParseCoverageValueSet(string id)
    {
        Token open = Advance();
        var set = new CoverageValueSetSyntax(open.Line, open.Column);
        int close = MatchCloseAt(_p - 1);
        if (close < 0)
        {
            ErrorAt(open, id, "Expected '}' to close the value set.");
            SkipConstraintItem();
            return set;
        }
        while (_p < close)
        {
            Token vs = Cur;
            int e = ScanTo(_p, x => x.Kind == TokenKind.Comma);
            if (e > close) e = close;
            if (e == _p)
            {
                ErrorAt(Cur, id, $"Expected a value in the set, found {Describe(Cur)}.");
                break;
            }
            ExpressionSyntax? v = At(TokenKind.LBracket) && MatchCloseAt(_p) == e - 1 ? ParseValueRange(_p, e - 1, id) : ParseExpr(_p, e, HdlExpressionParseContext.BinsRange);
            if (v != null) set.Items.Add(v);
            _p = e;
            if (!Accept(TokenKind.Comma)) break;
        }
        _p = close + 1;
        return set;
    }

    // [lo:hi] between `open` and `close`: a value range, `$` allowed as either bound.
    ExpressionSyntax? ParseValueRange(int open, int close, string id)
    {
        Token at = _t[open];
        int colon = -1;
        int depth = 0;
        for (int i = open + 1; i < close; i++)
        {
            if (IsOpen(_t[i].Kind)) depth++;
            else if (IsClose(_t[i].Kind)) depth--;
            else if (depth == 0 && _t[i].Kind == TokenKind.Colon) { colon = i; break; }
        }
        if (colon < 0)
        {
            ErrorAt(at, ParseDiagnosticId.MalformedValueRange, "Expected '[low:high]' in the value set.");
            return null;
        }
        ExpressionSyntax lo = ParseExpr(open + 1, colon, HdlExpressionParseContext.BinsRange) ?? new MissingExpressionSyntax(at.Line, at.Column);
        ExpressionSyntax hi = ParseExpr(colon + 1, close, HdlExpressionParseContext.BinsRange) ?? new MissingExpressionSyntax(at.Line, at.Column);
        return new ValueRangeExpressionSyntax(lo, hi, at.Line, at.Column);
    }

    // ( item => item => ... ) where item is a value, a range or a set, with an optional [*n] [->n] [=n] repetition.
    CoverageTransitionSyntax? ParseCoverageTransition()
    {
        Token open = Cur;
        int close = MatchClose(_p);
        if (close < 0)
        {
            ErrorAt(open, ParseDiagnosticId.MalformedTransitionBin, "Expected ')' to close the transition.");
            SkipConstraintItem();
            return null;
        }
        var tr = new CoverageTransitionSyntax(open.Line, open.Column);
        Advance();
        while (_p < close)
        {
            Token s = Cur;
            var item = new CoverageTransitionItemSyntax(s.Line, s.Column);
            int e = _p;
            int depth = 0;
            while (e < close && !(depth == 0 && (_t[e].Kind == TokenKind.Assign && _t[e + 1].Kind == TokenKind.GreaterThan
                || _t[e].Kind == TokenKind.LBracket && _t[e + 1].Kind is TokenKind.Star or TokenKind.Arrow or TokenKind.Assign)))
            {
                if (IsOpen(_t[e].Kind)) depth++;
                else if (IsClose(_t[e].Kind)) depth--;
                e++;
            }
            if (e == _p)
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedTransitionBin, $"Expected a value in the transition, found {Describe(Cur)}.");
                break;
            }
            if (ScanTo(_p, x => x.Kind == TokenKind.Comma) < e)
            {
                item.ValueSet = new CoverageValueSetSyntax(s.Line, s.Column);
                int k = _p;
                while (k < e)
                {
                    int ke = ScanTo(k, x => x.Kind == TokenKind.Comma);
                    if (ke > e) ke = e;
                    ExpressionSyntax? v = _t[k].Kind == TokenKind.LBracket && MatchCloseAt(k) == ke - 1
                        ? ParseValueRange(k, ke - 1, ParseDiagnosticId.MalformedTransitionBin) : ParseExpr(k, ke, HdlExpressionParseContext.BinsRange);
                    if (v != null) item.ValueSet.Items.Add(v);
                    k = ke + 1;
                }
            }
            else
                item.Value = _t[_p].Kind == TokenKind.LBracket && MatchCloseAt(_p) == e - 1
                    ? ParseValueRange(_p, e - 1, ParseDiagnosticId.MalformedTransitionBin) : ParseExpr(_p, e, HdlExpressionParseContext.BinsRange);
            _p = e;
            if (At(TokenKind.LBracket))
            {
                Token rb = Cur;
                int rclose = MatchClose(_p);
                Token op = Peek();
                CoverageRepetitionKind kind = op.Kind switch
                {
                    TokenKind.Arrow => CoverageRepetitionKind.GoTo,
                    TokenKind.Assign => CoverageRepetitionKind.NonConsecutive,
                    _ => CoverageRepetitionKind.Consecutive,
                };
                var rep = new CoverageTransitionRepetitionSyntax(kind, rb.Line, rb.Column);
                if (rclose < 0 || rclose > close)
                {
                    ErrorAt(rb, ParseDiagnosticId.MalformedTransitionRepetition, "Expected ']' to close the repetition.");
                    break;
                }
                int colon = ScanTo(_p + 2, x => x.Kind == TokenKind.Colon);
                if (colon < rclose)
                {
                    rep.Min = ParseExpr(_p + 2, colon, HdlExpressionParseContext.Constant);
                    rep.Max = ParseExpr(colon + 1, rclose, HdlExpressionParseContext.Constant);
                }
                else
                    rep.Min = ParseExpr(_p + 2, rclose, HdlExpressionParseContext.Constant);
                if (rep.Min == null) ErrorAt(rb, ParseDiagnosticId.MalformedTransitionRepetition, "Expected a repetition count.");
                item.Repetition = rep;
                _p = rclose + 1;
            }
            tr.Items.Add(item);
            if (At(TokenKind.Assign) && Peek().Kind == TokenKind.GreaterThan)
            {
                tr.ArrowSpans.Add((Cur.Line, Cur.Column));
                Advance();
                Advance();
                continue;
            }
            if (_p < close)
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedTransitionBin, $"Expected '=>' or ')' in the transition, found {Describe(Cur)}.");
                break;
            }
        }
        _p = close + 1;
        return tr;
    }

    // bins name = select_expression [with (expr)] ; of a cross (binsof(cp) [intersect {...}], &&, ||, !, parentheses).
    CrossBinSyntax? ParseCrossBin()
    {
        Token start = Cur;
        if (AtKw("wildcard")) Advance();
        var b = new CrossBinSyntax(BinKindOf(Advance().Text), start.Line, start.Column);
        if (!AtIdent)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedCrossBin, $"Expected a bin name, found {Describe(Cur)}.");
            SkipConstraintItem();
            return null;
        }
        Token name = Advance();
        b.Name = name.Text;
        b.NameLine = name.Line;
        b.NameColumn = name.Column;
        if (!Accept(TokenKind.Assign))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedCrossBin, $"Expected '=' after bin '{name.Text}', found {Describe(Cur)}.");
            SkipConstraintItem();
            return b;
        }
        if (AtKw("default")) { Advance(); b.IsDefault = true; }
        else b.Selection = ParseCrossSelect(0);
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedCrossSelection, $"Expected ';' after bin '{name.Text}', found {Describe(Cur)}.");
            SkipConstraintItem();
        }
        b.EndLine = Prev.Line;
        return b;
    }

    CrossSelectExpressionSyntax? ParseCrossSelect(int level)
    {
        if (!Enter()) return null;
        try
        {
            if (level < 2)
            {
                TokenKind op = level == 0 ? TokenKind.LogicalOr : TokenKind.LogicalAnd;
                CrossSelectExpressionSyntax? left = ParseCrossSelect(level + 1);
                while (At(op))
                {
                    Token o = Advance();
                    left = new CrossSelectBinarySyntax(o.Line, o.Column)
                    {
                        Left = left,
                        Right = ParseCrossSelect(level + 1),
                        OperatorText = o.Text,
                        OperatorLine = o.Line,
                        OperatorColumn = o.Column,
                    };
                }
                return left;
            }
            Token t = Cur;
            CrossSelectExpressionSyntax? primary;
            if (Accept(TokenKind.Bang))
                return new CrossSelectUnarySyntax(t.Line, t.Column) { Operand = ParseCrossSelect(2) };
            if (At(TokenKind.LParen))
            {
                Advance();
                primary = new CrossSelectParenSyntax(t.Line, t.Column) { Inner = ParseCrossSelect(0) };
                if (!Accept(TokenKind.RParen)) ErrorAt(Cur, ParseDiagnosticId.MalformedCrossSelection, $"Expected ')' in the cross selection, found {Describe(Cur)}.");
            }
            else if (AtKw("binsof"))
            {
                Advance();
                var bo = new BinsofExpressionSyntax(t.Line, t.Column);
                if (!Accept(TokenKind.LParen) || !AtIdent)
                {
                    ErrorAt(Cur, ParseDiagnosticId.MalformedBinsof, $"Expected 'binsof(coverpoint)', found {Describe(Cur)}.");
                    return bo;
                }
                Token cp = Advance();
                bo.CoverpointName = cp.Text;
                bo.CoverpointLine = cp.Line;
                bo.CoverpointColumn = cp.Column;
                if (Accept(TokenKind.Dot) && AtIdent)
                {
                    Token bn = Advance();
                    bo.BinName = bn.Text;
                    bo.BinLine = bn.Line;
                    bo.BinColumn = bn.Column;
                }
                if (!Accept(TokenKind.RParen)) ErrorAt(Cur, ParseDiagnosticId.MalformedBinsof, $"Expected ')' after the binsof target, found {Describe(Cur)}.");
                if (AtKw("intersect"))
                {
                    Token it = Advance();
                    bo.IntersectLine = it.Line;
                    bo.IntersectColumn = it.Column;
                    if (At(TokenKind.LBrace)) bo.Intersect = ParseCoverageValueSet(ParseDiagnosticId.MalformedIntersect);
                    else ErrorAt(Cur, ParseDiagnosticId.MalformedIntersect, $"Expected '{{' after 'intersect', found {Describe(Cur)}.");
                }
                primary = bo;
            }
            else if (AtIdent)
            {
                Token n = Advance();
                primary = new CrossSelectItemReferenceSyntax(n.Text, n.Line, n.Column);
            }
            else
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedCrossSelection, $"Expected 'binsof(...)' in the cross selection, found {Describe(Cur)}.");
                return null;
            }
            if (AtKw("with"))
            {
                Token w = Advance();
                var with = new CrossSelectWithSyntax(t.Line, t.Column) { Target = primary, WithLine = w.Line, WithColumn = w.Column };
                int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
                if (close < 0) ErrorAt(Cur, ParseDiagnosticId.MalformedCrossSelectWith, $"Expected '(' after 'with', found {Describe(Cur)}.");
                else
                {
                    with.WithExpression = ParseExpr(_p + 1, close, HdlExpressionParseContext.Coverage);
                    _p = close + 1;
                }
                if (AtKw("matches"))
                {
                    Token m = Advance();
                    with.HasMatches = true;
                    with.MatchesLine = m.Line;
                    with.MatchesColumn = m.Column;
                    var (me, _) = ParseExprUntil(x => x.Kind is TokenKind.LogicalAnd or TokenKind.LogicalOr, HdlExpressionParseContext.Coverage);
                    with.MatchesExpression = me;
                    if (me == null) ErrorAt(Cur, ParseDiagnosticId.MalformedMatchesClause, $"Expected a value after 'matches', found {Describe(Cur)}.");
                }
                primary = with;
            }
            return primary;
        }
        finally { Leave(); }
    }

    // ------------------------------------------------------------------ classes

    // [virtual] class [lifetime] name [#(params)] [extends base [#(args)]] [implements i {, i}] ; items endclass
    ClassDeclarationSyntax ParseClassDeclaration(List<HdlAttributeSyntax> attrs, bool isInterfaceClass)
    {
        if (!Enter())
        {
            Token at = Cur;
            while (!AtEnd && !AtKw("class")) Advance();
            Advance();
            SkipToEndKeyword("class", "endclass", out _);
            return new ClassDeclarationSyntax("", false, "", "", at.Line, at.Column);
        }
        try { return ParseClassDeclarationCore(attrs, isInterfaceClass); }
        finally { Leave(); }
    }

    ClassDeclarationSyntax ParseClassDeclarationCore(List<HdlAttributeSyntax> attrs, bool isInterfaceClass)
    {
        Token start = Cur;
        bool isVirtual = AcceptKw("virtual");
        Token kw = Advance();
        ErrorSvOnly(kw, "A class declaration");
        if (AtKw("automatic") || AtKw("static")) Advance();
        Token nameTok = Cur;
        string name = "";
        if (AtIdent) name = Advance().Text;
        else ErrorAt(Cur, ParseDiagnosticId.MalformedClass, $"Expected a class name, found {Describe(Cur)}.");
        string paramText = "";
        var parameters = new List<ClassParameterSyntax>();
        if (At(TokenKind.Hash) && Peek().Kind == TokenKind.LParen)
        {
            Advance();
            int c = MatchClose(_p);
            paramText = c > 0 ? Text(_p + 1, c) : "";
            var decls = new List<DeclarationSyntax>();
            _p--;
            ParseParameterList(decls);
            foreach (DeclarationSyntax d in decls)
                parameters.Add(new ClassParameterSyntax(d.Name, d.IsTypeParameter, d.ValueText, d.Line, d.Column) { DefaultExpression = d.ValueExpression });
        }
        string baseName = "";
        var baseArgs = new List<ClassSpecializationArgSyntax>();
        if (AcceptKw("extends"))
        {
            if (AtIdent)
            {
                int s = _p;
                Advance();
                while (At(TokenKind.ColonColon) && IsIdent(Peek())) { Advance(); Advance(); }
                baseName = Text(s, _p);
                if (At(TokenKind.Hash) && Peek().Kind == TokenKind.LParen)
                {
                    Advance();
                    int c = MatchClose(_p);
                    ParseConnectionList(c, (formal, text, expr, tok) =>
                        baseArgs.Add(new ClassSpecializationArgSyntax(formal.Length > 0 ? formal : null, text, tok.Line, tok.Column) { Expression = expr }),
                        HdlExpressionParseContext.Parameter, out _, out _);
                }
                if (At(TokenKind.LParen)) { int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p + 1; }
            }
            else
                ErrorAt(Cur, ParseDiagnosticId.MalformedClass, $"Expected a base class name after 'extends', found {Describe(Cur)}.");
        }
        var cls = new ClassDeclarationSyntax(name, isVirtual, paramText, baseName, start.Line, start.Column)
        {
            Attributes = attrs,
            IsInterfaceClass = isInterfaceClass,
            NameColumn = nameTok.Column,
        };
        cls.Parameters.AddRange(parameters);
        cls.BaseArguments.AddRange(baseArgs);
        if (AcceptKw("implements"))
        {
            while (AtIdent)
            {
                Token i = Advance();
                string iname = i.Text;
                while (At(TokenKind.ColonColon) && IsIdent(Peek())) { Advance(); iname += "::" + Advance().Text; }
                if (At(TokenKind.Hash) && Peek().Kind == TokenKind.LParen) { Advance(); int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p + 1; }
                cls.ImplementsNames.Add(new NameReferenceSyntax(iname, i.Line, i.Column));
                if (!Accept(TokenKind.Comma)) break;
            }
            if (cls.ImplementsNames.Count == 0)
                ErrorAt(Cur, ParseDiagnosticId.MalformedImplementsClause, $"Expected an interface class name after 'implements', found {Describe(Cur)}.");
        }
        Expect(TokenKind.Semicolon, ParseDiagnosticId.MalformedClass, "';' after the class header");
        while (!AtEnd && !AtKw("endclass"))
        {
            if (Cur.Kind == TokenKind.Keyword && (DesignUnitStartKeywords.Contains(Cur.Text) && !IsKw(Peek(), "class") || DesignUnitEndKeywords.Contains(Cur.Text))) break;
            int before = _p;
            ParseClassItem(cls);
            if (_p == before) Advance();
        }
        if (AtKw("endclass"))
        {
            cls.EndLine = Advance().Line;
            SkipEndLabel(name);
        }
        else
        {
            cls.EndLine = Prev.Line;
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEndClass, $"Expected 'endclass' to close class '{name}', found {Describe(Cur)}.");
        }
        return cls;
    }

    void ParseClassItem(ClassDeclarationSyntax cls)
    {
        List<HdlAttributeSyntax> attrs = TryParseAttributeInstances();
        if (At(TokenKind.Semicolon)) { Advance(); return; }
        var modifiers = new List<string>();
        while (Cur.Kind == TokenKind.Keyword && Cur.Text is "local" or "protected" or "static" or "virtual" or "pure" or "extern"
                   or "rand" or "randc" or "const" && !(Cur.Text == "virtual" && (IsKw(Peek(), "class") || IsKw(Peek(), "interface") && !IsIdent(Peek(2)))))
        {
            if (Cur.Text == "virtual" && IsKw(Peek(), "interface")) break;
            modifiers.Add(Advance().Text);
        }
        Token t = Cur;
        if (t.Kind == TokenKind.Keyword)
        {
            switch (t.Text)
            {
                case "function":
                case "task":
                    if (modifiers.Contains("extern") || modifiers.Contains("pure"))
                    {
                        cls.ExternPrototypes.Add(ParseExternMethodPrototype(modifiers));
                        return;
                    }
                    cls.Methods.Add(ParseClassMethod(modifiers));
                    return;
                case "constraint":
                    cls.ConstraintDeclarations.Add(ParseConstraintDeclaration(modifiers, out ConstraintBlockSyntax block));
                    cls.Constraints.Add(block);
                    return;
                case "covergroup":
                    cls.Covergroups.Add(ParseCovergroupDeclaration());
                    return;
                case "class":
                    ClassDeclarationSyntax nested = ParseClassDeclaration(attrs, isInterfaceClass: false);
                    nested.EnclosingClass = cls;
                    cls.NestedClasses.Add(nested);
                    return;
                case "typedef":
                    if (IsKw(Peek(), "class") || IsKw(Peek(), "interface") || IsIdent(Peek()) && Peek(2).Kind == TokenKind.Semicolon)
                    {
                        cls.ForwardTypedefs.Add(ParseForwardTypedef());
                        return;
                    }
                    ParseTypedef(new List<TypedefDeclarationSyntax>(), new List<EnumDeclarationSyntax>(), new List<StructDeclarationSyntax>());
                    return;
                case "parameter":
                case "localparam":
                    ParseParameterDeclaration(cls.Properties, attrs);
                    return;
                case "import":
                    ParseImportDeclaration(isExport: false);
                    return;
            }
        }
        if (IsDeclarationStart(t) || IsIdent(t) && LooksLikeDeclaration())
        {
            int first = cls.Properties.Count;
            ParseDataDeclaration(cls.Properties, attrs, null, null);
            if (modifiers.Count > 0)
                for (int i = first; i < cls.Properties.Count; i++)
                {
                    cls.Properties[i] = Requalify(cls.Properties[i], string.Join(" ", modifiers));
                }
            return;
        }
        ErrorAt(t, ParseDiagnosticId.MalformedClass, $"Unexpected {Describe(t)} in class '{cls.Name}'.");
        Advance();
        RecoverToItemBoundary();
    }

    // The declaration with its qualifiers (rand, static, local ...) written in front of its type text.
    static DeclarationSyntax Requalify(DeclarationSyntax d, string qualifiers)
    {
        var r = new DeclarationSyntax(Join(qualifiers, d.TypeText), d.Name, d.Line, d.Column, d.RangeText, d.ValueText)
        {
            ValueExpression = d.ValueExpression,
            RangeExpression = d.RangeExpression,
            PackedDimensions = d.PackedDimensions,
            UnpackedDimensionText = d.UnpackedDimensionText,
            UnpackedDimensionExpression = d.UnpackedDimensionExpression,
            AllUnpackedDimensions = d.AllUnpackedDimensions,
            Attributes = d.Attributes,
            EndLine = d.EndLine,
            EndColumn = d.EndColumn,
            ExtentStartLine = d.ExtentStartLine,
            ExtentStartColumn = d.ExtentStartColumn,
        };
        return r;
    }

    // The '}' matching the '{' at `open`, across ';' (constraint and bins bodies hold statements).
    int BraceClose(int open)
    {
        int depth = 0;
        for (int i = open; i < _t.Count; i++)
        {
            TokenKind k = _t[i].Kind;
            if (k == TokenKind.EndOfFile) return -1;
            if (k == TokenKind.LBrace) depth++;
            else if (k == TokenKind.RBrace && --depth == 0) return i;
            else if (_t[i].Kind == TokenKind.Keyword && DesignUnitEndKeywords.Contains(_t[i].Text)) return -1;
        }
        return -1;
    }

    ClassMethodSyntax ParseClassMethod(List<string> modifiers)
    {
        SubroutineParts parts = ParseSubroutine(allowScopedName: false);
        var m = new ClassMethodSyntax(parts.IsFunction, parts.Name, parts.Line, parts.Column)
        {
            ReturnTypeText = parts.ReturnTypeText,
            EndLine = parts.EndLine,
        };
        m.Modifiers.AddRange(modifiers);
        m.Parameters.AddRange(parts.Parameters);
        m.Body.AddRange(parts.Body);
        return m;
    }

    // extern|pure virtual function|task prototype ;
    ExternMethodPrototypeSyntax ParseExternMethodPrototype(List<string> modifiers)
    {
        Token kw = Advance();
        bool isFunction = kw.Text == "function";
        if (AtKw("automatic") || AtKw("static")) Advance();
        string returnType = "";
        if (isFunction && !(AtIdent && Peek().Kind is TokenKind.LParen or TokenKind.Semicolon) && !AtKw("new"))
            returnType = ReadDataTypeWords(out List<RangeExpressionSyntax> _, out string _);
        Token nameTok = Cur;
        string name = "";
        if (AtIdent || AtKw("new")) name = Advance().Text;
        else ErrorAt(Cur, ParseDiagnosticId.MalformedExternPrototype, $"Expected the method name, found {Describe(Cur)}.");
        var proto = new ExternMethodPrototypeSyntax(isFunction, name, nameTok.Line, nameTok.Column)
        {
            ReturnTypeText = returnType,
            IsPureVirtual = modifiers.Contains("pure"),
            IsExtern = modifiers.Contains("extern"),
        };
        proto.Modifiers.AddRange(modifiers);
        if (At(TokenKind.LParen)) ParseSubroutinePorts(proto.Parameters);
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedExternPrototype, $"Expected ';' after the method prototype, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
        proto.EndLine = Prev.Line;
        return proto;
    }

    // True when the cursor is on `function|task [type] Class::method`.
    bool LooksLikeOutOfBlockMethod()
    {
        if (!(AtKw("function") || AtKw("task"))) return false;
        int end = ScanTo(_p + 1, x => x.Kind == TokenKind.LParen);
        for (int i = _p + 1; i + 2 <= end; i++)
            if (IsIdent(_t[i]) && _t[i + 1].Kind == TokenKind.ColonColon && (i + 2 == end - 1) && (IsIdent(_t[i + 2]) || IsKw(_t[i + 2], "new")))
                return true;
        return false;
    }

    OutOfBlockMethodDefinitionSyntax ParseOutOfBlockMethodDefinition()
    {
        SubroutineParts parts = ParseSubroutine(allowScopedName: true);
        var m = new OutOfBlockMethodDefinitionSyntax(parts.ClassName, parts.Name, parts.IsFunction, parts.Line, parts.Column)
        {
            ReturnTypeText = parts.ReturnTypeText,
            EndLine = parts.EndLine,
        };
        m.Parameters.AddRange(parts.Parameters);
        m.Body.AddRange(parts.Body);
        return m;
    }

    // ------------------------------------------------------------------ tasks and functions

    /// <summary>What one task or function declaration holds, before it is placed in its syntax class.</summary>
    sealed class SubroutineParts
    {
        public bool IsFunction;
        public string Name = "";
        public string ClassName = "";
        public int Line;
        public int Column;
        public int EndLine;
        public bool IsAutomatic;
        public string ReturnTypeText = "";
        public string ReturnRangeText = "";
        public List<RangeExpressionSyntax> ReturnDimensions = new();
        public List<PortDeclarationSyntax> Parameters = new();
        public List<StatementSyntax> Body = new();
        public List<(int Line, int Col)> TimingLocations = new();
        public bool HasReturn;
        public bool ReturnsValue;
    }

    TaskOrFunctionSyntax ParseTaskOrFunction(List<HdlAttributeSyntax> attrs)
    {
        SubroutineParts parts = ParseSubroutine(allowScopedName: false);
        var tf = new TaskOrFunctionSyntax(parts.IsFunction, parts.Name, parts.Line, parts.Column, parts.EndLine)
        {
            ReturnTypeText = parts.ReturnTypeText,
            ReturnRangeText = parts.ReturnRangeText,
            ReturnRangeExpression = parts.ReturnDimensions.Count > 0 ? parts.ReturnDimensions[0] : null,
            ReturnPackedDimensions = parts.ReturnDimensions,
            IsAutomatic = parts.IsAutomatic,
            Attributes = attrs,
            HasReturnStatement = parts.HasReturn,
            AssignsReturnValue = parts.IsFunction && parts.ReturnsValue,
        };
        tf.TimingControlLocations.AddRange(parts.TimingLocations);
        tf.Parameters.AddRange(parts.Parameters);
        tf.Body.AddRange(parts.Body);
        foreach (StatementSyntax s in parts.Body) ScanSubroutineBody(tf, s);
        return tf;
    }

    // Records on `tf` what its body statements do: assignments to the function name and task enables.
    static void ScanSubroutineBody(TaskOrFunctionSyntax tf, StatementSyntax? s)
    {
        switch (s)
        {
            case null:
                return;
            case ProceduralAssignmentSyntax a:
                if (tf.IsFunction && RootName(a.LeftText) == tf.Name) tf.AssignsReturnValue = true;
                return;
            case TaskCallStatementSyntax c:
                if (!c.IsSystemCall) tf.TaskEnableLocations.Add((c.Name, c.Line, c.Column));
                return;
        }
        foreach (StatementSyntax child in ChildStatements(s)) ScanSubroutineBody(tf, child);
    }

    static IEnumerable<StatementSyntax?> ChildStatements(StatementSyntax s)
    {
        switch (s)
        {
            case BlockStatementSyntax b: foreach (StatementSyntax x in b.Statements) yield return x; break;
            case IfStatementSyntax i: yield return i.ThenStatement; yield return i.ElseStatement; break;
            case CaseStatementSyntax c: foreach (CaseItemSyntax item in c.CaseItems) yield return item.Statement; break;
            case ForStatementSyntax f: yield return f.Body; break;
            case ForeachStatementSyntax f: yield return f.Body; break;
            case WhileStatementSyntax w: yield return w.Body; break;
            case RepeatStatementSyntax r: yield return r.Body; break;
            case ForeverStatementSyntax f: yield return f.Body; break;
            case DoWhileStatementSyntax d: yield return d.Body; break;
            case EventControlStatementSyntax e: yield return e.Statement; break;
            case WaitStatementSyntax w: yield return w.Body; break;
            case ForkJoinStatementSyntax f: foreach (StatementSyntax x in f.Statements) yield return x; break;
            case RandCaseStatementSyntax r: foreach (RandCaseBranchSyntax br in r.Branches) yield return br.Body; break;
        }
    }

    static string RootName(string text)
    {
        int i = 0;
        while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '_' or '$')) i++;
        return text[..i];
    }

    // function|task [automatic|static] [return type] [Class::]name [( ports )] ; [port declarations] statements endfunction|endtask [: name]
    SubroutineParts ParseSubroutine(bool allowScopedName)
    {
        Token kw = Advance();
        var parts = new SubroutineParts { IsFunction = kw.Text == "function", Line = kw.Line, Column = kw.Column };
        string endKw = parts.IsFunction ? "endfunction" : "endtask";
        if (AtKw("automatic")) { Advance(); parts.IsAutomatic = true; }
        else if (AtKw("static")) Advance();
        if (parts.IsFunction && !(AtIdent && Peek().Kind is TokenKind.LParen or TokenKind.Semicolon or TokenKind.ColonColon && !IsIdent(Peek(3)) && Peek(3).Kind != TokenKind.ColonColon) && !AtKw("new"))
        {
            if (AtIdent && Peek().Kind == TokenKind.ColonColon && IsIdent(Peek(2)) && Peek(3).Kind is TokenKind.LParen or TokenKind.Semicolon)
            {
                // Class::method with an implicit return type
            }
            else
            {
                parts.ReturnTypeText = ReadDataTypeWords(out parts.ReturnDimensions, out parts.ReturnRangeText);
                if (parts.ReturnTypeText.Length == 0 && parts.ReturnDimensions.Count == 0 && AtIdent && IsIdent(Peek()))
                    parts.ReturnTypeText = Advance().Text;
            }
        }
        if (AtIdent && Peek().Kind == TokenKind.ColonColon && (IsIdent(Peek(2)) || IsKw(Peek(2), "new")))
        {
            if (!allowScopedName)
                ErrorAt(Cur, ParseDiagnosticId.MalformedOutOfBlockMethod, "A 'Class::method' definition belongs outside the class, at package or file scope.");
            parts.ClassName = Advance().Text;
            Advance();
        }
        if (AtIdent || AtKw("new"))
        {
            parts.Name = Advance().Text;
        }
        else
        {
            ErrorAt(Cur, parts.IsFunction ? ParseDiagnosticId.MissingFunctionName : ParseDiagnosticId.MissingTaskName,
                $"Expected the {kw.Text} name, found {Describe(Cur)}.");
        }
        if (At(TokenKind.LParen)) ParseSubroutinePorts(parts.Parameters);
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after the {kw.Text} header, found {Describe(Cur)}.");
            RecoverToItemBoundary();
        }
        SubroutineParts? outer = _subroutine;
        bool outerReturn = _sawReturn, outerReturnValue = _sawReturnValue;
        _subroutine = parts;
        _sawReturn = _sawReturnValue = false;
        try
        {
            ParseSubroutineBody(parts, endKw);
        }
        finally
        {
            parts.HasReturn = _sawReturn;
            parts.ReturnsValue = _sawReturnValue;
            _subroutine = outer;
            _sawReturn = outerReturn;
            _sawReturnValue = outerReturnValue;
        }
        if (AtKw(endKw))
        {
            parts.EndLine = Advance().Line;
            SkipEndLabel(parts.Name);
        }
        else
        {
            parts.EndLine = Prev.Line;
            ErrorAt(Cur, parts.IsFunction ? ParseDiagnosticId.ExpectedEndFunction : ParseDiagnosticId.ExpectedEndTask,
                $"Expected '{endKw}' to close {kw.Text} '{parts.Name}', found {Describe(Cur)}.");
        }
        return parts;
    }

    void ParseSubroutineBody(SubroutineParts parts, string endKw)
    {
        while (!AtEnd && !AtKw(endKw))
        {
            Token t = Cur;
            // A missing end keyword: stop at what can only start or close an enclosing construct.
            if (t.Kind == TokenKind.Keyword && (DesignUnitEndKeywords.Contains(t.Text) || DesignUnitStartKeywords.Contains(t.Text)
                || t.Text is "endfunction" or "endtask" or "endgenerate" or "always" or "always_ff" or "always_comb" or "always_latch"
                    or "initial" or "final" or "function" or "task"))
                break;
            int before = _p;
            if (t.Kind == TokenKind.Keyword && t.Text is "input" or "output" or "inout" or "ref")
                ParsePortDeclarationItem(parts.Parameters, new List<HdlAttributeSyntax>());
            else if (t.Kind == TokenKind.Keyword && t.Text == "const" && IsKw(Peek(), "ref"))
            {
                Advance();
                ParsePortDeclarationItem(parts.Parameters, new List<HdlAttributeSyntax>());
            }
            else
            {
                StatementSyntax? s = ParseStatement();
                if (s != null) parts.Body.Add(s);
            }
            if (_p == before) Advance();
        }
    }

    // ( [direction] [type] name [= default] {, ...} ) of a task, function or DPI prototype.
    void ParseSubroutinePorts(List<PortDeclarationSyntax> ports)
    {
        int close = MatchClose(_p);
        Advance();
        if (Accept(TokenKind.RParen)) return;
        PortDirection direction = PortDirection.Input;
        string typeText = "";
        string rangeText = "";
        List<RangeExpressionSyntax> dims = new();
        while (!AtEnd)
        {
            TryParseAttributeInstances();
            bool changed = false;
            if (AtKw("const") && IsKw(Peek(), "ref")) Advance();
            if (At(TokenKind.Keyword) && Cur.Text is "input" or "output" or "inout" or "ref")
            {
                direction = Cur.Text switch { "input" => PortDirection.Input, "output" => PortDirection.Output, "inout" => PortDirection.Inout, _ => PortDirection.Unknown };
                Advance();
                changed = true;
            }
            if (!(AtIdent && Peek().Kind is TokenKind.Comma or TokenKind.RParen or TokenKind.Assign or TokenKind.LBracket))
            {
                string words = ReadDataTypeWords(out List<RangeExpressionSyntax> d, out string r);
                if (words.Length == 0 && d.Count == 0 && AtIdent && IsIdent(Peek())) words = Advance().Text;
                if (changed || words.Length > 0 || d.Count > 0) { typeText = words; dims = d; rangeText = r; }
            }
            else if (changed) { typeText = ""; dims = new(); rangeText = ""; }
            if (!AtIdent)
            {
                ErrorAt(Cur, ParseDiagnosticId.InvalidPortDeclaration, $"Expected an argument name, found {Describe(Cur)}.");
                if (close > 0) _p = close + 1;
                return;
            }
            Token name = Advance();
            ports.Add(ParsePortTail(name, direction, typeText, rangeText, dims, isAnsi: true, x => x.Kind is TokenKind.Comma or TokenKind.RParen));
            if (Accept(TokenKind.Comma)) continue;
            if (Accept(TokenKind.RParen)) return;
            ErrorAt(Cur, ParseDiagnosticId.ExpectedCommaOrParen, $"Expected ',' or ')' in the argument list, found {Describe(Cur)}.");
            if (close > 0) _p = close + 1;
            return;
        }
    }

    // ------------------------------------------------------------------ user-defined primitives

    void ParseUserDefinedPrimitive(List<HdlAttributeSyntax> attrs)
    {
        Token kw = Advance();
        string name = AtIdent ? Advance().Text : "";
        if (name.Length == 0) ErrorAt(Cur, ParseDiagnosticId.MalformedPrimitiveHeader, $"Expected a primitive name, found {Describe(Cur)}.");
        var udp = new PrimitiveDeclarationSyntax(name, kw.Line, kw.Column) { Attributes = attrs };
        _primitives.Add(udp);
        var portNames = new List<(string Name, int Line, int Column)>();
        if (At(TokenKind.LParen)) ParsePortList(udp.PortDeclarations, portNames, _ => { });
        else ErrorAt(Cur, ParseDiagnosticId.MalformedPrimitiveHeader, $"Expected '(' and the port list of primitive '{name}', found {Describe(Cur)}.");
        foreach (var p in portNames) udp.PortNames.Add(p.Name);
        foreach (PortDeclarationSyntax p in udp.PortDeclarations) udp.PortNames.Add(p.Name);
        Expect(TokenKind.Semicolon, ParseDiagnosticId.MalformedPrimitiveHeader, "';' after the primitive header");
        while (!AtEnd && !AtKw("endprimitive"))
        {
            Token t = Cur;
            if (t.Kind == TokenKind.Keyword && (DesignUnitStartKeywords.Contains(t.Text) || DesignUnitEndKeywords.Contains(t.Text))) break;
            int before = _p;
            if (t.Kind == TokenKind.Keyword && t.Text is "input" or "output")
                ParsePortDeclarationItem(udp.PortDeclarations, new List<HdlAttributeSyntax>());
            else if (AtKw("reg"))
            {
                udp.IsSequential = true;
                Advance();
                while (AtIdent) { Advance(); if (!Accept(TokenKind.Comma)) break; }
                Expect(TokenKind.Semicolon, ParseDiagnosticId.InvalidPrimitiveBodyItem, "';' after the reg declaration");
            }
            else if (AtKw("initial"))
            {
                Advance();
                int e = ScanTo(_p, x => false);
                int eq = -1;
                for (int i = _p; i < e; i++) if (_t[i].Kind == TokenKind.Assign) { eq = i; break; }
                udp.InitialValueText = eq >= 0 ? Text(eq + 1, e) : "";
                _p = e;
                Expect(TokenKind.Semicolon, ParseDiagnosticId.InvalidPrimitiveBodyItem, "';' after the initial statement");
            }
            else if (AtKw("table"))
                ParseUdpTable(udp);
            else
            {
                ErrorAt(t, ParseDiagnosticId.InvalidPrimitiveBodyItem, $"Unexpected {Describe(t)} in primitive '{name}'.");
                Advance();
                RecoverToItemBoundary();
            }
            if (_p == before) Advance();
        }
        if (AtKw("endprimitive"))
        {
            udp.EndLine = Advance().Line;
            SkipEndLabel(name);
        }
        else
        {
            udp.EndLine = Prev.Line;
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEndPrimitive, $"Expected 'endprimitive' to close primitive '{name}', found {Describe(Cur)}.");
        }
    }

    void ParseUdpTable(PrimitiveDeclarationSyntax udp)
    {
        Advance();
        while (!AtEnd && !AtKw("endtable"))
        {
            if (Cur.Kind == TokenKind.Keyword && (Cur.Text == "endprimitive" || DesignUnitStartKeywords.Contains(Cur.Text))) break;
            Token rowStart = Cur;
            var fields = new List<string> { "" };
            while (!AtEnd && !At(TokenKind.Semicolon) && !AtKw("endtable"))
            {
                if (At(TokenKind.Colon)) { fields.Add(""); Advance(); continue; }
                fields[^1] += Advance().Text;
            }
            if (!Accept(TokenKind.Semicolon))
            {
                ErrorAt(Cur, ParseDiagnosticId.InvalidPrimitiveTableRow, $"Expected ';' at the end of the table row, found {Describe(Cur)}.");
                continue;
            }
            if (fields.Count is < 2 or > 3 || fields[^1].Length != 1)
            {
                ErrorAt(rowStart, ParseDiagnosticId.InvalidPrimitiveTableRow, "A table row needs inputs ':' [state ':'] one output symbol.");
                continue;
            }
            var inputs = new List<string>();
            string f = fields[0];
            for (int i = 0; i < f.Length; i++)
            {
                if (f[i] == '(')
                {
                    int c = f.IndexOf(')', i);
                    if (c < 0) c = f.Length - 1;
                    inputs.Add(f.Substring(i, c - i + 1));
                    i = c;
                }
                else
                    inputs.Add(f[i].ToString());
            }
            udp.TableRows.Add(new UdpTableRowSyntax(inputs, fields.Count == 3 ? fields[1] : null, fields[^1], rowStart.Line, rowStart.Column));
        }
        if (!AcceptKw("endtable"))
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEndTable, $"Expected 'endtable', found {Describe(Cur)}.");
    }

    // ------------------------------------------------------------------ procedural blocks and statements

    // Set while a task or function body is parsed: what its statements do that the syntax tree does not keep.
    SubroutineParts? _subroutine;
    bool _sawReturn;
    bool _sawReturnValue;
    int _timingControls;

    ProceduralBlockSyntax ParseProceduralBlock(List<HdlAttributeSyntax> attrs)
    {
        Token kw = Advance();
        ProceduralBlockKind kind = kw.Text switch
        {
            "always_ff" => ProceduralBlockKind.AlwaysFf,
            "always_comb" => ProceduralBlockKind.AlwaysComb,
            "always_latch" => ProceduralBlockKind.AlwaysLatch,
            "initial" => ProceduralBlockKind.Initial,
            "final" => ProceduralBlockKind.Final,
            _ => ProceduralBlockKind.Always,
        };
        if (kind is not (ProceduralBlockKind.Always or ProceduralBlockKind.Initial)) ErrorSvOnly(kw, $"'{kw.Text}'");
        var entries = new List<SensitivityEntrySyntax>();
        bool star = false;
        bool hasEvent = false;
        int eventStart = _p;
        if (kind is ProceduralBlockKind.Always or ProceduralBlockKind.AlwaysFf or ProceduralBlockKind.AlwaysComb or ProceduralBlockKind.AlwaysLatch
            && At(TokenKind.At))
        {
            Token at = Cur;
            hasEvent = true;
            star = ParseEventControl(entries);
            if (kind == ProceduralBlockKind.AlwaysComb)
                ErrorAt(at, ParseDiagnosticId.AlwaysCombEventControlNotAllowed, "'always_comb' infers its sensitivity; it cannot have an event control.");
            else if (kind == ProceduralBlockKind.AlwaysLatch)
                ErrorAt(at, ParseDiagnosticId.AlwaysLatchEventControlNotAllowed, "'always_latch' infers its sensitivity; it cannot have an event control.");
        }
        if (kind == ProceduralBlockKind.AlwaysFf && !hasEvent)
            ErrorAt(Cur, ParseDiagnosticId.AlwaysFfRequiresEventControl, "'always_ff' must begin with an event control such as @(posedge clk).");
        // The header is the block's event control ("@(posedge clk)"); empty when it has none.
        string header = Text(eventStart, _p);
        var pb = new ProceduralBlockSyntax(kind, header, kw.Line, kw.Column)
        {
            Attributes = attrs,
            IsStarSensitivity = star,
        };
        pb.SensitivityEntries.AddRange(entries);
        int timingBefore = _timingControls;
        if (AtEnd || Cur.Kind == TokenKind.Keyword && (DesignUnitEndKeywords.Contains(Cur.Text) || Cur.Text is "end" or "endgenerate"))
        {
            ErrorAt(Cur, kind == ProceduralBlockKind.Initial ? ParseDiagnosticId.ExpectedStatementAfterInitial : ParseDiagnosticId.ExpectedStatementAfterAlways,
                $"Expected a statement after '{kw.Text}', found {Describe(Cur)}.");
        }
        else
            pb.Body = ParseStatement();
        pb.HasProceduralTimingControl = _timingControls > timingBefore;
        pb.EndLine = Prev.Line;
        return pb;
    }

    // @ ( event_expression ) | @* | @(*) | @ name — fills `entries`; returns true for a star sensitivity.
    bool ParseEventControl(List<SensitivityEntrySyntax> entries)
    {
        Advance();
        if (Accept(TokenKind.Star)) return true;
        if (AtIdent)
        {
            int s = _p;
            Advance();
            while (At(TokenKind.Dot) && IsIdent(Peek())) { Advance(); Advance(); }
            entries.Add(new SensitivityEntrySyntax(HdlSensitivityEdgeKind.None, Text(s, _p), _t[s].Line, _t[s].Column));
            return false;
        }
        if (!At(TokenKind.LParen))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedEventControl, $"Expected '(' or '*' after '@', found {Describe(Cur)}.");
            return false;
        }
        int close = MatchClose(_p);
        if (close < 0)
        {
            // Skip the broken event expression up to the statement it controls (or the ';' that ends it).
            ErrorAt(Cur, ParseDiagnosticId.MalformedEventControl, "Expected ')' to close the event control.");
            _p = ScanTo(_p + 1, x => false);
            return false;
        }
        Advance();
        if (At(TokenKind.Star) && _p + 1 == close)
        {
            _p = close + 1;
            return true;
        }
        while (_p < close)
        {
            Token start = Cur;
            HdlSensitivityEdgeKind edge = HdlSensitivityEdgeKind.None;
            if (AtKw("posedge")) { Advance(); edge = HdlSensitivityEdgeKind.Posedge; }
            else if (AtKw("negedge")) { Advance(); edge = HdlSensitivityEdgeKind.Negedge; }
            else if (AtKw("edge")) Advance();
            int s = _p;
            int e = s;
            int depth = 0;
            while (e < close)
            {
                TokenKind k = _t[e].Kind;
                if (depth == 0 && (k == TokenKind.Comma || IsKw(_t[e], "or") || IsKw(_t[e], "iff"))) break;
                if (IsOpen(k)) depth++;
                else if (IsClose(k)) depth--;
                e++;
            }
            if (e == s)
            {
                ErrorAt(_t[s], ParseDiagnosticId.MalformedEventControl, $"Expected a signal in the event control, found {Describe(_t[s])}.");
                _p = close + 1;
                return false;
            }
            ParseExpr(s, e, HdlExpressionParseContext.Normal);
            entries.Add(new SensitivityEntrySyntax(edge, Text(s, e), start.Line, start.Column));
            _p = e;
            if (AtKw("iff"))
            {
                Advance();
                int ie = _p;
                depth = 0;
                while (ie < close && !(depth == 0 && (_t[ie].Kind == TokenKind.Comma || IsKw(_t[ie], "or"))))
                {
                    if (IsOpen(_t[ie].Kind)) depth++;
                    else if (IsClose(_t[ie].Kind)) depth--;
                    ie++;
                }
                ParseExpr(_p, ie, HdlExpressionParseContext.Condition);
                _p = ie;
            }
            if (_p < close && (Accept(TokenKind.Comma) || AcceptKw("or")))
            {
                if (_p == close) ErrorAt(_t[close], ParseDiagnosticId.MalformedEventControl, "Expected a signal after the separator in the event control.");
                continue;
            }
            if (_p < close)
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedEventControl, $"Unexpected {Describe(Cur)} in the event control.");
                break;
            }
        }
        _p = close + 1;
        return false;
    }

    StatementSyntax? ParseStatement()
    {
        if (!Enter())
        {
            SkipNestedStatement();
            return null;
        }
        try { return ParseStatementCore(); }
        finally { Leave(); }
    }

    // A statement that must be present (a loop body, a case item): the null statement becomes an empty block.
    StatementSyntax RequireStatement(string missingId, string after)
    {
        Token at = Cur;
        if (AtEnd || IsStatementTerminator(Cur))
        {
            ErrorAt(Cur, missingId, $"Expected a statement after {after}, found {Describe(Cur)}.");
            return new BlockStatementSyntax(at.Line, at.Column);
        }
        return ParseStatement() ?? new BlockStatementSyntax(at.Line, at.Column);
    }

    static bool IsStatementTerminator(Token t) => t.Kind == TokenKind.Keyword
        && (t.Text is "end" or "endcase" or "join" or "join_any" or "join_none" or "endfunction" or "endtask" or "else"
            or "endgenerate" or "endmodule" or "endinterface" or "endprogram" or "endpackage" or "endclass" or "endchecker"
            or "always" or "always_ff" or "always_comb" or "always_latch" or "initial" or "module" or "endsequence" or "endproperty");

    StatementSyntax? ParseStatementCore()
    {
        while (SkipDirective()) { }
        TryParseAttributeInstances();
        Token t = Cur;
        if (t.Kind == TokenKind.Semicolon) { Advance(); return null; }
        string? label = null;
        if (IsIdent(t) && Peek().Kind == TokenKind.Colon && Peek(2).Kind != TokenKind.Colon)
        {
            label = Advance().Text;
            Advance();
            t = Cur;
        }
        if (t.Kind == TokenKind.Keyword)
        {
            switch (t.Text)
            {
                case "begin": return ParseBlockStatement(label);
                case "fork": return ParseForkJoinStatement(label);
                case "if": return ParseIfStatement();
                case "unique":
                case "unique0":
                case "priority":
                    if (IsKw(Peek(), "if")) { Advance(); return ParseIfStatement(); }
                    if (Peek().Kind == TokenKind.Keyword && Peek().Text is "case" or "casex" or "casez") { string q = Advance().Text; return ParseCaseStatement(q); }
                    break;
                case "case":
                case "casex":
                case "casez":
                    return ParseCaseStatement("");
                case "randcase": return ParseRandCaseStatement();
                case "randsequence": return ParseRandSequenceStatement();
                case "for": return ParseForStatement();
                case "foreach": return ParseForeachStatement();
                case "while": return ParseWhileStatement();
                case "repeat": return ParseRepeatStatement();
                case "forever":
                {
                    Advance();
                    StatementSyntax body = RequireStatement(ParseDiagnosticId.ExpectedStatementAfterForever, "'forever'");
                    return new ForeverStatementSyntax(body, t.Line, t.Column);
                }
                case "do": return ParseDoWhileStatement();
                case "wait": return ParseWaitStatement();
                case "disable": return ParseDisableStatement();
                case "assign":
                case "deassign":
                case "force":
                case "release":
                    return ParseProceduralContinuousAssignment();
                case "return":
                {
                    Advance();
                    _sawReturn = true;
                    if (!At(TokenKind.Semicolon))
                    {
                        _sawReturnValue = true;
                        ParseExprUntil(x => false, HdlExpressionParseContext.Rhs);
                    }
                    ExpectStatementSemicolon("return");
                    return null;
                }
                case "break":
                    Advance();
                    ExpectStatementSemicolon("break");
                    return new BreakStatementSyntax(t.Line, t.Column);
                case "continue":
                    Advance();
                    ExpectStatementSemicolon("continue");
                    return new ContinueStatementSyntax(t.Line, t.Column);
                case "assert":
                case "assume":
                case "cover":
                    return ParseImmediateAssertion();
                case "expect":
                case "wait_order":
                {
                    // expect ( property_spec ) action_block  /  wait_order ( events ) action_block
                    Advance();
                    ErrorSvOnly(t, $"'{t.Text}'");
                    _timingControls++;
                    _subroutine?.TimingLocations.Add((t.Line, t.Column));
                    int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
                    if (close < 0)
                    {
                        ErrorAt(Cur, ParseDiagnosticId.InvalidProceduralStatement, $"Expected '(' after '{t.Text}', found {Describe(Cur)}.");
                        RecoverStatement();
                        return null;
                    }
                    if (t.Text == "expect") ParseSvaBody(_p + 1, close, allowLocals: false);
                    _p = close + 1;
                    ParseActionBlock();
                    return null;
                }
                case "void" when Peek().Kind == TokenKind.Apostrophe:
                    return ParseVoidCastStatement();
                case "this":
                case "super":
                    return ParseIdentifierStatement();
                case "typedef":
                    ParseTypedef(new List<TypedefDeclarationSyntax>(), new List<EnumDeclarationSyntax>(), new List<StructDeclarationSyntax>());
                    return null;
                case "parameter":
                case "localparam":
                {
                    var local = new LocalDeclarationStatementSyntax(t.Line, t.Column);
                    ParseParameterDeclaration(local.Declarations, new List<HdlAttributeSyntax>());
                    return local;
                }
            }
            if (IsDeclarationStart(t))
            {
                var local = new LocalDeclarationStatementSyntax(t.Line, t.Column);
                ParseDataDeclaration(local.Declarations, new List<HdlAttributeSyntax>(), null, null);
                return local;
            }
            ErrorAt(t, ParseDiagnosticId.InvalidProceduralStatement, $"Unexpected '{t.Text}' where a statement was expected.");
            if (!IsStatementTerminator(t) && !DesignUnitStartKeywords.Contains(t.Text)) { Advance(); RecoverStatement(); }
            return null;
        }
        switch (t.Kind)
        {
            case TokenKind.At:
            {
                var entries = new List<SensitivityEntrySyntax>();
                _timingControls++;
                _subroutine?.TimingLocations.Add((t.Line, t.Column));
                bool star = ParseEventControl(entries);
                StatementSyntax? inner = IsStatementTerminator(Cur) ? null : ParseStatement();
                return new EventControlStatementSyntax(star, entries, inner ?? new BlockStatementSyntax(t.Line, t.Column), t.Line, t.Column);
            }
            case TokenKind.Hash:
            case TokenKind.CycleDelay:
            {
                _timingControls++;
                _subroutine?.TimingLocations.Add((t.Line, t.Column));
                if (t.Kind == TokenKind.CycleDelay) { Advance(); if (At(TokenKind.LParen)) { int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p + 1; } else if (!AtEnd) Advance(); }
                else SkipDelay();
                return IsStatementTerminator(Cur) ? null : ParseStatement();
            }
            case TokenKind.Arrow:
                return ParseEventTriggerStatement();
            case TokenKind.SystemTask:
                return ParseSystemTaskStatement();
            case TokenKind.Identifier:
            case TokenKind.EscapedIdentifier:
            case TokenKind.LBrace:
            case TokenKind.Plus:
            case TokenKind.Minus:
            case TokenKind.CompilerDirective:
                return ParseIdentifierStatement();
        }
        ErrorAt(t, ParseDiagnosticId.InvalidProceduralStatement, $"Unexpected {Describe(t)} where a statement was expected.");
        Advance();
        RecoverStatement();
        return null;
    }

    // Skips one statement whole, nested blocks included, when nesting is too deep to parse it.
    void SkipNestedStatement()
    {
        int nest = 0;
        int skipped = 0;
        while (!AtEnd && skipped++ < MaxRecoveryTokens * 16)
        {
            Token t = Cur;
            if (t.Kind == TokenKind.Keyword)
            {
                if (t.Text is "begin" or "fork" or "case" or "casex" or "casez" or "randcase") nest++;
                else if (t.Text is "end" or "join" or "join_any" or "join_none" or "endcase")
                {
                    if (nest == 0) return;
                    if (--nest == 0)
                    {
                        Advance();
                        if (!(AtKw("else") || At(TokenKind.Colon))) return;
                        continue;
                    }
                }
                else if (nest == 0 && IsStatementTerminator(t)) return;
                else if (DesignUnitEndKeywords.Contains(t.Text) || DesignUnitStartKeywords.Contains(t.Text)) return;
            }
            Advance();
            if (t.Kind == TokenKind.Semicolon && nest == 0 && !AtKw("else")) return;
        }
    }

    // Skips to the end of a broken statement: past its ';', or up to a keyword that closes or starts a construct.
    void RecoverStatement()
    {
        int skipped = 0;
        int depth = 0;
        while (!AtEnd)
        {
            Token t = Cur;
            if (depth == 0 && (IsStatementTerminator(t) || t.Kind == TokenKind.Keyword && t.Text is "begin" or "if" or "case" or "for")) return;
            if (IsOpen(t.Kind)) depth++;
            else if (IsClose(t.Kind) && depth > 0) depth--;
            Advance();
            if (t.Kind == TokenKind.Semicolon && depth == 0) return;
            if (++skipped >= MaxRecoveryTokens)
            {
                ErrorAt(Cur, ParseDiagnosticId.RecoveryLimitExceeded,
                    $"Recovery skipped {MaxRecoveryTokens} tokens without finding the end of the statement; parsing resumes here.",
                    HdlDiagnosticOrigin.Recovery);
                return;
            }
        }
    }

    void ExpectStatementSemicolon(string what)
    {
        if (Accept(TokenKind.Semicolon)) return;
        ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolon, $"Expected ';' after {what}, found {Describe(Cur)}.");
        RecoverStatement();
    }

    BlockStatementSyntax ParseBlockStatement(string? label)
    {
        Token begin = Advance();
        var block = new BlockStatementSyntax(begin.Line, begin.Column) { BlockName = label };
        if (At(TokenKind.Colon) && IsIdent(Peek())) { Advance(); block.BlockName = Advance().Text; }
        while (!AtEnd && !AtKw("end"))
        {
            if (IsStatementTerminator(Cur) || Cur.Kind == TokenKind.Keyword && DesignUnitStartKeywords.Contains(Cur.Text)) break;
            int before = _p;
            StatementSyntax? s = ParseStatement();
            if (s != null) block.Statements.Add(s);
            if (_p == before) Advance();
        }
        if (!AcceptKw("end"))
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEnd, $"Expected 'end' to close the 'begin' on line {begin.Line}, found {Describe(Cur)}.");
        else
            SkipEndLabel(block.BlockName);
        return block;
    }

    ForkJoinStatementSyntax ParseForkJoinStatement(string? label)
    {
        Token fork = Advance();
        ErrorSvOnly(fork, "fork ... join");
        var stmt = new ForkJoinStatementSyntax(fork.Line, fork.Column);
        if (At(TokenKind.Colon) && IsIdent(Peek())) { Advance(); label = Advance().Text; }
        while (!AtEnd && !(AtKw("join") || AtKw("join_any") || AtKw("join_none")))
        {
            if (IsStatementTerminator(Cur)) break;
            int before = _p;
            StatementSyntax? s = ParseStatement();
            if (s != null) stmt.Statements.Add(s);
            if (_p == before) Advance();
        }
        if (At(TokenKind.Keyword) && Cur.Text is "join" or "join_any" or "join_none")
        {
            stmt.Kind = Advance().Text switch { "join_any" => ForkJoinKind.JoinAny, "join_none" => ForkJoinKind.JoinNone, _ => ForkJoinKind.Join };
            SkipEndLabel(label);
        }
        else
            ErrorAt(Cur, ParseDiagnosticId.ExpectedJoinForFork, $"Expected 'join', 'join_any' or 'join_none' to close the 'fork' on line {fork.Line}, found {Describe(Cur)}.");
        return stmt;
    }

    IfStatementSyntax? ParseIfStatement()
    {
        Token kw = Advance();
        if (!At(TokenKind.LParen))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedOpenParenAfterIf, $"Expected '(' after 'if', found {Describe(Cur)}.");
            RecoverStatement();
            return null;
        }
        int close = MatchClose(_p);
        if (close < 0)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedCloseParenAfterIfCond, "Expected ')' to close the 'if' condition.");
            RecoverStatement();
            return null;
        }
        string condText = Text(_p + 1, close);
        ExpressionSyntax? cond = ParseExpr(_p + 1, close, HdlExpressionParseContext.Condition);
        if (close == _p + 1) ErrorAt(_t[close], ParseDiagnosticId.ExpectedExpressionOperand, "The 'if' condition is empty.");
        _p = close + 1;
        StatementSyntax? then = null;
        if (AtKw("else"))
            ErrorAt(Cur, ParseDiagnosticId.ExpectedStatementAfterIf, "Expected a statement (or ';') before 'else'.");
        else if (AtEnd || IsStatementTerminator(Cur))
            ErrorAt(Cur, ParseDiagnosticId.ExpectedStatementAfterIf, $"Expected a statement after the 'if' condition, found {Describe(Cur)}.");
        else
            then = ParseStatement();
        StatementSyntax? elseStmt = null;
        if (AcceptKw("else"))
        {
            if (AtEnd || IsStatementTerminator(Cur))
                ErrorAt(Cur, ParseDiagnosticId.ExpectedStatementAfterIf, $"Expected a statement after 'else', found {Describe(Cur)}.");
            else
                elseStmt = ParseStatement();
        }
        return new IfStatementSyntax(condText, then, elseStmt, kw.Line, kw.Column) { ConditionExpression = cond };
    }

    CaseStatementSyntax? ParseCaseStatement(string qualifier)
    {
        Token start = qualifier.Length > 0 ? Prev : Cur;
        Token kw = Advance();
        if (!At(TokenKind.LParen))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedOpenParenAfterCase, $"Expected '(' after '{kw.Text}', found {Describe(Cur)}.");
            RecoverStatement();
            return null;
        }
        int close = MatchClose(_p);
        if (close < 0)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedCloseParenAfterCaseExpr, "Expected ')' to close the case expression.");
            RecoverStatement();
            return null;
        }
        string exprText = Text(_p + 1, close);
        ExpressionSyntax? selector = ParseExpr(_p + 1, close, HdlExpressionParseContext.Normal);
        _p = close + 1;
        bool inside = AcceptKw("inside");
        if (!inside && AcceptKw("matches")) { }
        var cs = new CaseStatementSyntax(kw.Text, exprText, start.Line, start.Column, qualifier)
        {
            SelectorExpression = selector,
            IsInsideCase = inside,
        };
        while (!AtEnd && !AtKw("endcase"))
        {
            Token itemStart = Cur;
            if (IsStatementTerminator(Cur) || Cur.Kind == TokenKind.Keyword && DesignUnitStartKeywords.Contains(Cur.Text)) break;
            int before = _p;
            if (AtKw("default"))
            {
                Advance();
                Accept(TokenKind.Colon);
                StatementSyntax body = RequireItemStatement(itemStart);
                cs.CaseItems.Add(new CaseItemSyntax("default", body, itemStart.Line, itemStart.Column));
                continue;
            }
            int labelEnd = ScanTo(_p, x => x.Kind == TokenKind.Colon);
            if (_t[labelEnd].Kind != TokenKind.Colon || labelEnd == _p)
            {
                ErrorAt(itemStart, ParseDiagnosticId.InvalidCaseItem, $"Expected a case item label followed by ':', found {Describe(itemStart)}.");
                _p = labelEnd;
                RecoverStatement();
                if (_p == before) Advance();
                continue;
            }
            var labels = new List<ExpressionSyntax>();
            int s = _p;
            while (s < labelEnd)
            {
                int e = s;
                int depth = 0;
                while (e < labelEnd && !(depth == 0 && _t[e].Kind == TokenKind.Comma))
                {
                    if (IsOpen(_t[e].Kind)) depth++;
                    else if (IsClose(_t[e].Kind)) depth--;
                    e++;
                }
                ExpressionSyntax? l = inside && _t[s].Kind == TokenKind.LBracket && MatchCloseAt(s) == e - 1
                    ? ParseValueRange(s, e - 1, ParseDiagnosticId.InvalidCaseItem)
                    : ParseExpr(s, e, HdlExpressionParseContext.Normal);
                if (l != null) labels.Add(l);
                s = e + 1;
            }
            string labelText = Text(_p, labelEnd);
            _p = labelEnd + 1;
            StatementSyntax stmt = RequireItemStatement(itemStart);
            cs.CaseItems.Add(new CaseItemSyntax(labelText, stmt, itemStart.Line, itemStart.Column) { LabelExpressions = labels });
        }
        if (AtKw("endcase"))
        {
            Token end = Advance();
            cs.EndLine = end.Line;
            cs.EndColumn = end.Column;
        }
        else
            ErrorAt(Cur, ParseDiagnosticId.ExpectedEndCase, $"Expected 'endcase' to close the '{kw.Text}' on line {kw.Line}, found {Describe(Cur)}.");
        return cs;
    }

    StatementSyntax RequireItemStatement(Token itemStart)
    {
        if (At(TokenKind.Semicolon))
        {
            Advance();
            return new BlockStatementSyntax(itemStart.Line, itemStart.Column);
        }
        return RequireStatement(ParseDiagnosticId.InvalidCaseItem, "the case item label");
    }

    RandCaseStatementSyntax ParseRandCaseStatement()
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "randcase");
        var rc = new RandCaseStatementSyntax(kw.Line, kw.Column);
        while (!AtEnd && !AtKw("endcase"))
        {
            if (IsStatementTerminator(Cur)) break;
            Token s = Cur;
            var (w, wt) = ParseExprUntil(x => x.Kind == TokenKind.Colon, HdlExpressionParseContext.Normal);
            if (!Accept(TokenKind.Colon))
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedRandCase, $"Expected ':' after the randcase weight, found {Describe(Cur)}.");
                RecoverStatement();
                continue;
            }
            var branch = new RandCaseBranchSyntax(wt, s.Line, s.Column) { Weight = w };
            branch.Body = RequireItemStatement(s);
            rc.Branches.Add(branch);
        }
        if (!AcceptKw("endcase"))
            ErrorAt(Cur, ParseDiagnosticId.MalformedRandCase, $"Expected 'endcase' to close the randcase on line {kw.Line}, found {Describe(Cur)}.");
        return rc;
    }

    RandSequenceStatementSyntax ParseRandSequenceStatement()
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "randsequence");
        var rs = new RandSequenceStatementSyntax(kw.Line, kw.Column);
        if (At(TokenKind.LParen))
        {
            int c = MatchClose(_p);
            rs.StartProduction = c > 0 ? Text(_p + 1, c) : "";
            _p = c > 0 ? c + 1 : _p + 1;
        }
        else
            ErrorAt(Cur, ParseDiagnosticId.MalformedRandSequence, $"Expected '(' after 'randsequence', found {Describe(Cur)}.");
        if (SkipToEndKeyword("randsequence", "endsequence", out Token end))
        {
            rs.IsClosed = true;
            rs.EndLine = end.Line;
        }
        else
            ErrorAt(Cur, ParseDiagnosticId.MalformedRandSequence, $"Expected 'endsequence' to close the randsequence on line {kw.Line}.");
        return rs;
    }

    ForStatementSyntax? ParseForStatement()
    {
        Token kw = Advance();
        if (!At(TokenKind.LParen))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedOpenParenAfterFor, $"Expected '(' after 'for', found {Describe(Cur)}.");
            RecoverStatement();
            return null;
        }
        int close = MatchClose(_p);
        if (close < 0)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedCloseParenAfterFor, "Expected ')' to close the 'for' header.");
            RecoverStatement();
            return null;
        }
        Advance();
        int s1 = SemicolonBefore(_p, close);
        if (s1 < 0)
        {
            ErrorAt(_t[close], ParseDiagnosticId.ExpectedFirstSemicolonInFor, "Expected ';' after the 'for' initialisation.");
            _p = close + 1;
            RequireStatement(ParseDiagnosticId.ExpectedStatementAfterFor, "the 'for' header");
            return null;
        }
        string init = Text(_p, s1);
        int s2 = SemicolonBefore(s1 + 1, close);
        if (s2 < 0)
        {
            ErrorAt(_t[close], ParseDiagnosticId.ExpectedSecondSemicolonInFor, "Expected ';' after the 'for' condition.");
            _p = close + 1;
            RequireStatement(ParseDiagnosticId.ExpectedStatementAfterFor, "the 'for' header");
            return null;
        }
        string cond = Text(s1 + 1, s2);
        ExpressionSyntax? condExpr = ParseExpr(s1 + 1, s2, HdlExpressionParseContext.Condition);
        string step = Text(s2 + 1, close);
        _p = close + 1;
        StatementSyntax body = RequireStatement(ParseDiagnosticId.ExpectedStatementAfterFor, "the 'for' header");
        return new ForStatementSyntax(init, cond, step, body, kw.Line, kw.Column) { ConditionExpression = condExpr };
    }

    int SemicolonBefore(int start, int end)
    {
        int depth = 0;
        for (int i = start; i < end; i++)
        {
            if (IsOpen(_t[i].Kind)) depth++;
            else if (IsClose(_t[i].Kind)) depth--;
            else if (depth == 0 && _t[i].Kind == TokenKind.Semicolon) return i;
        }
        return -1;
    }

    ForeachStatementSyntax? ParseForeachStatement()
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "foreach");
        if (!At(TokenKind.LParen))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedForeach, $"Expected '(' after 'foreach', found {Describe(Cur)}.");
            RecoverStatement();
            return null;
        }
        int close = MatchClose(_p);
        if (close < 0)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedForeachCloseParen, "Expected ')' to close the 'foreach' header.");
            RecoverStatement();
            return null;
        }
        Advance();
        int open = -1;
        int depth = 0;
        for (int i = _p; i < close; i++)
        {
            if (_t[i].Kind == TokenKind.LBracket && depth == 0) open = i;
            if (IsOpen(_t[i].Kind)) depth++;
            else if (IsClose(_t[i].Kind)) depth--;
        }
        if (open < 0 || _t[close - 1].Kind != TokenKind.RBracket)
        {
            ErrorAt(_t[open < 0 ? _p : close - 1], open < 0 ? ParseDiagnosticId.MalformedForeach : ParseDiagnosticId.ExpectedForeachCloseBracket,
                "Expected 'array[iterators]' in the 'foreach' header.");
            _p = close + 1;
            RequireStatement(ParseDiagnosticId.ExpectedStatementAfterForeach, "the 'foreach' header");
            return null;
        }
        string array = Text(_p, open);
        var iterators = new List<string>();
        for (int i = open + 1; i < close - 1; i++)
            if (IsIdent(_t[i])) iterators.Add(_t[i].Text);
            else if (_t[i].Kind == TokenKind.Comma && (_t[i - 1].Kind is TokenKind.Comma or TokenKind.LBracket)) iterators.Add("");
        _p = close + 1;
        StatementSyntax body = RequireStatement(ParseDiagnosticId.ExpectedStatementAfterForeach, "the 'foreach' header");
        return new ForeachStatementSyntax(array, iterators, body, kw.Line, kw.Column);
    }

    // '(' condition ')' of while/repeat/wait/do-while; returns false after reporting.
    bool ParseParenCondition(string openId, string closeId, string what, out string text, out ExpressionSyntax? expr)
    {
        text = "";
        expr = null;
        if (!At(TokenKind.LParen))
        {
            ErrorAt(Cur, openId, $"Expected '(' after '{what}', found {Describe(Cur)}.");
            RecoverStatement();
            return false;
        }
        int close = MatchClose(_p);
        if (close < 0)
        {
            ErrorAt(Cur, closeId, $"Expected ')' to close the '{what}' condition.");
            RecoverStatement();
            return false;
        }
        text = Text(_p + 1, close);
        expr = ParseExpr(_p + 1, close, HdlExpressionParseContext.Condition);
        _p = close + 1;
        return true;
    }

    WhileStatementSyntax? ParseWhileStatement()
    {
        Token kw = Advance();
        if (!ParseParenCondition(ParseDiagnosticId.ExpectedOpenParenAfterWhile, ParseDiagnosticId.ExpectedCloseParenAfterWhileCond, "while", out string text, out ExpressionSyntax? cond))
            return null;
        StatementSyntax body = RequireStatement(ParseDiagnosticId.ExpectedStatementAfterWhile, "the 'while' condition");
        return new WhileStatementSyntax(text, body, kw.Line, kw.Column) { ConditionExpression = cond };
    }

    RepeatStatementSyntax? ParseRepeatStatement()
    {
        Token kw = Advance();
        if (!ParseParenCondition(ParseDiagnosticId.ExpectedOpenParenAfterRepeat, ParseDiagnosticId.ExpectedCloseParenAfterRepeatCount, "repeat", out string text, out ExpressionSyntax? count))
            return null;
        StatementSyntax body = RequireStatement(ParseDiagnosticId.ExpectedStatementAfterRepeat, "the 'repeat' count");
        return new RepeatStatementSyntax(text, body, kw.Line, kw.Column) { CountExpression = count };
    }

    DoWhileStatementSyntax? ParseDoWhileStatement()
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "do ... while");
        StatementSyntax body = RequireStatement(ParseDiagnosticId.MalformedDoWhile, "'do'");
        if (!AcceptKw("while"))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedDoWhile, $"Expected 'while' after the body of 'do', found {Describe(Cur)}.");
            RecoverStatement();
            return null;
        }
        if (!ParseParenCondition(ParseDiagnosticId.MalformedDoWhile, ParseDiagnosticId.MalformedDoWhile, "while", out string text, out ExpressionSyntax? cond))
            return null;
        ExpectStatementSemicolon("the 'do ... while' condition");
        return new DoWhileStatementSyntax(body, text, kw.Line, kw.Column) { ConditionExpression = cond };
    }

    WaitStatementSyntax? ParseWaitStatement()
    {
        Token kw = Advance();
        _timingControls++;
        _subroutine?.TimingLocations.Add((kw.Line, kw.Column));
        if (AtKw("fork"))
        {
            Advance();
            ExpectStatementSemicolon("'wait fork'");
            return new WaitStatementSyntax("fork", null, kw.Line, kw.Column);
        }
        if (!ParseParenCondition(ParseDiagnosticId.MalformedWaitCondition, ParseDiagnosticId.MalformedWaitCondition, "wait", out string text, out ExpressionSyntax? cond))
            return null;
        StatementSyntax? body = IsStatementTerminator(Cur) ? null : ParseStatement();
        return new WaitStatementSyntax(text, body, kw.Line, kw.Column) { ConditionExpression = cond };
    }

    DisableStatementSyntax? ParseDisableStatement()
    {
        Token kw = Advance();
        if (AcceptKw("fork"))
        {
            ExpectStatementSemicolon("'disable fork'");
            return new DisableStatementSyntax("fork", true, kw.Line, kw.Column);
        }
        if (!AtIdent)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedDisableTarget, $"Expected a block or task name after 'disable', found {Describe(Cur)}.");
            RecoverStatement();
            return null;
        }
        int s = _p;
        Advance();
        while (At(TokenKind.Dot) && IsIdent(Peek())) { Advance(); Advance(); }
        string target = Text(s, _p);
        ExpectStatementSemicolon("the 'disable' target");
        return new DisableStatementSyntax(target, false, kw.Line, kw.Column);
    }

    EventTriggerStatementSyntax? ParseEventTriggerStatement()
    {
        Token arrow = Advance();
        bool nonBlocking = At(TokenKind.GreaterThan) && Cur.StartOffset == arrow.EndOffset;
        if (nonBlocking) Advance();
        if (nonBlocking && At(TokenKind.Hash)) SkipDelay();
        var (target, text) = ParseExprUntil(x => false, HdlExpressionParseContext.Normal);
        if (target == null)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedExpressionOperand, $"Expected an event name after '{arrow.Text}', found {Describe(Cur)}.");
            RecoverStatement();
            return null;
        }
        ExpectStatementSemicolon("the event trigger");
        return new EventTriggerStatementSyntax(text, target, nonBlocking, arrow.Line, arrow.Column);
    }

    ProceduralContinuousAssignmentSyntax? ParseProceduralContinuousAssignment()
    {
        Token kw = Advance();
        bool hasValue = kw.Text is "assign" or "force";
        var (lhs, lhsText) = ParseExprUntil(x => hasValue && x.Kind == TokenKind.Assign, HdlExpressionParseContext.Lhs);
        if (lhsText.Length == 0)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedProceduralContinuousAssignment, $"Expected a target after '{kw.Text}', found {Describe(Cur)}.");
            RecoverStatement();
            return null;
        }
        ExpressionSyntax? rhs = null;
        string rhsText = "";
        if (hasValue)
        {
            if (!Accept(TokenKind.Assign))
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedProceduralContinuousAssignment, $"Expected '=' in the '{kw.Text}' statement, found {Describe(Cur)}.");
                RecoverStatement();
                return null;
            }
            (rhs, rhsText) = ParseExprUntil(x => false, HdlExpressionParseContext.Rhs);
        }
        ExpectStatementSemicolon($"the '{kw.Text}' statement");
        return new ProceduralContinuousAssignmentSyntax(kw.Text, lhsText, rhsText, kw.Line, kw.Column)
        {
            LeftExpression = lhs,
            RightExpression = rhs,
        };
    }

    AssertStatementSyntax? ParseImmediateAssertion()
    {
        Token kw = Advance();
        ErrorSvOnly(kw, $"An '{kw.Text}' statement");
        if (AtKw("property") || AtKw("sequence"))
        {
            // A concurrent assertion written in procedural code: its property is kept only as text.
            Advance();
            if (At(TokenKind.LParen))
            {
                int c = MatchClose(_p);
                if (c > 0) ParseSvaBody(_p + 1, c, allowLocals: false);
                _p = c > 0 ? c + 1 : _p + 1;
            }
            ParseActionBlock();
            return null;
        }
        if (At(TokenKind.Hash)) { Advance(); if (!AtEnd) Advance(); }
        else AcceptKw("final");
        return ParseImmediateAssertionTail(kw);
    }

    VoidCastStatementSyntax? ParseVoidCastStatement()
    {
        Token kw = Advance();
        Advance();
        if (!At(TokenKind.LParen))
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedOpenParenInCast, $"Expected '(' after \"void'\", found {Describe(Cur)}.");
            RecoverStatement();
            return null;
        }
        int close = MatchClose(_p);
        if (close < 0)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedClosingParen, "Expected ')' to close the void cast.");
            RecoverStatement();
            return null;
        }
        string text = Text(_p + 1, close);
        ExpressionSyntax? expr = ParseExpr(_p + 1, close, HdlExpressionParseContext.Normal);
        _p = close + 1;
        if (AtKw("with")) SkipWithClause();
        ExpectStatementSemicolon("the void cast");
        return new VoidCastStatementSyntax(text, kw.Line, kw.Column) { Expression = expr };
    }

    // `with [(...)] { constraints }` after a randomize() call.
    void SkipWithClause()
    {
        Advance();
        if (At(TokenKind.LParen)) { int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p + 1; }
        if (At(TokenKind.LBrace))
        {
            int c = BraceClose(_p);
            if (c < 0) ErrorAt(Cur, ParseDiagnosticId.MalformedInlineConstraint, "Expected '}' to close the inline constraint.");
            _p = c > 0 ? c + 1 : _p + 1;
        }
    }

    TaskCallStatementSyntax? ParseSystemTaskStatement()
    {
        Token sys = Advance();
        var call = new TaskCallStatementSyntax(sys.Text, true, sys.Line, sys.Column);
        if (At(TokenKind.LParen)) ParseCallArguments(call.Arguments, ParseDiagnosticId.MalformedSystemTaskCall);
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedSystemTaskCall, $"Expected ';' after the '{sys.Text}' call, found {Describe(Cur)}.");
            RecoverStatement();
        }
        return call;
    }

    // ( arg {, arg} ) — empty arguments are allowed and skipped.
    void ParseCallArguments(List<ExpressionSyntax> args, string id)
    {
        int close = MatchClose(_p);
        if (close < 0)
        {
            ErrorAt(Cur, id, "Expected ')' to close the argument list.");
            RecoverStatement();
            return;
        }
        Advance();
        while (_p < close)
        {
            int e = ScanTo(_p, x => x.Kind == TokenKind.Comma);
            if (e > close) e = close;
            if (e > _p)
            {
                int s = _p;
                if (_t[s].Kind == TokenKind.Dot && IsIdent(_t[s + 1]) && _t[s + 2].Kind == TokenKind.LParen)
                {
                    int c = MatchCloseAt(s + 2);
                    if (c > 0 && c < e) { ExpressionSyntax? named = ParseExpr(s + 3, c, HdlExpressionParseContext.Normal); if (named != null) args.Add(named); }
                }
                else
                {
                    ExpressionSyntax? a = ParseExpr(s, e, HdlExpressionParseContext.Normal);
                    if (a != null) args.Add(a);
                }
            }
            _p = e;
            if (!Accept(TokenKind.Comma)) break;
        }
        _p = close + 1;
    }

    // Assignments (blocking, nonblocking, compound, increment), task/method calls and typed local declarations.
    StatementSyntax? ParseIdentifierStatement()
    {
        Token start = Cur;
        if (IsIdent(start) && LooksLikeLocalDeclaration())
        {
            var local = new LocalDeclarationStatementSyntax(start.Line, start.Column);
            ParseDataDeclaration(local.Declarations, new List<HdlAttributeSyntax>(), null, null);
            return local;
        }
        int s = _p;
        // ++i / --i
        if (At(TokenKind.Plus) || At(TokenKind.Minus))
        {
            if (Peek().Kind != Cur.Kind)
            {
                ErrorAt(Cur, ParseDiagnosticId.InvalidProceduralStatement, $"Unexpected {Describe(Cur)} where a statement was expected.");
                Advance();
                RecoverStatement();
                return null;
            }
            Token op = Advance();
            Advance();
            int ts = _p;
            int te = ScanTo(ts, x => false);
            _p = te;
            ExpectStatementSemicolon("the increment");
            return Increment(start, ts, te, op);
        }
        int depth = 0;
        int i = s;
        for (; i < _t.Count; i++)
        {
            Token t = _t[i];
            if (t.Kind == TokenKind.EndOfFile) break;
            if (IsOpen(t.Kind)) { depth++; continue; }
            if (IsClose(t.Kind)) { if (depth == 0) break; depth--; continue; }
            if (depth > 0) continue;
            if (t.Kind is TokenKind.Semicolon or TokenKind.Assign or TokenKind.LessEqual) break;
            if (t.Kind == TokenKind.Keyword && (IsHardBoundary(t.Text) || t.Text is "with" or "else")) break;
            if (IsCompoundOperator(i) >= 0) break;
            if (t.Kind is TokenKind.Plus or TokenKind.Minus && _t[i + 1].Kind == t.Kind && _t[i + 1].StartOffset == t.EndOffset) break;
        }
        Token stop = _t[i];
        int compoundLength = IsCompoundOperator(i);
        if (stop.Kind is TokenKind.Assign or TokenKind.LessEqual || compoundLength >= 0)
        {
            string lhsText = Text(s, i);
            if (i == s)
            {
                ErrorAt(stop, ParseDiagnosticId.InvalidProceduralStatement, $"Expected an assignment target before '{stop.Text}'.");
                _p = i + 1;
                RecoverStatement();
                return null;
            }
            ExpressionSyntax? lhs = ParseExpr(s, i, HdlExpressionParseContext.Lhs);
            string op = stop.Kind == TokenKind.LessEqual ? "<=" : "=";
            string compound = "";
            if (compoundLength >= 0)
            {
                compound = Text(i, i + compoundLength + 1).Replace(" ", "");
                _p = i + compoundLength + 1;
            }
            else
                _p = i + 1;
            bool intraTiming = false;
            if (At(TokenKind.Hash) || At(TokenKind.At) || AtKw("repeat"))
            {
                intraTiming = true;
                _timingControls++;
                _subroutine?.TimingLocations.Add((Cur.Line, Cur.Column));
                if (At(TokenKind.Hash)) SkipDelay();
                else if (At(TokenKind.At)) ParseEventControl(new List<SensitivityEntrySyntax>());
                else
                {
                    Advance();
                    if (At(TokenKind.LParen)) { int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p + 1; }
                    if (At(TokenKind.At)) ParseEventControl(new List<SensitivityEntrySyntax>());
                }
            }
            int rs = _p;
            int re = ScanTo(rs, x => false);
            string rhsText = Text(rs, re);
            ExpressionSyntax? rhs = null;
            if (re == rs)
                ErrorAt(_t[re], op == "<=" ? ParseDiagnosticId.MalformedNonblockingAssignment : ParseDiagnosticId.ExpectedExpressionOperand,
                    $"Expected an expression after '{(compound.Length > 0 ? compound : op)}', found {Describe(_t[re])}.");
            else
                rhs = ParseExpr(rs, re, HdlExpressionParseContext.Rhs);
            _p = re;
            if (AtKw("with")) SkipWithClause();
            if (!Accept(TokenKind.Semicolon))
            {
                ErrorAt(Cur, ParseDiagnosticId.ExpectedSemicolonAfterAssignment, $"Expected ';' after the assignment to '{lhsText}', found {Describe(Cur)}.");
                RecoverStatement();
            }
            return new ProceduralAssignmentSyntax(lhsText, op, rhsText, start.Line, start.Column)
            {
                LeftExpression = lhs,
                RightExpression = rhs,
                HasIntraAssignmentTimingControl = intraTiming,
                CompoundOperatorText = compound,
            };
        }
        if (stop.Kind is TokenKind.Plus or TokenKind.Minus && i > s)
        {
            Token op = stop;
            _p = i + 2;
            ExpectStatementSemicolon("the increment");
            return Increment(start, s, i, op);
        }
        // A task enable or method call: name [(args)] ;
        int nameEnd = s;
        while (nameEnd < i && _t[nameEnd].Kind != TokenKind.LParen) nameEnd++;
        if (i == s || _t[s].Kind is TokenKind.LBrace)
        {
            ErrorAt(stop, ParseDiagnosticId.ExpectedAssignmentOperator, $"Expected an assignment operator, found {Describe(stop)}.");
            _p = Math.Max(i, s + 1);
            RecoverStatement();
            return null;
        }
        if (nameEnd > s && IsRandomizeCall(nameEnd - 1))
        {
            // obj.randomize() [with {...}] ; as a statement
            var rcall = new TaskCallStatementSyntax(Text(s, nameEnd).Replace(" ", ""), false, start.Line, start.Column);
            _p = RecordRandomizeCall(nameEnd - 1, s);
            ExpectStatementSemicolon("the randomize() call");
            return rcall;
        }
        string name = Text(s, nameEnd).Replace(" ", "");
        bool hierarchical = name.Contains('.') && !name.Contains("::");
        var call = new TaskCallStatementSyntax(name, false, start.Line, start.Column)
        {
            IsHierarchical = hierarchical,
            RootName = hierarchical ? name[..name.IndexOf('.')] : null,
        };
        _p = nameEnd;
        if (At(TokenKind.LParen)) ParseCallArguments(call.Arguments, ParseDiagnosticId.MalformedTaskEnable);
        while (_p < i && (At(TokenKind.Dot) || At(TokenKind.LParen) || AtIdent)) Advance();
        if (AtKw("with")) SkipWithClause();
        if (!Accept(TokenKind.Semicolon))
        {
            ErrorAt(Cur, _t[s].Kind == TokenKind.Identifier && i == s + 1 && !At(TokenKind.LParen) ? ParseDiagnosticId.ExpectedAssignmentOperator : ParseDiagnosticId.MalformedTaskEnable,
                $"Expected ';' after '{name}', found {Describe(Cur)}.");
            RecoverStatement();
        }
        return call;
    }

    // Length-1 of a compound assignment operator starting at token i (+=, <<=, >>>= ...), or -1.
    int IsCompoundOperator(int i)
    {
        Token t = _t[i];
        if (t.Kind is not (TokenKind.Plus or TokenKind.Minus or TokenKind.Star or TokenKind.Slash or TokenKind.Percent or TokenKind.Ampersand
            or TokenKind.Pipe or TokenKind.Caret or TokenKind.ShiftLeft or TokenKind.ShiftRight or TokenKind.ArithShiftLeft or TokenKind.ArithShiftRight))
            return -1;
        Token n = _t[i + 1];
        return n.Kind == TokenKind.Assign && n.StartOffset == t.EndOffset ? 1 : -1;
    }

    ProceduralAssignmentSyntax Increment(Token start, int targetStart, int targetEnd, Token op)
    {
        return new ProceduralAssignmentSyntax(Text(targetStart, targetEnd), "=", "1", start.Line, start.Column)
        {
            LeftExpression = ParseExpr(targetStart, targetEnd, HdlExpressionParseContext.Lhs),
            RightExpression = One(op),
            CompoundOperatorText = op.Text + "=",
        };
    }

    // `type name ...` inside procedural code: a user-typed local declaration, not an assignment or call.
    bool LooksLikeLocalDeclaration()
    {
        int i = _p + 1;
        while (_t[i].Kind == TokenKind.ColonColon && IsIdent(_t[i + 1])) i += 2;
        if (_t[i].Kind == TokenKind.Hash && _t[i + 1].Kind == TokenKind.LParen)
        {
            int c = MatchCloseAt(i + 1);
            if (c < 0) return false;
            i = c + 1;
        }
        while (_t[i].Kind == TokenKind.LBracket)
        {
            int c = MatchCloseAt(i);
            if (c < 0) return false;
            i = c + 1;
        }
        return IsIdent(_t[i]) && _t[i + 1].Kind is TokenKind.Semicolon or TokenKind.Assign or TokenKind.Comma or TokenKind.LBracket;
    }

    // ------------------------------------------------------------------ results

    readonly HashSet<string> _explicitHeaderPorts = new(StringComparer.Ordinal);

    // A non-ANSI header port needs an input/output/inout declaration in the body (IEEE 1364-2005 12.3.3).
    void CheckHeaderPortDirections(ModuleDeclarationSyntax module)
    {
        if (module.PortNames.Count == 0) return;
        var declared = new HashSet<string>(module.Ports.Select(p => p.Name), StringComparer.Ordinal);
        foreach ((string name, int line, int column) in module.PortNames)
        {
            if (!declared.Contains(name) && !_explicitHeaderPorts.Contains(name))
                Report(ParseDiagnosticId.NonAnsiPortMissingDirection, ParseSeverity.Error,
                    $"Port '{name}' of module '{module.Name}' is listed in the header but has no input, output or inout declaration.",
                    line, column, name, HdlDiagnosticOrigin.Direct);
        }
    }

    static PortDeclarationSyntax MakePort(Token name, PortDirection direction, string typeText, string rangeText, bool isAnsi) =>
        new(direction, typeText, name.Text, name.Line, name.Column, rangeText, isAnsi);

    static HdlAttributeSyntax MakeAttribute(Token name, string valueText, ExpressionSyntax? value) =>
        new(name.Text, valueText, value, name.Line, name.Column);

    ParseResult BuildResult()
    {
        var result = new ParseResult();
        result.Modules.AddRange(_modules);
        result.Packages.AddRange(_packages);
        result.Interfaces.AddRange(_interfaces);
        result.Programs.AddRange(_programs);
        result.Primitives.AddRange(_primitives);
        result.Binds.AddRange(_binds);
        result.FileScopeCheckers.AddRange(_fileScopeCheckers);
        result.FileScopeClasses.AddRange(_fileScopeClasses);
        result.FileScopeTypedefs.AddRange(_fileScopeTypedefs);
        result.FileScopeEnums.AddRange(_fileScopeEnums);
        result.FileScopeStructs.AddRange(_fileScopeStructs);
        result.FileScopeImports.AddRange(_fileScopeImports);
        result.FileScopeCovergroups.AddRange(_fileScopeCovergroups);
        result.FileScopeOutOfBlockMethods.AddRange(_fileScopeOutOfBlockMethods);
        result.FileScopeConstraintDefinitions.AddRange(_fileScopeConstraintDefinitions);
        result.RandomizeCalls.AddRange(_randomizeCalls);
        result.Diagnostics.AddRange(_diagnostics);
        return result;
    }

    // ------------------------------------------------------------------ SVA bodies

    static readonly HashSet<string> SvaKeywordOperators = new(StringComparer.Ordinal)
    {
        "and", "or", "not", "iff", "until", "s_until", "until_with", "s_until_with", "implies", "intersect", "within",
        "throughout", "always", "s_always", "eventually", "s_eventually", "nexttime", "s_nexttime", "accept_on", "reject_on",
        "sync_accept_on", "sync_reject_on", "first_match", "strong", "weak", "if", "else", "case",
    };

    int _svaEnd;

    // ( [local] [direction] [type] name [= default] {, ...} ) of a property or sequence declaration.
    List<SvaFormalArgSyntax> ParseSvaFormals()
    {
        var formals = new List<SvaFormalArgSyntax>();
        int close = MatchClose(_p);
        if (close < 0)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedClosingParen, "Expected ')' to close the formal argument list.");
            return formals;
        }
        int i = _p + 1;
        while (i < close)
        {
            int e = i;
            int depth = 0;
            int eq = -1;
            while (e < close && !(depth == 0 && _t[e].Kind == TokenKind.Comma))
            {
                if (IsOpen(_t[e].Kind)) depth++;
                else if (IsClose(_t[e].Kind)) depth--;
                else if (depth == 0 && _t[e].Kind == TokenKind.Assign && eq < 0) eq = e;
                e++;
            }
            int s = i;
            while (s < e && _t[s].Kind == TokenKind.Keyword && _t[s].Text is "local" or "input" or "output" or "inout") s++;
            int nameEnd = eq >= 0 ? eq : e;
            int n = nameEnd - 1;
            while (n > s && _t[n].Kind == TokenKind.RBracket) { int depthB = 0; while (n > s) { if (_t[n].Kind == TokenKind.RBracket) depthB++; else if (_t[n].Kind == TokenKind.LBracket && --depthB == 0) { n--; break; } n--; } }
            if (n < s || !IsIdent(_t[n]))
                ErrorAt(_t[Math.Min(n < s ? s : n, close)], ParseDiagnosticId.ExpectedSvaPrimary, "Expected a formal argument name.");
            else
            {
                string? def = null;
                if (eq >= 0)
                {
                    def = Text(eq + 1, e);
                    if (def.Length == 0) ErrorAt(_t[eq], ParseDiagnosticId.MalformedSvaFormalDefault, "Expected a default value after '='.");
                }
                formals.Add(new SvaFormalArgSyntax(Text(s, n), _t[n].Text, def, _t[n].Line, _t[n].Column));
            }
            i = e + 1;
        }
        _p = close + 1;
        return formals;
    }

    // [@(clocking event)] [disable iff (expr)] [local variables] property_expr, over tokens [start, end).
    SvaBodySyntax ParseSvaBody(int start, int end, bool allowLocals)
    {
        var sva = new SvaBodySyntax();
        if (end <= start) return sva;
        int saveP = _p;
        int saveEnd = _svaEnd;
        _p = start;
        _svaEnd = end;
        try
        {
            if (allowLocals) ParseSvaLocalVariables(sva);
            if (At(TokenKind.At)) sva.ClockingEvent = ParseSvaClockingEvent();
            if (AtKw("disable") && IsKw(Peek(), "iff"))
            {
                Advance();
                Advance();
                int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
                if (close < 0 || close >= end)
                {
                    ErrorAt(Cur, ParseDiagnosticId.ExpectedAbortCondition, $"Expected '(' and a condition after 'disable iff', found {Describe(Cur)}.");
                    return sva;
                }
                sva.DisableIff = ParseExpr(_p + 1, close, HdlExpressionParseContext.Condition);
                _p = close + 1;
            }
            if (_p >= end)
            {
                ErrorAt(_t[Math.Max(end - 1, start)], ParseDiagnosticId.ExpectedPropertyOperand, "Expected a property expression.");
                return sva;
            }
            int before = _diagnostics.Count;
            SvaExprSyntax body = ParseSvaProperty();
            if (_p < end)
                ErrorAt(Cur, ParseDiagnosticId.UnexpectedToken, $"Unexpected {Describe(Cur)} in the property expression.");
            if (_diagnostics.Count == before) sva.Body = body;
            return sva;
        }
        finally
        {
            _p = saveP;
            _svaEnd = saveEnd;
        }
    }

    bool SvaAtEnd => _p >= _svaEnd;

    // Local variable declarations at the head of a property/sequence body: `type name [= init] ;`.
    void ParseSvaLocalVariables(SvaBodySyntax sva)
    {
        while (!SvaAtEnd)
        {
            bool typed = Cur.Kind == TokenKind.Keyword && (VariableTypes.Contains(Cur.Text) || Cur.Text is "untyped" or "local")
                || AtIdent && (IsIdent(Peek()) || Peek().Kind == TokenKind.LBracket && ClassifyIdentifierItem() == HdlBodyItemCategory.TypedDeclaration);
            if (!typed) return;
            int semi = SemicolonBefore(_p, _svaEnd);
            if (semi < 0) return;
            int s = _p;
            AcceptKw("local");
            string type = ReadDataTypeWords(out List<RangeExpressionSyntax> _, out string _);
            if (type.Length == 0 && AtIdent && IsIdent(Peek())) type = Advance().Text;
            while (AtIdent && _p < semi)
            {
                Token name = Advance();
                ExpressionSyntax? init = null;
                if (Accept(TokenKind.Assign))
                {
                    int e = ScanTo(_p, x => x.Kind == TokenKind.Comma);
                    init = ParseExpr(_p, Math.Min(e, semi), HdlExpressionParseContext.Normal);
                    _p = Math.Min(e, semi);
                }
                sva.LocalVariables.Add(new SvaLocalVariableSyntax(type.Length > 0 ? type : Text(s, name == Prev ? _p - 1 : _p), name.Text, init, name.Line, name.Column));
                if (!Accept(TokenKind.Comma)) break;
            }
            _p = semi + 1;
        }
    }

    // @(posedge clk) | @(clk) | @clk | @(posedge clk iff en) | @(posedge a or posedge b)
    SvaClockingEventSyntax? ParseSvaClockingEvent()
    {
        Token at = Advance();
        if (AtIdent)
        {
            Token sig = Advance();
            return new SvaClockingEventSyntax("", sig.Text, sig.Line, sig.Column, at.Line, at.Column);
        }
        int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
        if (close < 0 || close >= _svaEnd)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedEventControl, $"Expected '(' and the clocking event after '@', found {Describe(Cur)}.");
            return null;
        }
        Advance();
        string edge = "";
        if (At(TokenKind.Keyword) && Cur.Text is "posedge" or "negedge" or "edge") edge = Advance().Text;
        SvaClockingEventSyntax? clk = null;
        if (AtIdent)
        {
            int s = _p;
            Advance();
            while (At(TokenKind.Dot) && IsIdent(Peek())) { Advance(); Advance(); }
            clk = new SvaClockingEventSyntax(edge, Text(s, _p), _t[s].Line, _t[s].Column, at.Line, at.Column);
            if ((AtKw("iff") || AtKw("or") || At(TokenKind.Comma)) && _p < close)
            {
                Advance();
                if (At(TokenKind.Keyword) && Cur.Text is "posedge" or "negedge" or "edge") Advance();
                if (At(TokenKind.LParen)) Advance();
                if (AtIdent)
                {
                    Token second = Cur;
                    clk.SecondSignalName = second.Text;
                    clk.SecondSignalLine = second.Line;
                    clk.SecondSignalColumn = second.Column;
                }
            }
        }
        else
            ErrorAt(Cur, ParseDiagnosticId.MalformedEventControl, $"Expected a clock signal in the clocking event, found {Describe(Cur)}.");
        ParseExpr(_p, close, HdlExpressionParseContext.Normal);
        _p = close + 1;
        return clk;
    }

    SvaExprSyntax SvaMissing(string id, string message)
    {
        Token at = SvaAtEnd ? _t[Math.Max(_svaEnd - 1, 0)] : Cur;
        Token where = SvaAtEnd ? Cur : at;
        // One report per spot: a missing operand right after a reported delay or operator is the same fault.
        if (_diagnostics.Count == 0 || _diagnostics[^1].Line != where.Line || _diagnostics[^1].Column != where.Column)
            ErrorAt(where, id, message);
        return new SvaBooleanExprSyntax(new MissingExpressionSyntax(at.Line, at.Column), at.Line, at.Column);
    }

    bool AtSvaKw(string text) => !SvaAtEnd && AtKw(text);

    // Lowest precedence: always/eventually, abort operators, property if and case, then implication.
    SvaExprSyntax ParseSvaProperty()
    {
        if (SvaAtEnd) return SvaMissing(ParseDiagnosticId.ExpectedPropertyOperand, "Expected a property expression.");
        if (!Enter()) return new SvaBooleanExprSyntax(new MissingExpressionSyntax(Cur.Line, Cur.Column), Cur.Line, Cur.Column);
        try
        {
            Token t = Cur;
            if (t.Kind == TokenKind.Keyword)
            {
                switch (t.Text)
                {
                    case "always":
                    case "s_always":
                    case "eventually":
                    case "s_eventually":
                    {
                        Advance();
                        (ExpressionSyntax? min, ExpressionSyntax? max) = ParseSvaOptionalRange();
                        SvaExprSyntax operand = ParseSvaProperty();
                        return new SvaTemporalQuantifierSyntax(t.Text, min, max, operand, t.Line, t.Column);
                    }
                    case "accept_on":
                    case "reject_on":
                    case "sync_accept_on":
                    case "sync_reject_on":
                    {
                        Advance();
                        ExpressionSyntax? cond = ParseSvaParenCondition(ParseDiagnosticId.ExpectedAbortCondition, t.Text);
                        SvaExprSyntax operand = ParseSvaProperty();
                        return new SvaAbortPropertySyntax(t.Text, cond ?? new MissingExpressionSyntax(t.Line, t.Column), operand, t.Line, t.Column);
                    }
                    case "if":
                    {
                        Advance();
                        ExpressionSyntax? cond = ParseSvaParenCondition(ParseDiagnosticId.ExpectedPropertyIf, "if");
                        SvaExprSyntax then = ParseSvaProperty();
                        SvaExprSyntax? elseProp = null;
                        if (AtSvaKw("else")) { Advance(); elseProp = ParseSvaProperty(); }
                        return new SvaIfPropertySyntax(cond ?? new MissingExpressionSyntax(t.Line, t.Column), then, elseProp, t.Line, t.Column);
                    }
                    case "case":
                        return ParseSvaCaseProperty();
                }
            }
            SvaExprSyntax left = ParseSvaUntil();
            if (!SvaAtEnd && (At(TokenKind.PropertyImpliesOverlapped) || At(TokenKind.PropertyImpliesNonOverlapped)
                || At(TokenKind.Hash) && Peek().Kind is TokenKind.Minus or TokenKind.Assign && Peek(2).Kind == TokenKind.Hash))
            {
                Token op = Cur;
                string opText;
                if (At(TokenKind.Hash)) { opText = "#" + Peek().Text + "#"; Advance(); Advance(); Advance(); }
                else opText = Advance().Text;
                SvaExprSyntax right = ParseSvaProperty();
                return new SvaImplicationExprSyntax(left, opText, right, op.Line, op.Column);
            }
            return left;
        }
        finally { Leave(); }
    }

    // ( expr ) of a property if/abort operator.
    ExpressionSyntax? ParseSvaParenCondition(string id, string what)
    {
        int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
        if (close < 0 || close >= _svaEnd)
        {
            ErrorAt(Cur, id, $"Expected '(' and a condition after '{what}', found {Describe(Cur)}.");
            return null;
        }
        ExpressionSyntax? cond = ParseExpr(_p + 1, close, HdlExpressionParseContext.Condition);
        _p = close + 1;
        return cond;
    }

    SvaExprSyntax ParseSvaCaseProperty()
    {
        Token kw = Advance();
        ExpressionSyntax? selector = ParseSvaParenCondition(ParseDiagnosticId.MalformedPropertyCase, "case");
        var items = new List<SvaCasePropertyItemSyntax>();
        while (!SvaAtEnd && !AtKw("endcase"))
        {
            int before = _p;
            bool isDefault = AcceptKw("default");
            var labels = new List<ExpressionSyntax>();
            if (isDefault) Accept(TokenKind.Colon);
            else
            {
                int colon = ScanTo(_p, x => x.Kind == TokenKind.Colon);
                if (colon >= _svaEnd || _t[colon].Kind != TokenKind.Colon)
                {
                    ErrorAt(Cur, ParseDiagnosticId.MalformedPropertyCase, $"Expected a case item label and ':', found {Describe(Cur)}.");
                    _p = _svaEnd;
                    break;
                }
                int s = _p;
                while (s < colon)
                {
                    int e = ScanTo(s, x => x.Kind is TokenKind.Comma or TokenKind.Colon);
                    ExpressionSyntax? l = ParseExpr(s, Math.Min(e, colon), HdlExpressionParseContext.Normal);
                    if (l != null) labels.Add(l);
                    s = Math.Min(e, colon) + 1;
                }
                _p = colon + 1;
            }
            int semi = SemicolonBefore(_p, _svaEnd);
            int saveEnd = _svaEnd;
            _svaEnd = semi < 0 ? _svaEnd : semi;
            SvaExprSyntax prop = ParseSvaProperty();
            _svaEnd = saveEnd;
            if (semi >= 0) _p = semi + 1;
            items.Add(new SvaCasePropertyItemSyntax(labels, prop, isDefault));
            if (_p == before) break;
        }
        if (!AcceptKw("endcase"))
            ErrorAt(Cur, ParseDiagnosticId.MalformedPropertyCase, $"Expected 'endcase' to close the property case, found {Describe(Cur)}.");
        return new SvaCasePropertySyntax(selector ?? new MissingExpressionSyntax(kw.Line, kw.Column), items, kw.Line, kw.Column);
    }

    SvaExprSyntax ParseSvaUntil()
    {
        SvaExprSyntax left = ParseSvaBinary(0);
        while (!SvaAtEnd && At(TokenKind.Keyword) && Cur.Text is "until" or "s_until" or "until_with" or "s_until_with" or "implies")
        {
            Token op = Advance();
            SvaExprSyntax right = ParseSvaBinary(0);
            left = new SvaPropertyBinarySyntax(left, op.Text, right, op.Line, op.Column);
        }
        return left;
    }

    static readonly string[][] SvaBinaryLevels =
    {
        new[] { "iff" },
        new[] { "or" },
        new[] { "and" },
    };

    // iff, or, and — binary keyword operators from the loosest.
    SvaExprSyntax ParseSvaBinary(int level)
    {
        if (level == SvaBinaryLevels.Length) return ParseSvaUnary();
        SvaExprSyntax left = ParseSvaBinary(level + 1);
        while (!SvaAtEnd && Cur.Kind == TokenKind.Keyword && Array.IndexOf(SvaBinaryLevels[level], Cur.Text) >= 0)
        {
            Token op = Advance();
            SvaExprSyntax right = ParseSvaBinary(level + 1);
            left = op.Text == "iff"
                ? new SvaPropertyBinarySyntax(left, op.Text, right, op.Line, op.Column)
                : new SvaSequenceBinaryExprSyntax(left, op.Text, right, op.Line, op.Column);
        }
        return left;
    }

    SvaExprSyntax ParseSvaUnary()
    {
        if (SvaAtEnd) return SvaMissing(ParseDiagnosticId.ExpectedPropertyOperand, "Expected a property operand.");
        if (!Enter())
        {
            _p = _svaEnd;
            return new SvaBooleanExprSyntax(new MissingExpressionSyntax(Cur.Line, Cur.Column), Cur.Line, Cur.Column);
        }
        try { return ParseSvaUnaryCore(); }
        finally { Leave(); }
    }

    SvaExprSyntax ParseSvaUnaryCore()
    {
        Token t = Cur;
        if (t.Kind == TokenKind.Keyword)
        {
            switch (t.Text)
            {
                case "not":
                    Advance();
                    return new SvaUnaryPropertySyntax("not", ParseSvaUnary(), t.Line, t.Column);
                case "nexttime":
                case "s_nexttime":
                {
                    Advance();
                    (ExpressionSyntax? min, ExpressionSyntax? max) = ParseSvaOptionalRange();
                    return new SvaTemporalQuantifierSyntax(t.Text, min, max, ParseSvaUnary(), t.Line, t.Column);
                }
                case "strong":
                case "weak":
                {
                    Advance();
                    int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
                    if (close < 0 || close >= _svaEnd)
                        return SvaMissing(ParseDiagnosticId.ExpectedSequenceOperand, $"Expected '(' and a sequence after '{t.Text}'.");
                    SvaExprSyntax inner = ParseSvaSubrange(_p + 1, close);
                    _p = close + 1;
                    return new SvaStrengthExprSyntax(t.Text, inner, t.Line, t.Column);
                }
                case "always":
                case "s_always":
                case "eventually":
                case "s_eventually":
                case "accept_on":
                case "reject_on":
                case "sync_accept_on":
                case "sync_reject_on":
                case "if":
                case "case":
                    return ParseSvaProperty();
            }
        }
        return ParseSvaSequenceOperators(0);
    }

    static readonly string[] SvaSequenceLevels = { "intersect", "within", "throughout" };

    SvaExprSyntax ParseSvaSequenceOperators(int level)
    {
        if (level == SvaSequenceLevels.Length) return ParseSvaDelayChain();
        SvaExprSyntax left = ParseSvaSequenceOperators(level + 1);
        while (AtSvaKw(SvaSequenceLevels[level]))
        {
            Token op = Advance();
            SvaExprSyntax right = ParseSvaSequenceOperators(level + 1);
            left = new SvaSequenceBinaryExprSyntax(left, op.Text, right, op.Line, op.Column);
        }
        return left;
    }

    // [##delay] term {##delay term}
    SvaExprSyntax ParseSvaDelayChain()
    {
        Token start = Cur;
        var terms = new List<SvaExprSyntax>();
        var delays = new List<SvaCycleDelaySyntax>();
        if (!SvaAtEnd && At(TokenKind.CycleDelay)) delays.Add(ParseSvaCycleDelay());
        terms.Add(ParseSvaRepetition());
        while (!SvaAtEnd && At(TokenKind.CycleDelay))
        {
            delays.Add(ParseSvaCycleDelay());
            terms.Add(ParseSvaRepetition());
        }
        return delays.Count == 0 ? terms[0] : new SvaDelayChainExprSyntax(terms, delays, start.Line, start.Column);
    }

    // ##n | ##name | ##(expr) | ##[m:n] | ##[m:$] | ##[*] | ##[+]
    SvaCycleDelaySyntax ParseSvaCycleDelay()
    {
        Token hash = Advance();
        if (SvaAtEnd)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedCycleDelayValue, "Expected a cycle count after '##'.");
            return new SvaCycleDelaySyntax(null, null, false, hash.Line, hash.Column);
        }
        if (At(TokenKind.LBracket))
        {
            int close = MatchClose(_p);
            if (close < 0 || close >= _svaEnd)
            {
                ErrorAt(Cur, ParseDiagnosticId.ExpectedCycleDelayValue, "Expected ']' to close the cycle delay range.");
                _p = _svaEnd;
                return new SvaCycleDelaySyntax(null, null, false, hash.Line, hash.Column);
            }
            (ExpressionSyntax? min, ExpressionSyntax? max, bool unbounded) = ParseSvaRangeInside(_p + 1, close, ParseDiagnosticId.ExpectedCycleDelayValue);
            _p = close + 1;
            return new SvaCycleDelaySyntax(min, max, unbounded, hash.Line, hash.Column);
        }
        if (At(TokenKind.LParen))
        {
            int close = MatchClose(_p);
            if (close < 0 || close >= _svaEnd)
            {
                ErrorAt(Cur, ParseDiagnosticId.ExpectedCycleDelayValue, "Expected ')' to close the cycle delay.");
                _p = _svaEnd;
                return new SvaCycleDelaySyntax(null, null, false, hash.Line, hash.Column);
            }
            ExpressionSyntax? v = ParseExpr(_p + 1, close, HdlExpressionParseContext.Constant);
            _p = close + 1;
            return new SvaCycleDelaySyntax(v, null, false, hash.Line, hash.Column);
        }
        if (At(TokenKind.IntegerLiteral) || AtIdent)
        {
            ExpressionSyntax? v = ParseExpr(_p, _p + 1, HdlExpressionParseContext.Constant);
            Advance();
            return new SvaCycleDelaySyntax(v, null, false, hash.Line, hash.Column);
        }
        ErrorAt(Cur, ParseDiagnosticId.ExpectedCycleDelayValue, $"Expected a cycle count after '##', found {Describe(Cur)}.");
        return new SvaCycleDelaySyntax(null, null, false, hash.Line, hash.Column);
    }

    // The inside of [m:n], [m:$], [n], [*] or [+]: (min, max, unbounded).
    (ExpressionSyntax? Min, ExpressionSyntax? Max, bool Unbounded) ParseSvaRangeInside(int start, int end, string id)
    {
        if (end == start + 1 && _t[start].Kind is TokenKind.Star or TokenKind.Plus)
        {
            Token t = _t[start];
            return (t.Kind == TokenKind.Plus ? One(t) : Zero(t), null, true);
        }
        int colon = -1;
        int depth = 0;
        for (int i = start; i < end; i++)
        {
            if (IsOpen(_t[i].Kind)) depth++;
            else if (IsClose(_t[i].Kind)) depth--;
            else if (depth == 0 && _t[i].Kind == TokenKind.Colon) { colon = i; break; }
        }
        if (end == start)
        {
            ErrorAt(_t[end], id, "Expected a value in the range.");
            return (null, null, false);
        }
        if (colon < 0) return (ParseExpr(start, end, HdlExpressionParseContext.Constant), null, false);
        ExpressionSyntax? min = ParseExpr(start, colon, HdlExpressionParseContext.Constant);
        bool unbounded = colon + 2 == end && _t[colon + 1].Text == "$";
        ExpressionSyntax? max = unbounded ? null : ParseExpr(colon + 1, end, HdlExpressionParseContext.Constant);
        if (min == null || !unbounded && max == null) ErrorAt(_t[colon], id, "Expected both bounds of the range.");
        return (min, max, unbounded);
    }

    ExpressionSyntax? Zero(Token at)
    {
        var zero = new List<Token> { new Token(TokenKind.IntegerLiteral, "0", at.Line, at.Column, at.StartOffset, at.EndOffset) };
        return HdlExpressionParser.Parse(zero, _lang, HdlExpressionParseContext.Constant, new HdlExpressionParseAnchor(at.Line, at.Column), _ct, _budget).Expression;
    }

    // An optional [range] after always/eventually/nexttime.
    (ExpressionSyntax? Min, ExpressionSyntax? Max) ParseSvaOptionalRange()
    {
        if (SvaAtEnd || !At(TokenKind.LBracket)) return (null, null);
        int close = MatchClose(_p);
        if (close < 0 || close >= _svaEnd)
        {
            ErrorAt(Cur, ParseDiagnosticId.ExpectedClosingBracket, "Expected ']' to close the range.");
            return (null, null);
        }
        (ExpressionSyntax? min, ExpressionSyntax? max, _) = ParseSvaRangeInside(_p + 1, close, ParseDiagnosticId.ExpectedCycleDelayValue);
        _p = close + 1;
        return (min, max);
    }

    // primary [*n] [*m:n] [*] [+] [=n] [->n]
    SvaExprSyntax ParseSvaRepetition()
    {
        SvaExprSyntax inner = ParseSvaPrimary();
        while (!SvaAtEnd && At(TokenKind.LBracket) && Peek().Kind is TokenKind.Star or TokenKind.Assign or TokenKind.Arrow or TokenKind.Plus)
        {
            Token open = Cur;
            int close = MatchClose(_p);
            if (close < 0 || close >= _svaEnd)
            {
                ErrorAt(open, ParseDiagnosticId.ExpectedClosingBracket, "Expected ']' to close the repetition.");
                _p = _svaEnd;
                break;
            }
            Token op = Peek();
            if (op.Kind == TokenKind.Plus && close == _p + 2)
            {
                inner = new SvaRepeatedExprSyntax(inner, "[+]", One(op), null, open.Line, open.Column);
                _p = close + 1;
                continue;
            }
            string opText = op.Kind switch { TokenKind.Star => "[*", TokenKind.Assign => "[=", TokenKind.Arrow => "[->", _ => "[+" };
            ExpressionSyntax? min;
            ExpressionSyntax? max;
            if (close == _p + 2 && op.Kind == TokenKind.Star)
            {
                min = Zero(op);
                max = null;
            }
            else
                (min, max, _) = ParseSvaRangeInside(_p + 2, close, ParseDiagnosticId.ExpectedCycleDelayValue);
            inner = new SvaRepeatedExprSyntax(inner, opText + "]", min, max, open.Line, open.Column);
            _p = close + 1;
        }
        return inner;
    }

    SvaExprSyntax ParseSvaPrimary()
    {
        if (SvaAtEnd || IsSvaOperatorToken(_p) && !AtKw("first_match"))
            return SvaMissing(ParseDiagnosticId.ExpectedSvaPrimary, $"Expected a sequence or boolean operand, found {Describe(SvaAtEnd ? _t[_svaEnd] : Cur)}.");
        Token t = Cur;
        if (AtKw("first_match"))
        {
            Advance();
            int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
            if (close < 0 || close >= _svaEnd)
                return SvaMissing(ParseDiagnosticId.ExpectedSequenceOperand, "Expected '(' and a sequence after 'first_match'.");
            int comma = ScanTo(_p + 1, x => x.Kind == TokenKind.Comma);
            SvaExprSyntax seq = ParseSvaSubrange(_p + 1, Math.Min(comma, close));
            _p = close + 1;
            return new SvaFirstMatchExprSyntax(seq, t.Line, t.Column);
        }
        if (At(TokenKind.LParen))
        {
            int close = MatchClose(_p);
            if (close > 0 && close < _svaEnd && ContainsSvaOperator(_p + 1, close))
            {
                int comma = ScanTo(_p + 1, x => x.Kind == TokenKind.Comma);
                SvaExprSyntax inner = ParseSvaSubrange(_p + 1, Math.Min(comma, close));
                _p = close + 1;
                SvaExprSyntax group = new SvaGroupExprSyntax(inner, t.Line, t.Column);
                return AtSequenceMethod() ? ParseSequenceMethod(group) : group;
            }
        }
        // A boolean term: everything up to the next SVA operator at depth 0.
        int end = _p;
        int depth = 0;
        while (end < _svaEnd)
        {
            TokenKind k = _t[end].Kind;
            if (depth == 0 && (IsSvaOperatorToken(end) || k is TokenKind.Comma or TokenKind.Semicolon)) break;
            if (depth == 0 && k == TokenKind.LBracket && _t[end + 1].Kind is TokenKind.Star or TokenKind.Assign or TokenKind.Arrow
                || depth == 0 && k == TokenKind.LBracket && _t[end + 1].Kind == TokenKind.Plus && _t[end + 2].Kind == TokenKind.RBracket)
                break;
            if (IsOpen(k)) depth++;
            else if (IsClose(k)) { if (depth == 0) break; depth--; }
            end++;
        }
        if (end == _p)
        {
            Token bad = Advance();
            return SvaMissing(ParseDiagnosticId.ExpectedSvaPrimary, $"Unexpected {Describe(bad)} in the property expression.");
        }
        if (end - _p == 3 && IsIdent(_t[_p]) && _t[_p + 1].Kind == TokenKind.Dot && _t[_p + 2].Text is "triggered" or "ended" or "matched")
        {
            var receiver = new SvaBooleanExprSyntax(ParseExpr(_p, _p + 1, HdlExpressionParseContext.Normal)!, t.Line, t.Column);
            _p = end;
            return new SvaSequenceMethodSyntax(receiver, _t[end - 1].Text, t.Line, t.Column);
        }
        ExpressionSyntax? expr = ParseExpr(_p, end, HdlExpressionParseContext.Normal);
        _p = end;
        return new SvaBooleanExprSyntax(expr ?? new MissingExpressionSyntax(t.Line, t.Column), t.Line, t.Column);
    }

    bool AtSequenceMethod() => !SvaAtEnd && At(TokenKind.Dot) && Peek().Text is "triggered" or "ended" or "matched";

    SvaExprSyntax ParseSequenceMethod(SvaExprSyntax receiver)
    {
        Advance();
        Token name = Advance();
        return new SvaSequenceMethodSyntax(receiver, name.Text, name.Line, name.Column);
    }

    // Parses [start, end) as a property on its own and checks that it is used up.
    SvaExprSyntax ParseSvaSubrange(int start, int end)
    {
        int saveEnd = _svaEnd;
        _p = start;
        _svaEnd = end;
        try
        {
            SvaExprSyntax e = ParseSvaProperty();
            if (_p < end) ErrorAt(Cur, ParseDiagnosticId.UnexpectedToken, $"Unexpected {Describe(Cur)} in the sequence.");
            return e;
        }
        finally { _svaEnd = saveEnd; }
    }

    bool IsSvaOperatorToken(int i)
    {
        Token t = _t[i];
        return t.Kind is TokenKind.CycleDelay or TokenKind.PropertyImpliesOverlapped or TokenKind.PropertyImpliesNonOverlapped
            || t.Kind == TokenKind.Keyword && SvaKeywordOperators.Contains(t.Text)
            || t.Kind == TokenKind.Hash && _t[i + 1].Kind is TokenKind.Minus or TokenKind.Assign && _t[i + 2].Kind == TokenKind.Hash;
    }

    bool ContainsSvaOperator(int start, int end)
    {
        int depth = 0;
        for (int i = start; i < end; i++)
        {
            if (IsOpen(_t[i].Kind))
            {
                if (_t[i].Kind == TokenKind.LBracket && _t[i + 1].Kind is TokenKind.Star or TokenKind.Assign or TokenKind.Arrow) return true;
                depth++;
            }
            else if (IsClose(_t[i].Kind)) depth--;
            else if (IsSvaOperatorToken(i)) return true;
        }
        return false;
    }

    // ------------------------------------------------------------------ constraints and randomize calls

    readonly List<ConstraintDeclarationSyntax> _fileScopeConstraintDefinitions = new();
    readonly List<RandomizeCallSyntax> _randomizeCalls = new();

    // [static|extern] constraint name { ... } | constraint name ; | constraint Class::name { ... }
    ConstraintDeclarationSyntax ParseConstraintDeclaration(List<string> modifiers, out ConstraintBlockSyntax block)
    {
        Token kw = Advance();
        ErrorSvOnly(kw, "A constraint");
        Token nameTok = Cur;
        string owner = "";
        Token ownerTok = Cur;
        if (AtIdent && Peek().Kind == TokenKind.ColonColon && IsIdent(Peek(2)))
        {
            ownerTok = Advance();
            owner = ownerTok.Text;
            Advance();
            nameTok = Cur;
        }
        string name = "";
        if (AtIdent) name = Advance().Text;
        else ErrorAt(Cur, ParseDiagnosticId.MalformedConstraintDeclaration, $"Expected a constraint name, found {Describe(Cur)}.");
        var decl = new ConstraintDeclarationSyntax(name, kw.Line, kw.Column)
        {
            IsStatic = modifiers.Contains("static"),
            IsExtern = modifiers.Contains("extern"),
            NameLine = nameTok.Line,
            NameColumn = nameTok.Column,
        };
        if (owner.Length > 0)
        {
            decl.OwnerClassName = owner;
            decl.OwnerLine = ownerTok.Line;
            decl.OwnerColumn = ownerTok.Column;
        }
        if (Accept(TokenKind.Semicolon))
        {
            decl.EndLine = Prev.Line;
            block = new ConstraintBlockSyntax(name, "", kw.Line, kw.Column) { EndLine = Prev.Line };
            return decl;
        }
        if (!At(TokenKind.LBrace))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedConstraintBlock, $"Expected '{{' to start constraint '{name}', found {Describe(Cur)}.");
            RecoverToItemBoundary();
            block = new ConstraintBlockSyntax(name, "", kw.Line, kw.Column) { EndLine = Prev.Line };
            return decl;
        }
        int close = BraceClose(_p);
        string text = close > 0 ? Text(_p + 1, close) : "";
        decl.Body = ParseConstraintSet();
        decl.EndLine = Prev.Line;
        block = new ConstraintBlockSyntax(name, text, kw.Line, kw.Column) { EndLine = Prev.Line };
        return decl;
    }

    // { constraint_item ... } at the cursor.
    ConstraintSetSyntax ParseConstraintSet()
    {
        Token open = Advance();
        var set = new ConstraintSetSyntax(open.Line, open.Column) { IsBraced = true };
        while (!AtEnd && !At(TokenKind.RBrace))
        {
            if (Cur.Kind == TokenKind.Keyword && (DesignUnitEndKeywords.Contains(Cur.Text) || Cur.Text is "endfunction" or "endtask" or "function" or "task" or "constraint"))
                break;
            int before = _p;
            ConstraintItemSyntax? item = ParseConstraintItem();
            if (item != null) set.Items.Add(item);
            if (_p == before) Advance();
        }
        if (Accept(TokenKind.RBrace)) set.EndLine = Prev.Line;
        else ErrorAt(Cur, ParseDiagnosticId.MalformedConstraintBlock, $"Expected '}}' to close the constraint block opened on line {open.Line}, found {Describe(Cur)}.");
        return set;
    }

    ConstraintItemSyntax? ParseConstraintItem()
    {
        if (!Enter()) { SkipConstraintItem(); return null; }
        try { return ParseConstraintItemCore(); }
        finally { Leave(); }
    }

    ConstraintItemSyntax? ParseConstraintItemCore()
    {
        Token t = Cur;
        if (At(TokenKind.Semicolon)) { Advance(); return null; }
        if (At(TokenKind.LBrace)) return ParseConstraintSet();
        if (AtKw("if"))
        {
            Advance();
            var cond = new ConditionalConstraintSyntax(t.Line, t.Column);
            int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
            if (close < 0)
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedConditionalConstraint, $"Expected '(' and a condition after 'if', found {Describe(Cur)}.");
                SkipConstraintItem();
                return null;
            }
            cond.Condition = ParseExpr(_p + 1, close, HdlExpressionParseContext.Constraint);
            _p = close + 1;
            cond.Then = ParseConstraintItem();
            if (AtKw("else"))
            {
                Token e = Advance();
                cond.ElseLine = e.Line;
                cond.ElseColumn = e.Column;
                cond.Else = ParseConstraintItem();
            }
            cond.EndLine = Prev.Line;
            return cond;
        }
        if (AtKw("foreach"))
        {
            Advance();
            var fe = new ForeachConstraintSyntax(t.Line, t.Column);
            int close = At(TokenKind.LParen) ? MatchClose(_p) : -1;
            int open = -1;
            for (int i = _p + 1; close > 0 && i < close; i++) if (_t[i].Kind == TokenKind.LBracket) open = i;
            if (close < 0 || open < 0 || _t[close - 1].Kind != TokenKind.RBracket)
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedForeachConstraint, "Expected 'foreach (array[indices])' in the constraint.");
                SkipConstraintItem();
                return null;
            }
            fe.Target = ParseExpr(_p + 1, open, HdlExpressionParseContext.Constraint);
            int s = open + 1;
            while (s <= close - 1)
            {
                int e = s;
                while (e < close - 1 && _t[e].Kind != TokenKind.Comma) e++;
                fe.Indices.Add(e > s && IsIdent(_t[s]) ? new ForeachIndexSyntax(_t[s].Text, _t[s].Line, _t[s].Column) : new ForeachIndexSyntax(null, _t[s].Line, _t[s].Column));
                s = e + 1;
            }
            _p = close + 1;
            fe.Body = ParseConstraintItem();
            fe.EndLine = Prev.Line;
            return fe;
        }
        if (AtKw("soft"))
        {
            Advance();
            var (softExpr, _) = ParseExprUntil(x => IsKw(x, "dist"), HdlExpressionParseContext.Constraint);
            if (AtKw("dist")) { SkipConstraintItem(); }
            else ExpectConstraintSemicolon(ParseDiagnosticId.MalformedConstraintItem);
            return new SoftConstraintSyntax(softExpr ?? new MissingExpressionSyntax(t.Line, t.Column), t.Line, t.Column) { EndLine = Prev.Line };
        }
        if (AtKw("disable") && IsKw(Peek(), "soft"))
        {
            Advance();
            Advance();
            var (target, _) = ParseExprUntil(x => false, HdlExpressionParseContext.Constraint);
            if (target == null) ErrorAt(Cur, ParseDiagnosticId.MalformedDisableSoft, $"Expected a variable after 'disable soft', found {Describe(Cur)}.");
            ExpectConstraintSemicolon(ParseDiagnosticId.MalformedDisableSoft);
            return new DisableSoftConstraintSyntax(target ?? new MissingExpressionSyntax(t.Line, t.Column), t.Line, t.Column) { EndLine = Prev.Line };
        }
        if (AtKw("solve"))
        {
            Advance();
            var sb = new SolveBeforeConstraintSyntax(t.Line, t.Column);
            ParseConstraintExprList(sb.SolveTargets, x => IsKw(x, "before"));
            if (!AtKw("before"))
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedSolveBefore, $"Expected 'before' in the solve constraint, found {Describe(Cur)}.");
                SkipConstraintItem();
                return sb;
            }
            Token before = Advance();
            sb.BeforeLine = before.Line;
            sb.BeforeColumn = before.Column;
            ParseConstraintExprList(sb.BeforeTargets, x => false);
            if (sb.SolveTargets.Count == 0 || sb.BeforeTargets.Count == 0)
                ErrorAt(before, ParseDiagnosticId.MalformedSolveBefore, "Both sides of 'solve ... before ...' need at least one variable.");
            ExpectConstraintSemicolon(ParseDiagnosticId.MalformedSolveBefore);
            sb.EndLine = Prev.Line;
            return sb;
        }
        if (AtKw("unique"))
        {
            Advance();
            var u = new UniquenessConstraintSyntax(t.Line, t.Column);
            if (!At(TokenKind.LBrace))
            {
                ErrorAt(Cur, ParseDiagnosticId.MalformedUniquenessConstraint, $"Expected '{{' after 'unique', found {Describe(Cur)}.");
                SkipConstraintItem();
                return null;
            }
            int close = BraceClose(_p);
            u.OpenBraceLine = Cur.Line;
            u.OpenBraceColumn = Cur.Column;
            Advance();
            while (close > 0 && _p < close)
            {
                int e = ScanTo(_p, x => x.Kind == TokenKind.Comma);
                if (e > close) e = close;
                ExpressionSyntax? item = ParseExpr(_p, e, HdlExpressionParseContext.Constraint);
                if (item != null) u.Items.Add(item);
                _p = e;
                if (!Accept(TokenKind.Comma)) break;
            }
            if (close > 0) _p = close + 1;
            ExpectConstraintSemicolon(ParseDiagnosticId.MalformedUniquenessConstraint);
            u.EndLine = Prev.Line;
            return u;
        }
        // expression ; | expression -> item | expression dist { ... } ;
        int start = _p;
        int end = ScanTo(start, x => x.Kind == TokenKind.Arrow || IsKw(x, "dist"));
        if (end == start)
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedConstraintItem, $"Unexpected {Describe(Cur)} in the constraint block.");
            SkipConstraintItem();
            return null;
        }
        if (_t[end].Kind == TokenKind.Arrow)
        {
            ExpressionSyntax? cond = ParseExpr(start, end, HdlExpressionParseContext.Constraint);
            Token arrow = _t[end];
            _p = end + 1;
            var imp = new ImplicationConstraintSyntax(cond ?? new MissingExpressionSyntax(t.Line, t.Column), t.Line, t.Column)
            {
                ArrowLine = arrow.Line,
                ArrowColumn = arrow.Column,
            };
            imp.Consequent = ParseConstraintItem();
            if (imp.Consequent == null) ErrorAt(Cur, ParseDiagnosticId.MalformedImplicationConstraint, "Expected a constraint after '->'.");
            imp.EndLine = Prev.Line;
            return imp;
        }
        if (IsKw(_t[end], "dist")) return ParseDistribution(start, end);
        int assign = -1;
        int depth = 0;
        for (int i = start; i < end; i++)
        {
            if (IsOpen(_t[i].Kind)) depth++;
            else if (IsClose(_t[i].Kind)) depth--;
            else if (depth == 0 && _t[i].Kind == TokenKind.Assign) { assign = i; break; }
        }
        ExpressionSyntax? expr = ParseExpr(start, assign >= 0 ? assign : end, HdlExpressionParseContext.Constraint);
        if (assign >= 0) ParseExpr(assign + 1, end, HdlExpressionParseContext.Constraint);
        _p = end;
        ExpectConstraintSemicolon(ParseDiagnosticId.MalformedConstraintItem);
        var ec = new ExpressionConstraintSyntax(expr ?? new MissingExpressionSyntax(t.Line, t.Column), t.Line, t.Column) { EndLine = Prev.Line };
        if (assign >= 0)
        {
            ec.HasIllegalAssignment = true;
            ec.AssignmentLine = _t[assign].Line;
            ec.AssignmentColumn = _t[assign].Column;
        }
        return ec;
    }

    // target dist { value [:= | :/ weight], [lo:hi] [:= | :/ weight], ... } ;
    DistributionConstraintSyntax ParseDistribution(int start, int distIndex)
    {
        Token t = _t[start];
        ExpressionSyntax? target = ParseExpr(start, distIndex, HdlExpressionParseContext.Constraint);
        var dist = new DistributionConstraintSyntax(target ?? new MissingExpressionSyntax(t.Line, t.Column), t.Line, t.Column);
        _p = distIndex + 1;
        if (!At(TokenKind.LBrace))
        {
            ErrorAt(Cur, ParseDiagnosticId.MalformedDistribution, $"Expected '{{' after 'dist', found {Describe(Cur)}.");
            SkipConstraintItem();
            return dist;
        }
        int close = BraceClose(_p);
        dist.OpenBraceLine = Cur.Line;
        dist.OpenBraceColumn = Cur.Column;
        Advance();
        while (close > 0 && _p < close)
        {
            Token vs = Cur;
            int e = ScanTo(_p, x => x.Kind is TokenKind.Comma or TokenKind.ColonAssign or TokenKind.ColonSlash);
            if (e > close) e = close;
            ExpressionSyntax? value;
            if (At(TokenKind.LBracket))
            {
                int rb = MatchClose(_p);
                int colon = rb > 0 ? ScanTo(_p + 1, x => x.Kind == TokenKind.Colon) : -1;
                if (rb < 0 || colon < 0 || colon > rb)
                {
                    ErrorAt(Cur, ParseDiagnosticId.MalformedValueRange, "Expected '[low:high]' in the distribution.");
                    value = null;
                }
                else
                {
                    ExpressionSyntax lo = ParseExpr(_p + 1, colon, HdlExpressionParseContext.Constraint) ?? new MissingExpressionSyntax(vs.Line, vs.Column);
                    ExpressionSyntax hi = ParseExpr(colon + 1, rb, HdlExpressionParseContext.Constraint) ?? new MissingExpressionSyntax(vs.Line, vs.Column);
                    value = new ValueRangeExpressionSyntax(lo, hi, vs.Line, vs.Column);
                }
            }
            else
                value = ParseExpr(_p, e, HdlExpressionParseContext.Constraint);
            _p = e;
            var item = new DistributionItemSyntax(value ?? new MissingExpressionSyntax(vs.Line, vs.Column), vs.Line, vs.Column);
            if (At(TokenKind.ColonAssign) || At(TokenKind.ColonSlash))
            {
                Token op = Advance();
                item.WeightKind = op.Kind == TokenKind.ColonAssign ? DistWeightKind.PerValue : DistWeightKind.Divided;
                item.WeightOperatorLine = op.Line;
                item.WeightOperatorColumn = op.Column;
                int we = ScanTo(_p, x => x.Kind == TokenKind.Comma);
                if (we > close) we = close;
                item.WeightExpression = ParseExpr(_p, we, HdlExpressionParseContext.Constraint);
                if (item.WeightExpression == null) ErrorAt(Cur, ParseDiagnosticId.MalformedDistribution, $"Expected a weight after '{op.Text}'.");
                _p = we;
            }
            dist.Items.Add(item);
            if (!Accept(TokenKind.Comma)) break;
        }
        if (close > 0) _p = close + 1;
        else ErrorAt(Cur, ParseDiagnosticId.MalformedDistribution, "Expected '}' to close the distribution.");
        ExpectConstraintSemicolon(ParseDiagnosticId.MalformedDistribution);
        dist.EndLine = Prev.Line;
        return dist;
    }

    void ParseConstraintExprList(List<ExpressionSyntax> into, Func<Token, bool> stop)
    {
        while (!AtEnd)
        {
            int e = ScanTo(_p, x => x.Kind == TokenKind.Comma || stop(x));
            if (e == _p) break;
            ExpressionSyntax? x = ParseExpr(_p, e, HdlExpressionParseContext.Constraint);
            if (x != null) into.Add(x);
            _p = e;
            if (!Accept(TokenKind.Comma)) break;
        }
    }

    void ExpectConstraintSemicolon(string id)
    {
        if (Accept(TokenKind.Semicolon)) return;
        ErrorAt(Cur, id, $"Expected ';' after the constraint, found {Describe(Cur)}.");
        SkipConstraintItem();
    }

    void SkipConstraintItem()
    {
        int depth = 0;
        int skipped = 0;
        while (!AtEnd && skipped++ < MaxRecoveryTokens)
        {
            if (At(TokenKind.RBrace) && depth == 0) return;
            if (IsOpen(Cur.Kind)) depth++;
            else if (IsClose(Cur.Kind)) depth--;
            Token t = Advance();
            if (t.Kind == TokenKind.Semicolon && depth == 0) return;
        }
    }

    // obj.randomize(...) [with [(...)] { ... }] | std::randomize(...) | randomize(...), at token `name` (the `randomize`).
    // Records the call; returns the index after its with-clause (or after ')').
    int RecordRandomizeCall(int name, int receiverStart)
    {
        Token at = _t[receiverStart];
        RandomizeCallForm form = RandomizeCallForm.Bare;
        ExpressionSyntax? receiver = null;
        if (name >= 2 && _t[name - 1].Kind == TokenKind.ColonColon && _t[name - 2].Text == "std")
            form = RandomizeCallForm.StdScope;
        else if (name > receiverStart && _t[name - 1].Kind == TokenKind.Dot)
        {
            form = RandomizeCallForm.ObjectMethod;
            var r = HdlExpressionParser.Parse(_t.GetRange(receiverStart, name - 1 - receiverStart), _lang, HdlExpressionParseContext.Normal,
                new HdlExpressionParseAnchor(at.Line, at.Column), _ct, new HdlDiagnosticBudget(0));
            receiver = r.Expression;
        }
        var call = new RandomizeCallSyntax(form, receiver, at.Line, at.Column);
        int next = name + 1;
        if (_t[next].Kind == TokenKind.LParen)
        {
            int close = MatchCloseAt(next);
            if (close < 0) return next;
            int s = next + 1;
            while (s < close)
            {
                int e = s;
                int depth = 0;
                while (e < close && !(depth == 0 && _t[e].Kind == TokenKind.Comma))
                {
                    if (IsOpen(_t[e].Kind)) depth++;
                    else if (IsClose(_t[e].Kind)) depth--;
                    e++;
                }
                if (e > s)
                {
                    ExpressionSyntax? arg = ParseExpr(s, e, HdlExpressionParseContext.Normal);
                    if (arg != null) call.Arguments.Add(arg);
                }
                s = e + 1;
            }
            next = close + 1;
        }
        if (IsKw(_t[next], "with"))
        {
            Token with = _t[next];
            int save = _p;
            _p = next + 1;
            if (At(TokenKind.LParen)) { int c = MatchClose(_p); _p = c > 0 ? c + 1 : _p + 1; }
            if (At(TokenKind.LBrace))
                call.With = new InlineConstraintClauseSyntax(ParseConstraintSet(), with.Line, with.Column);
            else
                ErrorAt(Cur, ParseDiagnosticId.MalformedInlineConstraint, $"Expected '{{' after 'with', found {Describe(Cur)}.");
            next = _p;
            _p = save;
        }
        _randomizeCalls.Add(call);
        return next;
    }
}
