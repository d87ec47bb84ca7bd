using System;
using System.Collections.Generic;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.Refactoring {
  /// <summary>
  /// A per-site index over one file's tokens, built once.
  /// <para>
  /// <see cref="HdlAnalysisService.Tokenize"/> returns every token including trivia; identifiers
  /// are indexed by line, so a site is a dictionary probe plus a short comparison.
  /// </para>
  /// </summary>
  internal sealed class RenameTokenMap {
    public IReadOnlyList<Token> Tokens { get; }
    public string Text { get; }

    /// <summary>Identifiers keyed by their line.</summary>
    readonly Dictionary<int, List<Token>> _identifiersByLine = new Dictionary<int, List<Token>>();
    readonly List<Token> _identifiers = new List<Token>();

    public RenameTokenMap(string text, bool isSystemVerilog) {
      Text = text;
      // Tokens keeps trivia, so index walks below must skip it themselves.
      Tokens = HdlAnalysisService.Tokenize(text, isSystemVerilog).Tokens;
      foreach (Token token in Tokens) {
        if (token.Kind is TokenKind.Identifier or TokenKind.EscapedIdentifier) {
          _identifiers.Add(token);
          if (!_identifiersByLine.TryGetValue(token.Line, out List<Token>? bucket))
            _identifiersByLine[token.Line] = bucket = new List<Token>();
          bucket.Add(token);
        }
      }
    }

    /// <summary>Every identifier in reading order.</summary>
    public IReadOnlyList<Token> Identifiers => _identifiers;

    public IReadOnlyList<Token> IdentifiersOnLine(int line) =>
      _identifiersByLine.TryGetValue(line, out List<Token>? bucket) ? bucket : Array.Empty<Token>();

    /// <summary>
    /// The location guard, generalised to escaped identifiers: a simple site is the bare spelling
    /// or its escaped form.
    /// </summary>
    public static bool Spells(in Token token, string name) =>
      string.Equals(token.Text, name, StringComparison.Ordinal)
      || (token.Kind == TokenKind.EscapedIdentifier
          && string.Equals(token.Text, "\\" + name, StringComparison.Ordinal));

    /// <summary>
    /// Locate the token for <paramref name="name"/> at an absolute 1-based coordinate. Column
    /// first (a declaration and its external-use site may share a line); falls back to "the one
    /// matching token on that line", which is exact for single-token sites.
    /// </summary>
    public Token? Locate(int line, int column, string name) {
      var onLine = IdentifiersOnLine(line);
      // A column of zero or less means the column is unknown. When the column is given but nothing
      // spelled right sits there, the line-wide fallback still runs.
      if (column > 0) {
        foreach (var token in onLine)
          if (token.Column == column && Spells(token, name)) return token;
      }
      Token? found = null;
      int matches = 0;
      foreach (var token in onLine)
        if (Spells(token, name)) { matches++; found = token; }
      // Two matching spellings on one line make the site ambiguous, so the result is null rather
      // than a guess.
      return matches == 1 ? found : null;
    }

    /// <summary>
    /// Locate an override formal written <c>.Name(expr)</c> between the instantiated type and the
    /// instance name: the identifier spelling <paramref name="name"/> that is immediately preceded
    /// by a '.'. Null unless exactly one matches.
    /// </summary>
    public Token? LocateOverrideFormal(int typeLine, int typeColumn,
                                       int instanceLine, int instanceColumn, string name) {
      Token? result = null;
      int found = 0;
      Token? previous = null;
      foreach (var token in Tokens) {
        if (token.IsTrivia) continue;
        // Both bounds are exclusive, so the type token and the instance token never count as
        // header tokens.
        bool insideHeader = (token.Line > typeLine
                             || (token.Line == typeLine && token.Column > typeColumn))
                            && (token.Line < instanceLine
                                || (token.Line == instanceLine && token.Column < instanceColumn));
        if (insideHeader && token.Kind is TokenKind.Identifier or TokenKind.EscapedIdentifier
            && previous.HasValue && previous.Value.Kind == TokenKind.Dot
            && Spells(token, name)) { found++; result = token; }
        // Trivia was skipped above, so previous is always the nearest significant token. This lets
        // ". Name" with whitespace between still match.
        previous = token;
      }
      return found == 1 ? result : null;
    }

    /// <summary>
    /// A connection written without parentheses (<c>.clk,</c> standing for <c>.clk(clk)</c>):
    /// true when the located name is followed by a significant token other than <c>(</c>.
    /// </summary>
    public bool IsShorthandFormal(int line, int column, string name) {
      Token? token = Locate(line, column, name);
      if (token == null) return false;
      for (int i = IndexOf(token.Value) + 1; i >= 0 && i < Tokens.Count; i++) {
        if (Tokens[i].IsTrivia) continue;
        return Tokens[i].Kind != TokenKind.LParen;
      }
      // Reached only when the name is the last significant token in the file.
      return false;
    }

    /// <summary>Index of the token starting at <paramref name="token"/>'s offset (binary search).</summary>
    public int IndexOf(in Token token) {
      // The search assumes Tokens is ordered by StartOffset and that no two tokens start at the
      // same offset.
      int lo = 0, hi = Tokens.Count - 1;
      while (lo <= hi) {
        int mid = (lo + hi) / 2;
        int at = Tokens[mid].StartOffset;
        if (at == token.StartOffset) return mid;
        if (at < token.StartOffset) lo = mid + 1; else hi = mid - 1;
      }
      return -1;
    }

    /// <summary>The last significant token strictly before <paramref name="index"/>, skipping trivia.</summary>
    public Token? PreviousSignificant(int index) {
      for (int i = index - 1; i >= 0; i--)
        if (!Tokens[i].IsTrivia) return Tokens[i];
      return null;
    }

    /// <summary>
    /// The head of a dot chain: from the member identifier, walk back over any bit-selects to the
    /// first identifier of the chain. <c>inst.sub.port</c> is one reference, and its root is what
    /// a design unit name is reached through.
    /// </summary>
    public Token? MemberChainRoot(int index) {
      // If the token before index is not a dot, the loop exits at once and root stays null.
      int i = index - 1;
      Token? root = null;
      while (i >= 0) {
        while (i >= 0 && Tokens[i].IsTrivia) i--;
        if (i < 0 || Tokens[i].Kind != TokenKind.Dot) break;
        i--;
        while (i >= 0 && Tokens[i].IsTrivia) i--;
        if (i < 0) break;
        // This walks back over a bit-select such as a[i[0]].b. Depth counts nested brackets so
        // that only the matching '[' ends the skip.
        if (Tokens[i].Kind == TokenKind.RBracket) {
          int depth = 0;
          for (; i >= 0; i--) {
            if (Tokens[i].Kind == TokenKind.RBracket) depth++;
            else if (Tokens[i].Kind == TokenKind.LBracket && --depth == 0) { i--; break; }
          }
          while (i >= 0 && Tokens[i].IsTrivia) i--;
          if (i < 0) break;
        }
        // A chain whose head is not an identifier, such as one starting after ')', has no nameable
        // root.
        if (Tokens[i].Kind is not (TokenKind.Identifier or TokenKind.EscapedIdentifier)) return null;
        root = Tokens[i];
        i--;
      }
      return root;
    }

    /// <summary>
    /// The full source line in which <paramref name="token"/> starts, and the token's offset
    /// within it.
    /// </summary>
    public (string Line, int Offset) LineOf(in Token token) {
      int start = token.StartOffset;
      while (start > 0 && Text[start - 1] is not ('\n' or '\r')) start--;
      int end = token.EndOffset;
      while (end < Text.Length && Text[end] is not ('\n' or '\r')) end++;
      return (Text.Substring(start, end - start), token.StartOffset - start);
    }

    /// <summary>A compiler directive consumes the rest of its line (IEEE 1364-2005 §19.2).</summary>
    public bool LineStartsWithDirective(int line) {
      foreach (var token in Tokens) {
        // This finds the first significant token on or after the line. If that token lies on a
        // later line, the line has no tokens and the result is false.
        if (token.Line < line || token.IsTrivia) continue;
        return token.Line == line && token.Kind == TokenKind.CompilerDirective;
      }
      return false;
    }
  }
}
