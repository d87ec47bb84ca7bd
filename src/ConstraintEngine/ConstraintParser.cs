/*
 * Turns constraint text into a list of top-level commands and their parse diagnostics, without
 * evaluating anything. Parse drives a Cursor over the text. Between commands it skips blank lines,
 * stray semicolons and comments, and it hands each command start to ParseCommand. ParseCommand
 * collects raw words (braced, quoted, bracketed or bare), calls itself for each bracket, and then
 * pairs each value-taking option with the word after it. The Cursor is the only shared state:
 * every word reader moves it and keeps its line and column in step, so spans are taken at the
 * cursor's current position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalnoLor.ConstraintEngine;

/// <summary>
/// Parses a Tcl constraint file (XDC or SDC) into commands and arguments, keeping each
/// argument's verbatim text and span. Commands end at a newline or <c>;</c> outside braces,
/// brackets and quotes; <c>#</c> starts a comment where a command may start; <c>[...]</c>
/// becomes a nested command. Nothing is evaluated.
/// </summary>
internal static class ConstraintParser
{
    // Options that stand alone; every other option takes the next word as its value.
    private static readonly HashSet<string> FlagOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "-add", "-hierarchical", "-regexp", "-nocase", "-quiet", "-verbose", "-max", "-min",
        "-rise", "-fall", "-clock_fall", "-add_delay", "-network_latency_included",
        "-source_latency_included", "-asynchronous", "-logically_exclusive", "-physically_exclusive",
    };

    public static ConstraintDocument Parse(string filePath, string text, ConstraintDialect dialect)
    {
        // A null text parses as empty, which gives a document with no commands and no diagnostics.
        var cursor = new Cursor(text ?? "");
        var commands = new List<ConstraintCommand>();
        var diagnostics = new List<ConstraintParseDiagnostic>();

        while (!cursor.AtEnd)
        {
            // Newlines are skipped here because ParseCommand stops in front of the newline or ';'
            // that ends a command and leaves it for this loop.
            cursor.SkipBlanks(stopAtNewline: false);
            if (cursor.AtEnd) break;
            if (cursor.Current == ';') { cursor.Advance(); continue; }
            // '#' starts a comment only here, at a command start; inside a command it is read as
            // part of a bare word.
            if (cursor.Current == '#')
            {
                cursor.SkipComment();
                continue;
            }

            ConstraintCommand? command = ParseCommand(cursor, diagnostics, nested: false);
            if (command is not null) commands.Add(command);
        }

        return new ConstraintDocument(filePath, dialect, commands, diagnostics);
    }

    private static ConstraintCommand? ParseCommand(Cursor cursor, List<ConstraintParseDiagnostic> diagnostics, bool nested)
    {
        int start = cursor.Position;
        // SpanFrom takes the line and column from the cursor, so it has to run before anything is
        // consumed; the length is filled in at the end.
        ConstraintSpan startSpan = cursor.SpanFrom(start);
        var words = new List<(string Text, string Value, ConstraintArgumentKind Kind, ConstraintSpan Span, ConstraintCommand? Nested)>();
        bool malformed = false;

        while (true)
        {
            // A newline ends the command, but a backslash-newline continuation counts as a blank,
            // so one command can span several lines.
            cursor.SkipBlanks(stopAtNewline: true);
            if (cursor.AtEnd) break;
            char c = cursor.Current;
            if (c is '\n' or ';') break;
            if (nested && c == ']') break;

            int wordStart = cursor.Position;
            ConstraintSpan wordSpan = cursor.SpanFrom(wordStart);
            if (c == '{')
            {
                bool closed = cursor.SkipBalanced('{', '}');
                string wordText = cursor.Text[wordStart..cursor.Position];
                // An unclosed brace makes SkipBalanced run to the end of the text, so the word and
                // its diagnostic span reach the end of the file.
                if (!closed) { malformed = true; diagnostics.Add(new("CSTR0001", "Missing closing brace '}'.", wordSpan with { Length = wordText.Length })); }
                // Text keeps the delimiters and Value holds the content: "{a b}" gives text "{a
                // b}" and value "a b". When the brace is unclosed, only the opening brace is
                // dropped.
                words.Add((wordText, closed ? wordText[1..^1] : wordText[1..], ConstraintArgumentKind.Braced, wordSpan with { Length = wordText.Length }, null));
            }
            else if (c == '"')
            {
                bool closed = cursor.SkipQuoted();
                string wordText = cursor.Text[wordStart..cursor.Position];
                if (!closed) { malformed = true; diagnostics.Add(new("CSTR0003", "Missing closing quote '\"'.", wordSpan with { Length = wordText.Length })); }
                words.Add((wordText, closed ? wordText[1..^1] : wordText[1..], ConstraintArgumentKind.QuotedString, wordSpan with { Length = wordText.Length }, null));
            }
            else if (c == '[')
            {
                cursor.Advance();
                // Blanks after '[' include newlines, so the inner command may start on the next
                // line; in nested mode it then stops at ']', a newline or ';'.
                cursor.SkipBlanks(stopAtNewline: false);
                // An empty "[ ]" yields a null inner command.
                ConstraintCommand? inner = ParseCommand(cursor, diagnostics, nested: true);
                // If the inner command stopped at a newline, ';' or the end, the bracket is
                // unclosed. The outer loop then ends this command at the same newline or ';'.
                bool closed = !cursor.AtEnd && cursor.Current == ']';
                if (closed) cursor.Advance();
                string wordText = cursor.Text[wordStart..cursor.Position];
                if (!closed) { malformed = true; diagnostics.Add(new("CSTR0002", "Missing closing bracket ']'.", wordSpan with { Length = wordText.Length })); }
                words.Add((wordText, closed ? wordText[1..^1] : wordText[1..], ConstraintArgumentKind.NestedCommand, wordSpan with { Length = wordText.Length }, inner));
            }
            else
            {
                cursor.SkipBareWord();
                // A character that SkipBareWord will not take, such as a stray ']' outside
                // brackets, would consume nothing. Stepping over it keeps this loop from spinning
                // and makes it a one-character word.
                if (cursor.Position == wordStart) cursor.Advance();
                string wordText = cursor.Text[wordStart..cursor.Position];
                words.Add((wordText, wordText, KindOfBare(wordText), wordSpan with { Length = wordText.Length }, null));
            }
        }

        if (words.Count == 0) return null;

        // The command name is the first word's verbatim text, with its delimiters if it was braced
        // or quoted.
        string name = words[0].Text;
        var arguments = new List<ConstraintArgument>(words.Count - 1);
        for (int i = 1; i < words.Count; i++)
        {
            var w = words[i];
            if (w.Kind == ConstraintArgumentKind.Option)
            {
                arguments.Add(new ConstraintArgument(w.Kind, w.Text, w.Value, w.Span, w.Text));
                // For "create_clock -period 10 -name sys [get_ports clk]", "-period" owns "10",
                // "-name" owns "sys", and the bracketed argument has an empty owner. A flag such
                // as "-add", or an option followed by another option or by nothing, takes no
                // value.
                if (!FlagOptions.Contains(w.Text) && i + 1 < words.Count && words[i + 1].Kind != ConstraintArgumentKind.Option)
                {
                    var v = words[++i];
                    arguments.Add(new ConstraintArgument(ConstraintArgumentKind.OptionValue, v.Text, v.Value, v.Span, w.Text, v.Nested));
                }
                continue;
            }

            arguments.Add(new ConstraintArgument(w.Kind, w.Text, w.Value, w.Span, "", w.Nested));
            // A nested argument that is itself malformed marks this command malformed too.
            if (w.Nested is { IsMalformed: true }) malformed = true;
        }

        // The span ends where the cursor stopped, so the ending newline, ';' or ']' is not part of
        // the command's text.
        ConstraintSpan span = startSpan with { Length = cursor.Position - start };
        return new ConstraintCommand(name, KindOf(name), arguments, span, cursor.Text[start..cursor.Position], malformed);
    }

    private static ConstraintArgumentKind KindOfBare(string word)
    {
        // An option needs a letter or '_' after the dash, so "-5" falls through to Number and a
        // lone "-" ends up as a Word.
        if (word.Length > 1 && word[0] == '-' && (char.IsLetter(word[1]) || word[1] == '_'))
            return ConstraintArgumentKind.Option;
        // The invariant culture makes "2.5" and "1e3" parse as numbers whatever the user's locale.
        if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return ConstraintArgumentKind.Number;
        return ConstraintArgumentKind.Word;
    }

    /// <summary>
    /// Names are compared case-sensitively; any other name, a braced one included, gets Unknown.
    /// </summary>
    private static ConstraintCommandKind KindOf(string name) => name switch
    {
        "get_ports" => ConstraintCommandKind.GetPorts,
        "get_clocks" => ConstraintCommandKind.GetClocks,
        "set_property" => ConstraintCommandKind.SetProperty,
        "create_clock" => ConstraintCommandKind.CreateClock,
        "set_input_delay" => ConstraintCommandKind.SetInputDelay,
        "set_output_delay" => ConstraintCommandKind.SetOutputDelay,
        _ => ConstraintCommandKind.Unknown,
    };

    /// <summary>Reads the text, tracking line and column.</summary>
    private sealed class Cursor(string text)
    {
        /// <summary>
        /// Line and column are 1-based, and the column counts chars. Only Advance moves them, which
        /// is why Position has a private setter.
        /// </summary>
        private int _line = 1;
        private int _column = 1;

        public string Text { get; } = text;
        public int Position { get; private set; }
        public bool AtEnd => Position >= Text.Length;
        public char Current => Text[Position];

        /// <summary>
        /// The line and column are the cursor's current ones, so offset must equal Position;
        /// callers set the length with `with`.
        /// </summary>
        public ConstraintSpan SpanFrom(int offset) => new(offset, 0, _line, _column);

        /// <summary>
        /// Must not be called at the end, since Text[Position] would throw.
        /// </summary>
        public void Advance()
        {
            if (Text[Position] == '\n') { _line++; _column = 1; }
            else _column++;
            Position++;
        }

        /// <summary>Skips spaces, tabs, carriage returns and backslash-newline continuations.</summary>
        public void SkipBlanks(bool stopAtNewline)
        {
            while (!AtEnd)
            {
                char c = Current;
                if (c is ' ' or '\t' or '\r' || (!stopAtNewline && c == '\n')) Advance();
                else if (c == '\\' && Position + 1 < Text.Length && Text[Position + 1] is '\n' or '\r') { Advance(); Advance(); if (!AtEnd && Text[Position - 1] == '\r' && Current == '\n') Advance(); }
                else break;
            }
        }

        public void SkipComment()
        {
            while (!AtEnd && Current != '\n')
            {
                // A backslash before a line break carries the comment onto the next line, and the
                // Advance below then consumes the break. The newline that finally ends the comment
                // is left unconsumed.
                if (Current == '\\' && Position + 1 < Text.Length && Text[Position + 1] == '\n') Advance();
                else if (Current == '\\' && Position + 2 < Text.Length && Text[Position + 1] == '\r' && Text[Position + 2] == '\n') { Advance(); Advance(); }
                Advance();
            }
        }

        public bool SkipBalanced(char open, char close)
        {
            // This is called on the open char, so depth starts at 1: "{a {b} c}" goes 1, 2, 1, 0
            // and returns just after the last '}'.
            int depth = 0;
            while (!AtEnd)
            {
                char c = Current;
                // A backslash and the char after it are skipped as a pair, so "\}" neither closes
                // nor counts; quotes and brackets inside braces get no special treatment.
                if (c == '\\' && Position + 1 < Text.Length) { Advance(); Advance(); continue; }
                Advance();
                if (c == open) depth++;
                else if (c == close && --depth == 0) return true;
            }

            // Reaching the end of the text returns false with the cursor at the end.
            return false;
        }

        public bool SkipQuoted()
        {
            // This steps over the opening quote; brackets inside quotes are not read as nested
            // commands.
            Advance();
            while (!AtEnd)
            {
                char c = Current;
                if (c == '\\' && Position + 1 < Text.Length) { Advance(); Advance(); continue; }
                Advance();
                if (c == '"') return true;
            }

            return false;
        }

        /// <summary>A bare word runs to whitespace, ';' or an unmatched ']'; brackets inside it (<c>led[0]</c>) stay part of it.</summary>
        public void SkipBareWord()
        {
            // Depth counts the brackets opened inside the word, so only an unmatched ']' ends it.
            // That is how a nested command's closing ']' is left for ParseCommand.
            int depth = 0;
            while (!AtEnd)
            {
                char c = Current;
                if (c is ' ' or '\t' or '\r' or '\n' or ';') break;
                if (c == '[') depth++;
                else if (c == ']')
                {
                    if (depth == 0) break;
                    depth--;
                }

                Advance();
            }
        }
    }
}
