/*
 * Turns Verilog or SystemVerilog source text into a flat token list plus a list of lexer
 * diagnostics. Lex builds a fresh lexer, and Scan walks the text once. At each token start, Scan
 * records the line, column and start offset, then picks a branch by the current character. Most
 * branches hand off to a helper for comments, strings, numbers or operators, and every helper ends
 * by calling Emit. Emit reads the start offset that Scan stored and uses the current position as
 * the end, so helpers must advance past their text before they emit. Diagnostics go through a
 * shared budget, and the list always ends with one EndOfFile token.
 */
using TalnoLor.HdlEngine.Diagnostics;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace TalnoLor.HdlEngine.Lexer
{
    internal sealed class HdlLexer
    {
        /// <summary>
        /// Time-literal suffixes, matched ordinally and so case-sensitively; "10NS" does not match
        /// and is left as an integer followed by letters.
        /// </summary>
        private static readonly HashSet<string> TimeUnits =
            new(StringComparer.Ordinal) { "s", "ms", "us", "ns", "ps", "fs" };
        /// <summary>
        /// Characters accepted after a backslash in an ordinary string, besides octal digits and
        /// 'x'; any other character is reported but still decoded as itself.
        /// </summary>
        private static readonly HashSet<char> ValidSimpleEscapes =
            new() { 'n', 't', '\\', '"', 'v', 'f', 'a', '%' };

        private readonly string _source;
        /// <summary>
        /// Keyword set chosen once by language mode; Scan uses it to tell a Keyword token from an
        /// Identifier.
        /// </summary>
        private readonly IReadOnlySet<string> _keywords;
        private readonly bool _isSystemVerilog;
        private readonly HdlLanguageMode _language;
        /// <summary>
        /// _pos is the index of the next unread character, and _line/_col give its 1-based
        /// location. _tokenStartOffset is set by Scan before each token and becomes the start
        /// offset of whatever Emit records next.
        /// </summary>
        private int _pos, _line, _col, _tokenStartOffset;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Caps how many diagnostics are kept; once TryRecord refuses, further errors and warnings
        /// are dropped, but tokens are still produced.
        /// </summary>
        private readonly HdlDiagnosticBudget _budget;
        private readonly List<Token> _tokens = [];
        private readonly List<LexerDiagnostic> _diagnostics = [];
        /// <summary>
        /// Set when spaces or tabs inside a based literal were skipped, so that
        /// ScanBasedValueAndEmit emits the text with that whitespace removed. It is cleared at the
        /// start of each number scan and again after it is used.
        /// </summary>
        private bool _basedLiteralGapConsumed;

        /// <summary>
        /// Entry point: returns every token, ending with EndOfFile, together with any diagnostics
        /// the budget allowed.
        /// </summary>
        public static LexResult Lex(
            string source, bool isSystemVerilog = false,
            CancellationToken cancellationToken = default,
            HdlDiagnosticBudget? budget = null)
        {
            // A null source is lexed as empty text, which yields just the EndOfFile token.
            var lexer = new HdlLexer(source ?? string.Empty, isSystemVerilog,
                cancellationToken, budget);
            lexer.Scan();
            return new(lexer._tokens, lexer._diagnostics);
        }

        private HdlLexer(string source, bool isSystemVerilog,
            CancellationToken cancellationToken = default,
            HdlDiagnosticBudget? budget = null)
        {
            // A budget supplied by the caller is used as given; otherwise a new one is sized from
            // HdlAnalysisLimits.MaxDiagnosticsPerAnalysis.
            _budget = budget ?? new(HdlAnalysisLimits.MaxDiagnosticsPerAnalysis);
            _source = source; _keywords = VerilogKeywords.For(isSystemVerilog);
            _isSystemVerilog = isSystemVerilog;
            _language = isSystemVerilog
                ? HdlLanguageMode.SystemVerilog : HdlLanguageMode.Verilog;
            _pos = 0; _line = 1; _col = 1;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Returns '\0' past the end, so callers can look ahead without checking bounds; PeekAt
        /// does the same at any offset.
        /// </summary>
        private char Current => _pos < _source.Length ? _source[_pos] : '\0';
        private char PeekAt(int offset) =>
            _pos + offset < _source.Length ? _source[_pos + offset] : '\0';

        /// <summary>
        /// The only place that moves _pos forward one character at a time. It keeps _line and _col
        /// in step, counting a new line only on '\n'.
        /// </summary>
        private char Advance()
        {
            var c = _source[_pos++];
            if (c == '\n') { _line++; _col = 1; }
            else _col++;
            return c;
        }

        /// <summary>
        /// Consumes characters while keep holds and returns them; it may return an empty string if
        /// the first character already fails.
        /// </summary>
        private string Span(Func<char, bool> keep)
        {
            var start = _pos;
            while (_pos < _source.Length && keep(_source[_pos])) Advance();
            return _source[start.._pos];
        }

        /// <summary>
        /// Records the token as covering _tokenStartOffset up to the current _pos, so the call must
        /// come after the token's characters are consumed.
        /// </summary>
        private void Emit(TokenKind kind, string text, int line, int col, string? normalizedValue = null) =>
            _tokens.Add(new(kind, text, line, col, _tokenStartOffset, _pos,
                normalizedValue, Language: _language));

        /// <summary>
        /// Uses the exact source slice from the token start as the text, so any whitespace skipped
        /// inside the token stays in it.
        /// </summary>
        private void EmitSpanToken(TokenKind kind, int line, int col, string? normalizedValue = null) =>
            Emit(kind, _source[_tokenStartOffset.._pos], line, col, normalizedValue);

        private void Error(string id, string message, int line, int col)
        {
            // Counts against the budget first; when the budget is spent, the diagnostic is
            // discarded without notice.
            if (!_budget.TryRecord()) return;
            _diagnostics.Add(new(id, DiagnosticSeverity.Error, message, line, col));
        }

        private void Warning(string id, string message, int line, int col)
        {
            if (!_budget.TryRecord()) return;
            _diagnostics.Add(new(id, DiagnosticSeverity.Warning, message, line, col));
        }

        /// <summary>
        /// Main loop: each pass consumes at least one character, so it always ends, and finishes by
        /// emitting EndOfFile at the final line and column.
        /// </summary>
        private void Scan()
        {
            while (_pos < _source.Length)
            {
                // Polls for cancellation only when a token starts at an offset that is a multiple
                // of 2048, including offset 0, which keeps the check cheap.
                if ((_pos & 0x7FF) == 0) _cancellationToken.ThrowIfCancellationRequested();

                var line = _line; var col = _col;
                // Must be set before any branch runs, because Emit and EmitSpanToken take the
                // token's start offset from here.
                _tokenStartOffset = _pos;
                var c = Current;
                if (c == '\r' || c == '\n')
                {
                    Advance();
                    // A "\r\n" pair becomes a single Newline token whose text is always "\n",
                    // whatever the source used.
                    if (c == '\r' && Current == '\n') Advance();
                    Emit(TokenKind.Newline, "\n", line, col);
                    continue;
                }
                if (c == ' ' || c == '\t' || c == '\f')
                {
                    Emit(TokenKind.Whitespace,
                        Span(ch => ch == ' ' || ch == '\t' || ch == '\f'),
                        line, col);
                    continue;
                }
                // A line comment runs up to, but not including, the line break, so the break still
                // becomes its own Newline token.
                if (c == '/' && PeekAt(1) == '/')
                {
                    Emit(TokenKind.LineComment,
                        Span(ch => ch != '\n' && ch != '\r'), line, col);
                    continue;
                }
                if (c == '/' && PeekAt(1) == '*') { ScanBlockComment(line, col); continue; }
                
                // A triple quote is only recognized in SystemVerilog; in Verilog the same text
                // lexes as an empty string "" followed by the start of another string.
                if (c == '"' && _isSystemVerilog && PeekAt(1) == '"' && PeekAt(2) == '"')
                {
                    ScanTripleQuotedString(line, col); continue;
                }
                if (c == '"') { ScanString(line, col); continue; }
                // A directive token is the backtick plus any run of letters, digits and
                // underscores, so "`define" stays one token and a lone backtick gives "`".
                if (c == '`')
                {
                    Advance();
                    var name = Span(
                        ch => char.IsLetterOrDigit(ch) || ch == '_');
                    Emit(TokenKind.CompilerDirective, "`" + name, line, col);
                    continue;
                }
                
                // VERI && SVER unique token "$", I guess.
                if (c == '$')
                {
                    Advance();
                    var name = Span(
                        ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '$');
                    // "$ display" is reported, but the lone "$" is still emitted, and the name
                    // after the space is lexed separately as an identifier.
                    if (name.Length == 0
                        && (Current == ' ' || Current == '\t'))
                    {
                        Error(LexerDiagnosticId.SystemTaskDollarWhitespace,
                            "The dollar sign in a system task or function identifier " +
                            "must be immediately followed by the name, with no whitespace.",
                            line, col);
                    }

                    // For example, "$display(" yields "$display"; because '$' is allowed in the
                    // run, "$a$b" is one token.
                    Emit(TokenKind.SystemTask, "$" + name, line, col);
                    continue;
                }
                
                // SVER and VERI is both have escape-line identifier.
                // Backslash, I mean;
                if (c == '\\')
                {
                    Advance();
                    // Reads every non-whitespace character, so "\bus+idx " becomes one token. The
                    // terminating space is not consumed and becomes the next Whitespace token.
                    var name = Span(
                        ch => ch != ' ' && ch != '\t' && ch != '\r' && ch != '\n');
                    // An escaped identifier MUST be terminated by whitespace; running out
                    // of source first would make the parser's greedy identifier capture
                    // swallow everything to EOF - report it now, at the lexer.
                    if (_pos >= _source.Length)
                    {
                        Error(LexerDiagnosticId.EscapedIdentifierUnterminated, "An escaped identifier must be terminated " +
                            "by white space.", line, col);
                    }
                    Emit(TokenKind.EscapedIdentifier, "\\" + name, line, col);
                    continue;
                }
                
                // VERI && SVER unique token '\'' 
                // SVER and VERI is both have unsigned value.
                // Drop in apostrophe, I mean;
                if (c == '\''
                    && (IsBaseLetterChar(PeekAt(1)) || IsFillChar(PeekAt(1))))
                {
                    // Reached for forms such as 'hFF, 'sb101, '0 or 'x. Any other apostrophe, for
                    // example the one in '{, falls through to the operator scanner.
                    ScanUnsizedApostropheNumber(line, col); continue;
                }

                // VERI && SVER unique token number / alphabet.
                if (char.IsDigit(c)) { ScanNumber(line, col); continue; }
                // Identifiers may contain digits and '$' after the first character, and the whole
                // run is then looked up in the language's keyword set.
                if (char.IsLetter(c) || c == '_')
                {
                    var name = Span(
                        ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '$');
                    Emit(_keywords.Contains(name) ? TokenKind.Keyword : TokenKind.Identifier,
                        name, line, col);
                    continue;
                }
                
                // VERI && SVER unique token operator.
                if (ScanOperatorOrPunct(line, col)) continue;

                // Reached only when ScanOperatorOrPunct returned false. The character is consumed
                // so the loop still moves forward, and it becomes its own InvalidCharacter token.
                Advance();
                Emit(TokenKind.InvalidCharacter, c.ToString(), line, col);
                Error(LexerDiagnosticId.InvalidCharacter, $"Invalid character '{Escape(c)}' (U+{(int)c:X4}).",
                    line, col);
            }

            // Points the start offset at the end of the source, so EndOfFile covers an empty range
            // there.
            _tokenStartOffset = _pos;
            Emit(TokenKind.EndOfFile, string.Empty, _line, _col);
        }
        
        private void ScanBlockComment(int startLine, int startCol)
        {
            Advance(); Advance();
            var sb = new StringBuilder("/*"); bool nested = false;
            while (_pos < _source.Length)
            {
                if (Current == '*' && PeekAt(1) == '/')
                {
                    sb.Append(Advance()); sb.Append(Advance());
                    if (nested) Error(LexerDiagnosticId.NestedBlockComment,
                        "Nested block comments are illegal - this comment closes at the first '*/', " +
                        "so the inner '/*' does not start a real nested comment.", startLine, startCol);
                    Emit(TokenKind.BlockComment, sb.ToString(), startLine, startCol);
                    return;
                }
                if (Current == '/' && PeekAt(1) == '*') nested = true;
                sb.Append(Advance());
            }
            Emit(TokenKind.UnterminatedBlockComment, sb.ToString(), startLine, startCol);
            Error(LexerDiagnosticId.UnterminatedBlockComment,
                "Unterminated block comment '/*' - missing closing '*/'.",
                startLine, startCol);
        }

        // ScanString Content Summary:
        //  - Build two different strings:
        //   + rawValue: raw token text
        //   + content: decoded string value
        private void ScanString(int startLine, int startCol)
        {
            Advance();
            var rawValue = new StringBuilder("\"");
            var content = new StringBuilder();
            while (_pos < _source.Length)
            {
                var c = Current;
                if (c == '"')
                {
                    rawValue.Append(Advance());
                    Emit(TokenKind.StringLiteral, rawValue.ToString(), startLine,
                        startCol, content.ToString());
                    return;
                }
                // A backslash that is the last character of the source is not treated as an
                // escape; it is copied as an ordinary character, and the loop then ends
                // unterminated.
                if (c == '\\' && _pos + 1 < _source.Length)
                {
                    var e = PeekAt(1);
                    
                    // Backslash followed by a line break: SystemVerilog treats it as a line
                    // continuation, while Verilog rejects it.
                    if (e == '\n' || e == '\r')
                    {
                        // Only the backslash is consumed here, so the line break is left for Scan
                        // to emit as a Newline token.
                        if (!_isSystemVerilog)
                        {
                            rawValue.Append(Advance());
                            Error(LexerDiagnosticId.StringNewlineMustBeEscaped,
                                "A string literal cannot span multiple source lines.",
                                startLine, startCol);
                            Emit(TokenKind.UnterminatedString, rawValue.ToString(),
                                startLine, startCol);
                            return;
                        }
                        // Consumes the backslash and then either "\r\n", a lone '\r' or a lone
                        // '\n'. The break stays in the raw text but adds nothing to the decoded
                        // content.
                        rawValue.Append(Advance());
                        if (Current == '\r') rawValue.Append(Advance());
                        if (Current == '\n') rawValue.Append(Advance());
                        continue;
                    }
                    // Consumes the backslash; the character after it is still Current, and the
                    // branches below inspect it.
                    rawValue.Append(Advance());
                    if (e >= '0' && e <= '7')
                    {
                        var octal = 0;
                        // Reads up to three octal digits. For example, "\101" gives 1*64 + 0*8 + 1
                        // = 65; "\777" gives 511, which is stored as a single char.
                        for (var i = 0; i < 3 && Current is >= '0' and <= '7'; i++)
                        {
                            octal = octal * 8 + (Current - '0'); rawValue.Append(Advance());
                        }
                        content.Append((char)octal);
                        continue;
                    }
                    // "\x" takes one or two hex digits, for example "\x4G" decodes just the 4 and
                    // leaves 'G' as plain text.
                    if (e == 'x')
                    {
                        rawValue.Append(Advance());
                        int i = 0, hex = 0;
                        for (; i < 2 && char.IsAsciiHexDigit(Current); i++)
                        {
                            hex = hex * 16 + Convert.ToInt32(Current.ToString(), 16);
                            rawValue.Append(Advance());
                        }
                        if (i == 0) Error(LexerDiagnosticId.InvalidStringEscapeSequence,
                            "'\\x' escape requires at least one hexadecimal digit.",
                            startLine, startCol);
                        // With no hex digits, nothing is added to the content, and only the raw
                        // text keeps "\x".
                        if (i > 0) content.Append((char)hex);
                        continue;
                    }
                    // The escaped character is consumed whether or not it is recognized; an
                    // unknown one such as "\q" is reported and decoded as 'q'.
                    var d = Advance();
                    rawValue.Append(d);
                    if (!ValidSimpleEscapes.Contains(d)) Error(LexerDiagnosticId.InvalidStringEscapeSequence,
                        $"'\\{d}' is not a recognized string escape sequence.",
                        startLine, startCol);
                    content.Append(DecodeSimpleEscape(d));
                    continue;
                }
                // An unescaped line break ends the string as unterminated. The break itself is not
                // consumed, so Scan emits it as a Newline token.
                if (c == '\n' || c == '\r')
                {
                    Emit(TokenKind.UnterminatedString, rawValue.ToString(),
                        startLine, startCol);
                    Error(LexerDiagnosticId.UnterminatedString,
                        "Unterminated string literal - missing closing '\"'.",
                        startLine, startCol);
                    return;
                }
                content.Append(c);
                rawValue.Append(Advance());
            }
            // End of source without a closing quote: unlike the line-break case above, this token
            // keeps the decoded content gathered so far.
            Emit(TokenKind.UnterminatedString, rawValue.ToString(), startLine, startCol, content.ToString());
            Error(LexerDiagnosticId.UnterminatedString,
                "Unterminated string literal - missing closing '\"'.",
                startLine, startCol);
        }
        
        // Decode simple token.
        private static char DecodeSimpleEscape(char c) => c switch
        {
            'n' => '\n',
            't' => '\t',
            'v' => '\v',
            'f' => '\f',
            'a' => '\a',
            _ => c
        };


        /// <summary>
        /// No escape processing happens here. The token text is the raw slice from the opening to
        /// the closing triple quote, and no normalized value is attached.
        /// </summary>
        private void ScanTripleQuotedString(int startLine, int startCol)
        {
            Advance();
            Advance();
            Advance();
            while (_pos < _source.Length)
            {
                // The first """ found closes the string, even one that directly follows a
                // backslash.
                if (Current == '"' && PeekAt(1) == '"' && PeekAt(2) == '"')
                {
                    Advance();
                    Advance();
                    Advance();
                    EmitSpanToken(TokenKind.TripleQuotedString, startLine, startCol);
                    return;
                }
                Advance();
            }

            EmitSpanToken(TokenKind.UnterminatedTripleQuotedString, startLine, startCol);
            Error(LexerDiagnosticId.UnterminatedTripleQuotedString, "Triple-quoted string literal was not closed with '\"\"\"'.",
                startLine, startCol);
        }
        
        /// <summary>
        /// IsBaseLetterCharOnly accepts just the four radix letters, while IsBaseLetterChar also
        /// accepts 's'. The apostrophe check in Scan uses the wider test, so a lone 's' after an
        /// apostrophe also starts an unsized scan.
        /// </summary>
        private static bool IsBaseLetterCharOnly(char c) =>
            char.ToLowerInvariant(c) is 'b' or 'd' or 'h' or 'o'; // NO 's'
        // Base letter, or the signed marker "s".
        private static bool IsBaseLetterChar(char c) =>
            IsBaseLetterCharOnly(c) || char.ToLowerInvariant(c) == 's';
        /// <summary>
        /// The characters that can directly follow an apostrophe to form a fill literal, upper or
        /// lower case for x and z.
        /// </summary>
        private static bool IsFillChar(char c) => c is '0' or '1' or 'x' or 'X' or 'z' or 'Z';

        /// <summary>
        /// Handles numbers that start with an apostrophe and have no size, passing an empty size so
        /// the zero-size check in ScanBasedValueAndEmit is skipped.
        /// </summary>
        private void ScanUnsizedApostropheNumber(int startLine, int startCol)
        {
            _basedLiteralGapConsumed = false;
            Advance(); // consume the apostrophe
            // The 's' is skipped only when a radix letter follows it, so "'sh1" reads as signed
            // hex.
            if (char.ToLowerInvariant(Current) == 's' && IsBaseLetterCharOnly(PeekAt(1)))
                Advance();
            if (IsBaseLetterCharOnly(Current))
            {
                var baseChar = char.ToLowerInvariant(Current);
                Advance(); // consume the base letter
                ScanBasedValueAndEmit(startLine, startCol, baseChar, "");
                return;
            }
            // Fill literal: '0, '1, 'x, 'z -- no base, no size, no signedness
            Advance();
            // Exactly one character after the apostrophe is taken, so "'1" is emitted as "'1" and
            // any following characters start new tokens.
            EmitSpanToken(TokenKind.BasedIntegerLiteral, startLine, startCol);
        }

        /// <summary>
        /// Scan calls this at a digit. A leading run of digits and underscores such as "8" or
        /// "1_000" is then read as a size, an integer part or a whole integer, depending on what
        /// follows.
        /// </summary>
        private void ScanNumber(int startLine, int startCol)
        {
            // 0. Global step idea: four phases
            //  - Consume prefix number
            //  - Check based literal shape
            //  - Scan value part after base letter
            //  - Emit Token kind -> text / numeric / fill

            var sizeDigits = Span(ch => char.IsDigit(ch) || ch == '_');
            _basedLiteralGapConsumed = false;
            // Accepts spaces between the size and the apostrophe. For example, with "8 'hFF", the
            // whitespace is skipped only because an apostrophe and a base letter come next, and
            // the flag makes the emitted text "8'hFF".
            if (Current is '\t' or ' ')
            {
                var skip = SkipSpacesAndTabs(_pos);
                if (skip < _source.Length && _source[skip] == '\''
                    && StartsBaseFormat(skip + 1))
                // Not LRM spec but I thinkk, can passing EDA Playground
                // ** Edge-case
                {
                    while (_pos < skip) Advance();
                    _basedLiteralGapConsumed = true;  // temporary state
                }
            }
            
            // Work when 16 '\''
            if (Current == '\'')
            {
                // Reached for "16'hFF" and also for "16'(" casts; the sized scan decides which one
                // it has.
                ScanSizedBasedLiteral(startLine, startCol, sizeDigits);
                return;
            }
            
            // 1. Real literal first if no apostrophe
            if (Current == '.')
            {
                // Requires a digit right after the dot. "1." is still consumed and emitted as a
                // real literal, but it is reported.
                var hasDigitsAfterDot = _pos + 1 < _source.Length
                                        && char.IsDigit(_source[_pos + 1]);
                Advance();
                if (hasDigitsAfterDot)
                    Span(char.IsDigit);
                else
                    Error(LexerDiagnosticId.MalformedRealLiteral, "A real literal must have at least one digit after the decimal point.", startLine, startCol);
                
                // Handles forms like "1.5e3" or "2.0E-4"; with no exponent letter this does
                // nothing.
                TryConsumeExponent(startLine, startCol);
                var realKind = TokenKind.RealLiteral;
                // SystemVerilog allows a unit right after a real number, so "1.5ns" becomes one
                // TimeLiteral.
                if (_isSystemVerilog && TryConsumeTimeUnit())
                    realKind = TokenKind.TimeLiteral;
                EmitSpanToken(realKind, startLine, startCol);
                return;
            }

            // 2. Exponent 
            if (Current is 'E' or 'e' && HasValidExponentAhead())
            {
                // Only taken when a digit follows the 'e', with an optional sign between. So "1e5"
                // is real, but "1e" is left for the integer path and the adjacency check.
                TryConsumeExponent(startLine, startCol);
                var realKind = TokenKind.RealLiteral;
                if (_isSystemVerilog && TryConsumeTimeUnit())
                    realKind = TokenKind.TimeLiteral;
                EmitSpanToken(realKind, startLine, startCol);
                return;
            }

            // 3. Plain integer / time literal
            var integerKind = TokenKind.IntegerLiteral;
            // For example, in SystemVerilog "10ns" becomes one TimeLiteral; in Verilog it is an
            // integer followed by the identifier "ns".
            if (_isSystemVerilog && TryConsumeTimeUnit())
                integerKind = TokenKind.TimeLiteral;
            EmitSpanToken(integerKind, startLine, startCol);
            // Runs after the integer is emitted, because the check reads the last token's text.
            // Any trailing letters stay unconsumed and become the next token.
            if (integerKind == TokenKind.IntegerLiteral)
                CheckAdjacentIdentifier(startLine, startCol);
        }

        /// <summary>
        /// Called with Current on the apostrophe and sizeDigits holding the text before it, which
        /// may still contain underscores.
        /// </summary>
        private void ScanSizedBasedLiteral(int startLine, int startCol, string sizeDigits)
        {
            // A size followed by "'(" is a cast. Only the size is emitted here, and the apostrophe
            // later becomes an Apostrophe token.
            if (_pos + 1 < _source.Length && _source[_pos + 1] == '(')
            {
                Emit(TokenKind.IntegerLiteral, sizeDigits, startLine, startCol);
                return;
            }
            
            // Looks past spaces and tabs after the apostrophe without consuming them, so the case
            // with no valid base can back out cleanly.
            var checkPos = _pos + 1;
            var gap = 0;

            while (checkPos < _source.Length
                && (_source[checkPos] == ' ' || _source[checkPos] == '\t'))
            {
                checkPos++; gap++;
            }

            // With no base letter, for example "4'q", only "4" is emitted. The apostrophe and "q"
            // are then lexed as separate tokens.
            if (checkPos >= _source.Length || !IsBaseLetterChar(_source[checkPos]))
            {
                Error(LexerDiagnosticId.InvalidBasedNumberSyntax, "A based number literal must have a valid base specifier (b, o, d, h, optionally preceded by s) after the apostrophe.",
                    startLine, startCol);
                Emit(TokenKind.IntegerLiteral, sizeDigits, startLine, startCol); // TO RECOVER BTW
                return;
            }
            // Whitespace between the apostrophe and the base letter is an error, but scanning goes
            // on so the literal is still emitted as one token.
            if (gap > 0)
                Error(LexerDiagnosticId.BasedNumberBaseWhitespace, "White space is not allowed between the apostrophe and the base format character in a based number.", startLine, startCol);

            // Consumes the apostrophe, then the counted gap, then an optional 's', leaving Current
            // on the base letter that the checks above confirmed.
            Advance();
            for (var i = 0; i < gap; i++) Advance();
            if (char.ToLowerInvariant(Current) == 's' && IsBaseLetterCharOnly(PeekAt(1)))
                Advance();

            var baseChar = char.ToLowerInvariant(Current);
            Advance();
            ScanBasedValueAndEmit(startLine, startCol, baseChar, sizeDigits);
        }
        
        // Internal ScanBasedValueAndEmit token
        // ScanBasedValueAndEmit content summary:
        //  - sign/shape check
        //  - gap-aware build (total coherence)
        //  - split warning whitespace & final text
        private void ScanBasedValueAndEmit(int startLine, int startCol, char baseChar, string sizeDigits)
        {
            // whitespaceGap notes only a gap after the base letter, which triggers the warning.
            // The shared flag may already be set by a gap before the apostrophe.
            var whitespaceGap = false;
            // Whitespace is skipped only if a digit legal for this base follows, so "8'h zz" joins
            // into one literal but "8'h ;" does not.
            if (Current is '\t' or ' ')
            {
                var skip = SkipSpacesAndTabs(_pos);
                if (skip < _source.Length && IsLegalFirstDigit(_source[skip], baseChar))
                {
                    while (_pos < skip) Advance();
                    _basedLiteralGapConsumed = true;
                    whitespaceGap = true;
                }
            }

            // For "8'h-1", the text "8'h" is emitted and "-1" is left to be lexed as separate
            // tokens.
            if (Current is '+' or '-')
            {
                Error(LexerDiagnosticId.BasedNumberSignAfterBase, "A plus or minus sign immediately after the base format character is illegal.",
                    startLine, startCol);
                EmitSpanToken(TokenKind.BasedIntegerLiteral, startLine, startCol); // recover
                return;
            }

            // Letters of every kind are taken here, so bad digits such as the 2 in "4'b102" are
            // collected first and then reported by ValidateBaseDigits.
            var value = Span(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '?');
            if (value.Length > 0 && value[0] == '_')
            {
                Error(LexerDiagnosticId.NumberLeadingUnderscore, "An underscore cannot be the first character of a number's value.", startLine, startCol);
            }

            ValidateBaseDigits(value, baseChar, startLine, startCol);
            
            // Underscores are dropped before the zero check, so sizes "0" and "0_0" are both
            // reported, while an empty size from an unsized literal is not.
            var sizeClean = sizeDigits.Replace("_", "");
            if (sizeClean.Length > 0 && sizeClean.TrimStart('0').Length == 0)
                Error(LexerDiagnosticId.NumberZeroSize, "The size portion of a based number must be a nonzero unsigned decimal number.", startLine, startCol);
            
            // For example, with "4'b 1010" the raw text is "4'b 1010", the warning suggests
            // "4'b1010", and the token text is that normalized form.
            if (_basedLiteralGapConsumed)
            {
                _basedLiteralGapConsumed = false;
                var raw = _source[_tokenStartOffset.._pos];
                var normalized = raw.Replace(" ", "").Replace("\t", "");
                if (whitespaceGap)
                    Warning(LexerDiagnosticId.BasedNumberValueWhitespace,
                        $"White space separates the base format from the value digits in '{raw}'; " +
                        $"write '{normalized}' so every tool reads it as one literal.",
                        startLine, startCol);
                Emit(TokenKind.BasedIntegerLiteral, normalized, startLine, startCol);
                return;
            }
            // With no whitespace skipped, the token text is the exact source slice.
            EmitSpanToken(TokenKind.BasedIntegerLiteral, startLine, startCol);
        }
        
        // SKIP SPACE AND TAB
        private int SkipSpacesAndTabs(int i)
        {
            while (i < _source.Length && (_source[i] == ' ' || _source[i] == '\t')) i++;
            // Returns the index of the first character that is neither a space nor a tab, possibly
            // the source length, and does not move _pos.
            return i;
        }

        // START TYPE FORMAT
        private bool StartsBaseFormat(int i) =>
            i < _source.Length && (IsBaseLetterCharOnly(_source[i])
                                   || (char.ToLowerInvariant(_source[i]) == 's'
                                       && i + 1 < _source.Length && IsBaseLetterCharOnly(_source[i + 1])));

        // DIGIT LEGAL
        private static bool IsLegalFirstDigit(char c, char baseChar)
        {
            // x, z and ? are accepted for every base, so "'d x" may join across the gap just like
            // "'h F".
            var lc = char.ToLowerInvariant(c);
            if (lc is 'x' or 'z' || c == '?') return true;
            // Any other base character never joins across whitespace; callers pass only b, o, d or
            // h.
            return baseChar switch
            {
                'b' => c == '0' || c == '1',
                'o' => c >= '0' && c <= '7',
                'd' => char.IsAsciiDigit(c),
                'h' => char.IsAsciiHexDigit(c),
                _ => false
            };
        }

        // SINGLE VALID CHECK for legal digit per radix (base)
        private void ValidateBaseDigits(string value, char baseChar, int line, int col)
        {
            // An empty value, as in "8'h;", raises no digit error here.
            if (value.Length == 0) return;
            // The counters exist for the decimal rule: a single x, z or ? may stand alone, as in
            // "'dx", but "'d1x" or "'dxx" is an error.
            bool invalidSeen = false; int fillCount = 0, decimalDigitCount = 0;
            foreach (var ch in value)
            {
                // Underscores are skipped, so "'b1_0" passes; a leading underscore was already
                // reported by the caller.
                if (ch == '_') continue;
                var fill = char.ToLowerInvariant(ch) is '?' or 'x' or 'z';
                if (fill) fillCount++;

                // A character is legal if it fits the radix or is a fill character. For example,
                // in "'b102" the 2 marks the value invalid.
                var legal = baseChar switch
                {
                    'b' => ch == '0' || ch == '1',
                    'o' => ch >= '0' && ch <= '7',
                    'd' => char.IsDigit(ch),
                    'h' => char.IsAsciiHexDigit(ch),
                    _ => true // impossible to reach here i think.
                } || fill;

                if (!legal) invalidSeen = true;
                if (baseChar == 'd' && !fill && char.IsDigit(ch)) decimalDigitCount++;
            }
            // The decimal fill rule is checked first and returns early, so a value that breaks
            // both rules gets only this one error.
            if (baseChar == 'd' && fillCount > 0 && (decimalDigitCount > 0 || fillCount > 1))
            {
                Error(LexerDiagnosticId.DecimalXzqMisuse, "A decimal number may only contain a single x, z, or ? digit, never mixed with ordinary digits or repeated.", line, col);
                return;
            }
            // At most one illegal-digit error is issued per literal, however many bad characters
            // it has.
            if (invalidSeen)
                Error(LexerDiagnosticId.NumberIllegalDigitForBase, $"The number literal contains a digit that is not legal for base '{baseChar}'.", line, col);
        }

        /// <summary>
        /// Consumes an exponent letter, an optional sign and a run of digits; with no digits, as in
        /// "1.0e+", an error is reported after the letter and sign are already consumed.
        /// </summary>
        private void TryConsumeExponent(int line, int col)
        {
            if (Current is not ('E' or 'e')) return;
            Advance();
            if (Current is '+' or '-') Advance();
            if (Span(char.IsDigit).Length == 0)
                Error(LexerDiagnosticId.MalformedRealLiteral, "A real literal exponent must have at least one digit.", line, col);
        }
        
        // True when the E or e is followed by an optional sign and then a digit.
        private bool HasValidExponentAhead()
        {
            // Starts at the character after the 'e', because Current is that letter.
            var i = _pos + 1;
            if (i < _source.Length && (_source[i] == '+' || _source[i] == '-')) i++;
            return i < _source.Length && char.IsDigit(_source[i]);
        }
        
        // Verilog only reserves a fixed alphabet of time units, so --not looking deep into literal--
        // word consumption can stop strictly at those reserved tokens.
        // BTW, I hear that: 1ps is not timescale - it's time literal.
        private bool TryConsumeTimeUnit()
        {
            // Reads the whole letter run, so "10nsx" is tried as "nsx", fails, and is put back.
            if (!char.IsLetter(Current)) return false;
            // Only _pos and _col are saved and restored; the run holds letters only, which never
            // include a line break.
            var pos = _pos; var col = _col;
            var unit = Span(char.IsLetter);
            if (TimeUnits.Contains(unit)) return true;
            _pos = pos;
            _col = col;
            return false;
        }
        
        // `1step` is accepted in SystemVerilog; any other letters directly after an
        // integer are reported as a bad time unit or a bad identifier.
        private void CheckAdjacentIdentifier(int line, int col)
        {
            // The exception applies only when the integer's text is exactly "1" and the following
            // word is exactly "step". So "12step" and "1steps" are still reported.
            if (_isSystemVerilog && _tokens.Count > 0
                && _tokens[^1].Text == "1" && PeekIsExactWord("step")) return;

            // Only in SystemVerilog, where valid units were already consumed by
            // TryConsumeTimeUnit. For example, "5xs" is reported as a bad time unit.
            if (_isSystemVerilog && IsTimeUnitShapedRunAhead(out var unknownRun))
            {
                Error(LexerDiagnosticId.InvalidTimeLiteralUnit, $"'{unknownRun}' is not a valid time unit; use s, ms, us, ns, ps or fs.", line, col);
                return;
            }
            // For example, "5abc" or "5_x" is reported here; the letters themselves are lexed
            // afterwards as a separate token.
            if (char.IsLetter(Current) || Current == '_' || Current == '$')
                Error(LexerDiagnosticId.InvalidSimpleIdentifier, "A simple identifier must start with a letter or underscore, " +
                                  "not a digit.", line, col);
        }

        /// <summary>
        /// Returns true only for one or two letters ending in 's' that are not a known unit and are
        /// not followed by '_' or a digit, for example "ks" in "5ks"; "5ks_" returns false.
        /// </summary>
        private bool IsTimeUnitShapedRunAhead(out string run)
        {
            run = "";
            if (!char.IsLetter(Current)) return false;
            var scan = _pos;
            while (scan < _source.Length && char.IsLetter(_source[scan])) scan++;
            var length = scan - _pos;
            if (length is < 1 or > 2) return false;
            var word = _source[_pos..scan];
            if (word[^1] != 's') return false;
            if (scan < _source.Length && (_source[scan] == '_' || char.IsDigit(_source[scan])))
                return false;
            if (TimeUnits.Contains(word)) return false;
            run = word;
            return true;
        }
        
        /// <summary>
        /// Checks, without consuming anything, that the identifier-like run at Current is exactly
        /// this word.
        /// </summary>
        private bool PeekIsExactWord(String word)
        {
            var scan = _pos;
            int count = 0;
            while (scan < _source.Length && (char.IsLetterOrDigit(_source[scan]) || _source[scan] == '_'))
            {
                scan++; count++;
                // Stops early once the run is longer than the word, so "steps" fails when looking
                // for "step".
                if (count > word.Length) return false;
            }
            // The length must match exactly before the ordinal comparison, so a shorter run such
            // as "ste" also fails.
            return count == word.Length && string.CompareOrdinal(_source, _pos, word, 0, word.Length) == 0;
        }

        // MULTPLE OPERATORS
        private bool ScanOperatorOrPunct(int startLine, int startCol)
        {
            // Tests are ordered longest first, so "<<<" wins over "<<", which wins over "<".
            // Reordering them would split longer operators into shorter ones; for example "<<="
            // lexes as "<<" then "=".
            var c = Current;
            var c2 = PeekAt(1);
            var c3 = PeekAt(2);
            // <<<
            if (c == '<' && c2 == '<' && c3 == '<') { Advance(); Advance(); Advance(); Emit(TokenKind.ArithShiftLeft, "<<<", startLine, startCol); return true; }
            // >>>
            if (c == '>' && c2 == '>' && c3 == '>') { Advance(); Advance(); Advance(); Emit(TokenKind.ArithShiftRight, ">>>", startLine, startCol); return true; }
            // ===
            if (c == '=' && c2 == '=' && c3 == '=') { Advance(); Advance(); Advance(); Emit(TokenKind.CaseEqual, "===", startLine, startCol); return true; }
            // !==
            if (c == '!' && c2 == '=' && c3 == '=') { Advance(); Advance(); Advance(); Emit(TokenKind.CaseNotEqual, "!==", startLine, startCol); return true; }
            // ==?
            if (_isSystemVerilog && c == '=' && c2 == '=' && c3 == '?') { Advance(); Advance(); Advance(); Emit(TokenKind.WildcardEqual, "==?", startLine, startCol); return true; }
            // !=?
            if (_isSystemVerilog && c == '!' && c2 == '=' && c3 == '?') { Advance(); Advance(); Advance(); Emit(TokenKind.WildcardNotEqual, "!=?", startLine, startCol); return true; }
            // |->
            if (_isSystemVerilog && c == '|' && c2 == '-' && c3 == '>') { Advance(); Advance(); Advance(); Emit(TokenKind.PropertyImpliesOverlapped, "|->", startLine, startCol); return true; }
            // |=>
            if (_isSystemVerilog && c == '|' && c2 == '=' && c3 == '>') { Advance(); Advance(); Advance(); Emit(TokenKind.PropertyImpliesNonOverlapped, "|=>", startLine, startCol); return true; }
            // <=
            if (c == '<' && c2 == '=') { Advance(); Advance(); Emit(TokenKind.LessEqual, "<=", startLine, startCol); return true; }
            // >=
            if (c == '>' && c2 == '=') { Advance(); Advance(); Emit(TokenKind.GreaterEqual, ">=", startLine, startCol); return true; }
            // ==
            if (c == '=' && c2 == '=') { Advance(); Advance(); Emit(TokenKind.Equal, "==", startLine, startCol); return true; }
            // !=
            if (c == '!' && c2 == '=') { Advance(); Advance(); Emit(TokenKind.NotEqual, "!=", startLine, startCol); return true; }
            // &&
            if (c == '&' && c2 == '&') { Advance(); Advance(); Emit(TokenKind.LogicalAnd, "&&", startLine, startCol); return true; }
            // ||
            if (c == '|' && c2 == '|') { Advance(); Advance(); Emit(TokenKind.LogicalOr, "||", startLine, startCol); return true; }
            // <<
            if (c == '<' && c2 == '<') { Advance(); Advance(); Emit(TokenKind.ShiftLeft, "<<", startLine, startCol); return true; }
            // >>
            if (c == '>' && c2 == '>') { Advance(); Advance(); Emit(TokenKind.ShiftRight, ">>", startLine, startCol); return true; }
            // ~&
            if (c == '~' && c2 == '&') { Advance(); Advance(); Emit(TokenKind.TildeAnd, "~&", startLine, startCol); return true; }
            // ~|
            if (c == '~' && c2 == '|') { Advance(); Advance(); Emit(TokenKind.TildeOr, "~|", startLine, startCol); return true; }
            // ~^
            if (c == '~' && c2 == '^') { Advance(); Advance(); Emit(TokenKind.TildeXor, "~^", startLine, startCol); return true; }
            // ^~
            if (c == '^' && c2 == '~') { Advance(); Advance(); Emit(TokenKind.TildeXor, "^~", startLine, startCol); return true; }
            // ::
            if (c == ':' && c2 == ':') { Advance(); Advance(); Emit(TokenKind.ColonColon, "::", startLine, startCol); return true; }
            // :=
            if (_isSystemVerilog && c == ':' && c2 == '=') { Advance(); Advance(); Emit(TokenKind.ColonAssign, ":=", startLine, startCol); return true; }
            // :/ (not when it starts :// or :/*)
            if (_isSystemVerilog && c == ':' && c2 == '/' && c3 != '/' && c3 != '*') { Advance(); Advance(); Emit(TokenKind.ColonSlash, ":/", startLine, startCol); return true; }
            // **
            if (c == '*' && c2 == '*') { Advance(); Advance(); Emit(TokenKind.Power, "**", startLine, startCol); return true; } 
            // ->
            if (c == '-' && c2 == '>') { Advance(); Advance(); Emit(TokenKind.Arrow, "->", startLine, startCol); return true; }
            // +:
            if (c == '+' && c2 == ':') { Advance(); Advance(); Emit(TokenKind.PlusColon, "+:", startLine, startCol); return true; }
            // -:
            if (c == '-' && c2 == ':') { Advance(); Advance(); Emit(TokenKind.MinusColon, "-:", startLine, startCol); return true; }
            // ##
            if (_isSystemVerilog && c == '#' && c2 == '#') { Advance(); Advance(); Emit(TokenKind.CycleDelay, "##", startLine, startCol); return true; }

            // Single-character tokens come last, after every multi-character form that starts with
            // the same character.
            switch (c)
            {
                case '+': Advance(); Emit(TokenKind.Plus, "+", startLine, startCol); return true;
                case '-': Advance(); Emit(TokenKind.Minus, "-", startLine, startCol); return true;
                case '*': Advance(); Emit(TokenKind.Star, "*", startLine, startCol); return true;
                case '/': Advance(); Emit(TokenKind.Slash, "/", startLine, startCol); return true;
                case '%': Advance(); Emit(TokenKind.Percent, "%", startLine, startCol); return true;
                case '~': Advance(); Emit(TokenKind.Tilde, "~", startLine, startCol); return true;
                case '!': Advance(); Emit(TokenKind.Bang, "!", startLine, startCol); return true;
                case '&': Advance(); Emit(TokenKind.Ampersand, "&", startLine, startCol); return true;
                case '|': Advance(); Emit(TokenKind.Pipe, "|", startLine, startCol); return true;
                case '^': Advance(); Emit(TokenKind.Caret, "^", startLine, startCol); return true;
                case '?': Advance(); Emit(TokenKind.Question, "?", startLine, startCol); return true;
                case '=': Advance(); Emit(TokenKind.Assign, "=", startLine, startCol); return true;
                case '<': Advance(); Emit(TokenKind.LessThan, "<", startLine, startCol); return true;
                case '>': Advance(); Emit(TokenKind.GreaterThan, ">", startLine, startCol); return true;
                case '(': Advance(); Emit(TokenKind.LParen, "(", startLine, startCol); return true;
                case ')': Advance(); Emit(TokenKind.RParen, ")", startLine, startCol); return true;
                case '[': Advance(); Emit(TokenKind.LBracket, "[", startLine, startCol); return true;
                case ']': Advance(); Emit(TokenKind.RBracket, "]", startLine, startCol); return true;
                case '{': Advance(); Emit(TokenKind.LBrace, "{", startLine, startCol); return true;
                case '}': Advance(); Emit(TokenKind.RBrace, "}", startLine, startCol); return true;
                case ',': Advance(); Emit(TokenKind.Comma, ",", startLine, startCol); return true;
                case ';': Advance(); Emit(TokenKind.Semicolon, ";", startLine, startCol); return true;
                case ':': Advance(); Emit(TokenKind.Colon, ":", startLine, startCol); return true;
                case '.': Advance(); Emit(TokenKind.Dot, ".", startLine, startCol); return true;
                case '#': Advance(); Emit(TokenKind.Hash, "#", startLine, startCol); return true;
                case '@': Advance(); Emit(TokenKind.At, "@", startLine, startCol); return true;
                // A bare apostrophe reaches here only when the next character does not start an
                // unsized number, as in "'{".
                case '\'': Advance(); Emit(TokenKind.Apostrophe, "'", startLine, startCol); return true;
                // False tells Scan to emit an InvalidCharacter token and report it.
                default: return false;
            }
        }
        /// <summary>
        /// Characters below a space are shown as \x with two hex digits, so character 1 appears as
        /// "\x01" in the message.
        /// </summary>
        private static string Escape(char c) => c >= ' ' ? c.ToString() : $"\\x{(int)c:X2}";
    }
}
