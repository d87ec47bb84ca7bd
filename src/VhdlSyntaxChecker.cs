using System;
using System.Collections.Generic;
using System.Text;
using TalnoLor.HdlEngine.Diagnostics;

namespace TalnoLor;

/// <summary>
/// Pragmatic VHDL-2008 structural checks: unmatched construct frames, unclosed string
/// literals and unbalanced parentheses. This is deliberately scoped down - it catches
/// real structural mistakes without trying to be a full parser, and it never flags a
/// token it cannot account for (it simply stops tracking a construct rather than risk a
/// false positive on legal code).
/// </summary>
internal static class VhdlSyntaxChecker
{
    /// <summary>
    /// Caps the lookahead in IsSubprogramBody and IsCaseGenerate at 500 tokens per keyword. A
    /// header longer than that is treated as neither a body nor a case-generate.
    /// </summary>
    private const int ScanLimit = 500;
    private static readonly HashSet<string> EndKeywords = new(StringComparer.Ordinal)
    {
        "entity", "architecture", "process", "case", "loop", "if", "generate", "block",
        "component", "record", "function", "procedure", "package", "body",
        "units", "protected", "for", "postponed", "configuration", "context",
    };

    public static List<HdlSyntaxError> Check(string filePath, string text)
    {
        var errors = new List<HdlSyntaxError>();
        // Empty or whitespace-only text yields an empty list, not a diagnostic.
        if (string.IsNullOrWhiteSpace(text)) return errors;

        // Splits on '\n' only. A trailing '\r' from CRLF text stays in each line, but no check
        // reacts to it. Reported line numbers are index + 1.
        var raw = text.Split('\n');
        // All three checks read the cleaned lines, so a quote, parenthesis or semicolon inside a
        // comment or string is never counted.
        var clean = BuildCleanLines(raw);
        CheckUnclosedStrings(filePath, clean, errors);
        CheckKeywordBalance(filePath, clean, errors);
        CheckParenBalance(filePath, clean, errors);
        return errors;
    }

    /// <summary>Per line, blank comments (<c>--</c>) and string contents so tokenizing
    /// sees only real code and can account for every close bracket it emits.</summary>
    private static string[] BuildCleanLines(string[] raw)
    {
        var clean = new string[raw.Length];
        for (int li = 0; li < raw.Length; li++)
        {
            string line = raw[li];
            var sb = new StringBuilder(line.Length);
            int i = 0;
            while (i < line.Length)
            {
                // The rest of the line becomes spaces rather than being cut off, so columns
                // reported later still match the raw text.
                if (i + 1 < line.Length && line[i] == '-' && line[i + 1] == '-')
                {
                    for (; i < line.Length; i++) sb.Append(' ');
                    break;
                }
                // A closed string keeps both quotes with spaces between them. An unterminated one
                // keeps only its opening quote, which the odd-count check then catches.
                if (line[i] == '\"')
                {
                    sb.Append('"'); i++;
                    while (i < line.Length && line[i] != '"') { sb.Append(' '); i++; }
                    if (i < line.Length) { sb.Append('"'); i++; }
                    continue;
                }
                sb.Append(line[i]); i++;
            }
            clean[li] = sb.ToString();
        }
        return clean;
    }

    /// <summary>A line with an odd number of quote characters after cleaning holds a
    /// string literal that never closes.</summary>
    private static void CheckUnclosedStrings(string fp, string[] clean, List<HdlSyntaxError> errors)
    {
        for (int li = 0; li < clean.Length; li++)
        {
            int quotes = 0;
            string s = clean[li];
            for (int i = 0; i < s.Length; i++)
                if (s[i] == '"') quotes++;
            // Example: `x <= "ab;` cleans to `x <= "   `, which has one quote, so the line is
            // reported.
            if (quotes % 2 != 0)
                errors.Add(HdlDiagnosticFactory.Vhdl(fp, li + 1, 0, "VHDL0001", "Unclosed string literal."));
        }
    }

    /// <summary>Identifier/keyword tokens plus semicolons that sit at paren depth zero
    /// (a ";" inside parentheses is just a local-declaration terminator in VHDL and
    /// would otherwise be mistaken for the end of a construct).</summary>
    private static List<(string Text, int Line)> Tokenize(string[] cleanLines)
    {
        var tokens = new List<(string, int)>();
        int parenDepth = 0;
        for (int li = 0; li < cleanLines.Length; li++)
        {
            string s = cleanLines[li]; int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                // Depth never drops below zero. A stray ')' therefore cannot hide later top-level
                // semicolons; CheckParenBalance reports such a ')' itself.
                if (c == '(') { parenDepth++; i++; continue; }
                if (c == ')') { if (parenDepth > 0) parenDepth--; i++; continue; }
                if (c == ';')
                {
                    if (parenDepth == 0) tokens.Add((";", li + 1));
                    i++; continue;
                }
                if (!char.IsLetter(c) && c != '_') { i++; continue; }
                int s0 = i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                // Tokens are lowercased so `END Entity` matches the keyword cases. Names are then
                // compared ordinally in their lowered form.
                tokens.Add((s[s0..i].ToLowerInvariant(), li + 1));
            }
        }
        return tokens;
    }

    /// <summary>
    /// Name is null for process, case and loop frames.
    /// </summary>
    private readonly record struct Frame(FrameKind Kind, string? Name, int Line);

    private enum FrameKind
    {
        Entity,
        Architecture,
        Process,
        Case,
        Loop,
        Subprogram,
    }

    /// <summary>
    /// Only these kinds may be closed by `end;` or `end &lt;name&gt;`. Process, case and loop
    /// frames close only through their own keyword.
    /// </summary>
    private static bool AllowsShortenedEnd(FrameKind kind)
        => kind is FrameKind.Entity or FrameKind.Architecture or FrameKind.Subprogram;

    /// <summary>Walks tokens with a stack of open construct frames. A shortened
    /// <c>end;</c> closes the innermost frame when that frame is an
    /// entity/architecture/subprogram, and <c>end &lt;name&gt;</c> where
    /// <c>&lt;name&gt;</c> is not a construct keyword closes the nearest such frame
    /// carrying that name; anything else is left alone to avoid false positives.</summary>
    private static void CheckKeywordBalance(string fp, string[] clean, List<HdlSyntaxError> errors)
    {
        var tokens = Tokenize(clean);

        // Positions outside the token list read as "", so look-behind and look-ahead at either
        // edge simply fail to match.
        string At(int k) => k >= 0 && k < tokens.Count ? tokens[k].Text : "";

        var stack = new List<Frame>();

        for (int i = 0; i < tokens.Count; i++)
        {
            string tk = tokens[i].Text;
            int line = tokens[i].Line;
            string prev = At(i - 1);
            string prev2 = At(i - 2);
            string next = At(i + 1);
            string next2 = At(i + 2);

            switch (tk)
            {
                case "entity":
                    // `entity cpu is` opens a frame named "cpu". An instantiation such as `entity
                    // work.cpu port map` has no "is" two tokens ahead, so it opens nothing.
                    if (prev == "end")
                        Close(stack, FrameKind.Entity, fp, line, errors);
                    else if (next2 == "is")
                        stack.Add(new Frame { Kind = FrameKind.Entity, Name = next, Line = line });
                    break;

                case "architecture":
                    if (prev == "end")
                        Close(stack, FrameKind.Architecture, fp, line, errors);
                    else if (next2 == "of")
                        stack.Add(new Frame { Kind = FrameKind.Architecture, Name = next, Line = line });
                    break;

                case "process":
                    // Also catches the `end postponed process;` form.
                    if (prev == "end" || (prev == "postponed" && prev2 == "end"))
                    {
                        Close(stack, FrameKind.Process, fp, line, errors);
                        break;
                    }
                    stack.Add(new Frame { Kind = FrameKind.Process, Line = line });
                    break;

                case "case":
                    if (prev == "end")
                    {
                        Close(stack, FrameKind.Case, fp, line, errors);
                        break;
                    }
                    // A case-generate opens no frame; its closing `end generate` is not tracked
                    // either.
                    if (IsCaseGenerate(tokens, i)) break;
                    stack.Add(new Frame { Kind = FrameKind.Case, Line = line });
                    break;

                case "loop":
                    // `for`/`while` are not tracked themselves, so each non-end `loop` opens
                    // exactly one frame.
                    if (prev == "end")
                        Close(stack, FrameKind.Loop, fp, line, errors);
                    else
                        stack.Add(new Frame { Kind = FrameKind.Loop, Line = line });
                    break;

                case "function":
                case "procedure":
                    if (prev == "end")
                    {
                        // An unmatched `end function`/`end procedure` is silently ignored.
                        // Subprogram frames are never reported as unclosed either.
                        RemoveNearest(stack, FrameKind.Subprogram);
                        break;
                    }
                    if (IsSubprogramBody(tokens, i))
                        stack.Add(new Frame { Kind = FrameKind.Subprogram, Name = next, Line = line });
                    break;

                case "end":
                    // `end;` is ignored when the innermost frame is a process, case or loop.
                    if (next == ";")
                    {
                        if (stack.Count > 0 && AllowsShortenedEnd(stack[^1].Kind)) stack.RemoveAt(stack.Count - 1);
                    }
                    else if (next.Length > 0 && !EndKeywords.Contains(next))
                        RemoveNearestNamed(stack, next);
                    break;
            }
        }

        // Each kind is reported at most once, at the line of its innermost open frame. Subprogram
        // frames are never reported.
        ReportNotClosed(stack, FrameKind.Entity, fp, errors);
        ReportNotClosed(stack, FrameKind.Architecture, fp, errors);
        ReportNotClosed(stack, FrameKind.Process, fp, errors);
        ReportNotClosed(stack, FrameKind.Case, fp, errors);
        ReportNotClosed(stack, FrameKind.Loop, fp, errors);
    }

    /// <summary>A <c>function</c>/<c>procedure</c> keyword starts a real body only when
    /// an <c>is</c> follows before any <c>;</c>, <c>end</c> or <c>begin</c>, and that
    /// <c>is</c> is not followed by <c>new</c> (a subprogram instantiation). A keyword
    /// directly followed by <c>is</c>, and a body-less header, never open a frame. The
    /// scan looks no further than <see cref="ScanLimit"/> tokens.</summary>
    private static bool IsSubprogramBody(List<(string Text, int Line)> tokens, int i)
    {
        if (i + 1 < tokens.Count && tokens[i + 1].Text == "is") return false;
        for (int j = i + 1; j < Math.Min(tokens.Count, i + ScanLimit); j++)
        {
            string t = tokens[j].Text;
            if (t is ";" or "end" or "begin") return false;
            // `is new` marks an instantiation. An `is` that is the last token counts as a body.
            if (t == "is") return j + 1 >= tokens.Count || tokens[j + 1].Text != "new";
        }
        return false;
    }

    /// <summary>True when a <c>case</c> reaches <c>generate</c> before any <c>is</c>,
    /// <c>;</c>, <c>end</c> or <c>begin</c> (within <see cref="ScanLimit"/> tokens); such
    /// a case-generate is not tracked as a case-statement frame.</summary>
    private static bool IsCaseGenerate(List<(string Text, int Line)> tokens, int i)
    {
        for (int j = i + 1; j < Math.Min(tokens.Count, i + ScanLimit); j++)
        {
            string t = tokens[j].Text;
            if (t is "is" or ";" or "end" or "begin") return false;
            if (t == "generate") return true;
        }
        return false;
    }

    private static bool RemoveNearest(List<Frame> frames, FrameKind kind)
    {
        for (int i = frames.Count - 1; i >= 0; i--)
            if (frames[i].Kind == kind) { frames.RemoveAt(i); return true; }
        return false;
    }

    private static void RemoveNearestNamed(List<Frame> frames, string name)
    {
        for (int i = frames.Count - 1; i >= 0; i--)
        {
            // Frames of other kinds in between are passed over and stay open. For example, `end
            // rtl;` inside an open process removes the architecture and leaves the process.
            if (!AllowsShortenedEnd(frames[i].Kind)) continue;
            if (string.Equals(frames[i].Name, name, StringComparison.Ordinal)) { frames.RemoveAt(i); return; }
        }
    }

    private static void Close(List<Frame> frames, FrameKind kind, string fp, int line, List<HdlSyntaxError> errors)
    {
        if (RemoveNearest(frames, kind)) return;
        switch (kind)
        {
            case FrameKind.Entity:       errors.Add(HdlDiagnosticFactory.Vhdl(fp, line, 0, "VHDL0002", "'end entity' without a matching 'entity'.")); break;
            case FrameKind.Architecture: errors.Add(HdlDiagnosticFactory.Vhdl(fp, line, 0, "VHDL0003", "'end architecture' without a matching 'architecture'.")); break;
            case FrameKind.Process:      errors.Add(HdlDiagnosticFactory.Vhdl(fp, line, 0, "VHDL0004", "'end process' without a matching 'process'.")); break;
            case FrameKind.Case:         errors.Add(HdlDiagnosticFactory.Vhdl(fp, line, 0, "VHDL0005", "'end case' without a matching 'case'.")); break;
            case FrameKind.Loop:         errors.Add(HdlDiagnosticFactory.Vhdl(fp, line, 0, "VHDL0006", "'end loop' without a matching 'loop'.")); break;
        }
    }

    private static void ReportNotClosed(List<Frame> frames, FrameKind kind, string fp, List<HdlSyntaxError> errors)
    {
        int line = 0;
        for (int i = frames.Count - 1; i >= 0; i--)
            if (frames[i].Kind == kind) { line = frames[i].Line; break; }
        // Lines are 1-based, so 0 means no open frame of this kind remains.
        if (line == 0) return;

        switch (kind)
        {
            case FrameKind.Entity:       errors.Add(HdlDiagnosticFactory.Vhdl(fp, line, 0, "VHDL0007", "'entity' is not closed with 'end entity'.")); break;
            case FrameKind.Architecture: errors.Add(HdlDiagnosticFactory.Vhdl(fp, line, 0, "VHDL0008", "'architecture' is not closed with 'end architecture'.")); break;
            case FrameKind.Process:      errors.Add(HdlDiagnosticFactory.Vhdl(fp, line, 0, "VHDL0009", "'process' is not closed with 'end process'.")); break;
            case FrameKind.Case:         errors.Add(HdlDiagnosticFactory.Vhdl(fp, line, 0, "VHDL0010", "'case' is not closed with 'end case'.")); break;
            case FrameKind.Loop:         errors.Add(HdlDiagnosticFactory.Vhdl(fp, line, 0, "VHDL0011", "'loop' is not closed with 'end loop'.")); break;
        }
    }

    private static void CheckParenBalance(string fp, string[] clean, List<HdlSyntaxError> errors)
    {
        // This count is independent of the tokenizer's depth. Positions are 1-based line and
        // column of the cleaned text, which keeps raw columns.
        var paren = new Stack<(int line, int col)>();
        for (int li = 0; li < clean.Length; li++)
        {
            string s = clean[li]; int l = li + 1;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '(') paren.Push((l, i + 1));
                else if (s[i] == ')')
                {
                    if (paren.Count > 0) paren.Pop();
                    else errors.Add(HdlDiagnosticFactory.Vhdl(fp, l, i + 1, "VHDL0012", "Unmatched ')'."));
                }
            }
        }
        // Leftover '(' are reported in pop order, latest opened first.
        while (paren.Count > 0)
        {
            var (l, c) = paren.Pop();
            errors.Add(HdlDiagnosticFactory.Vhdl(fp, l, c, "VHDL0013", "Unmatched '(' - missing closing ')'."));
        }
    }
}
