namespace TalnoLor;

/// <summary>
/// How a transition condition is laid out on its canvas label: the full text, and the
/// lines actually drawn - capped at <see cref="FsmConditionWrap.MaxLines"/>.
/// </summary>
internal sealed record FsmLabelText(string Full, IReadOnlyList<string> Lines, bool IsCapped)
{
  /// <summary>The label text as one string, lines joined by newline.</summary>
  public string Display => string.Join("\n", Lines);
}

/// <summary>
/// Word-wraps a transition condition for the canvas label: words pack greedily onto
/// each line, capped at six lines; a word wider than the label is split between
/// characters; the last shown line ends in "..." whenever the text is cut off.
/// </summary>
/// <remarks>
/// Text width comes from the caller through a measuring delegate, so the wrapping
/// itself holds no UI references.
/// </remarks>
internal static class FsmConditionWrap
{
  /// <summary>The most lines the canvas label ever shows.</summary>
  internal const int MaxLines = 6;

  /// <summary>
  /// The marker on the last shown line when the text does not fit in
  /// <see cref="MaxLines"/> lines.
  /// </summary>
  internal const string Ellipsis = "...";

  /// <summary>The logical operators a wrapped line may break before.</summary>
  private static readonly HashSet<string> Joiners = new HashSet<string>(StringComparer.Ordinal)
  {
    "&&",
    "||",
  };

  /// <summary>
  /// Word-wraps <paramref name="condition"/> to <paramref name="maxWidth"/> as reported by
  /// <paramref name="measure"/> (the rendered width of a line).
  /// </summary>
  /// <remarks>
  /// <para>The condition is split on spaces and words pack greedily in order. When a word
  /// does not fit, the line's last logical operator after its first word moves down
  /// together with the words behind it, and the word is tried again on that new line.</para>
  ///
  /// <para>A word too wide for a line of its own is split between characters (at least
  /// one per line).</para>
  /// </remarks>
  public static FsmLabelText Wrap(string condition, double maxWidth, Func<string, double> measure)
  {
    ArgumentNullException.ThrowIfNull(measure);

    string full = condition ?? "";
    // Runs of spaces collapse, so Lines joins words with single spaces while Full keeps the text
    // as given.
    string[] words = full.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
      return new FsmLabelText(full, Array.Empty<string>(), false);
    }

    var lines = new List<string>();
    var line = new List<string>();

    void StartLine(string token)
    {
      if (measure(token) <= maxWidth)
      {
        line.Add(token);
        return;
      }

      // All pieces but the last become finished lines. The last stays open so the following words
      // can pack behind it.
      List<string> pieces = SplitToken(token, maxWidth, measure);
      for (int c = 0; c < pieces.Count - 1; c++)
      {
        lines.Add(pieces[c]);
      }

      line.Add(pieces[^1]);
    }

    foreach (string word in words)
    {
      if (line.Count == 0)
      {
        StartLine(word);

        continue;
      }

      // Greedy packing; when the word does not fit, the line's last logical operator
      // and the words after it move down to the next line with it.
      string packed = string.Join(" ", line) + " " + word;
      if (measure(packed) <= maxWidth)
      {
        line.Add(word);
        continue;
      }

      // An operator word that does not fit leaves moved at line.Count, so nothing is carried and
      // the operator starts the next line itself.
      int moved = Joiners.Contains(word) ? line.Count : LastJoinerIndex(line);
      // -1 means the line has no operator. Index 0 is never returned, so the line left behind is
      // never empty and the carry always begins with the operator.
      if (moved >= 1 && moved < line.Count)
      {
        List<string> carried = line.GetRange(moved, line.Count - moved);
        lines.Add(string.Join(" ", line.GetRange(0, moved)));
        line = new List<string>(carried);
        packed = string.Join(" ", line) + " " + word;
        // If the carried words plus this word still overflow, the carried words stay a line of
        // their own and the word starts the next one.
        if (measure(packed) <= maxWidth)
        {
          line.Add(word);

          continue;
        }
      }

      lines.Add(string.Join(" ", line));
      line = new List<string>();
      StartLine(word);
    }

    if (line.Count > 0)
    {
      lines.Add(string.Join(" ", line));
    }

    // Exactly six lines still count as uncapped.
    if (lines.Count <= MaxLines)
    {
      return new FsmLabelText(full, lines, false);
    }

    // Capped: the canvas shows six lines, the last ending in "...".
    var capped = lines.GetRange(0, MaxLines);
    capped[^1] = FitWithEllipsis(capped[^1], maxWidth, measure);

    return new FsmLabelText(full, capped, true);
  }

  /// <summary>
  /// The index of the line's last logical operator that comes after its first word, or -1.
  /// </summary>
  private static int LastJoinerIndex(List<string> line)
  {
    for (int i = line.Count - 1; i >= 1; i--)
      if (Joiners.Contains(line[i])) return i;
    return -1;
  }

  /// <summary>
  /// Splits an over-wide word into the longest pieces that fit (at least one character per piece).
  /// </summary>
  private static List<string> SplitToken(string token, double maxWidth, Func<string, double> measure)
  {
    var pieces = new List<string>();
    int start = 0;
    while (start < token.Length)
    {
      // Starting at one character guarantees progress even when a single character is wider than
      // maxWidth.
      int end = start + 1;
      // Grows the piece while one more character fits. With room for three characters, "abcdefg"
      // splits into "abc", "def" and "g".
      while (end < token.Length && measure(token.Substring(start, end - start + 1)) <= maxWidth)
      {
        end++;
      }

      pieces.Add(token.Substring(start, end - start));
      start = end;
    }

    return pieces;
  }

  /// <summary>
  /// The longest prefix of <paramref name="line"/> that still fits with the marker
  /// behind it (whitespace left at the end of the prefix is replaced by the marker
  /// rather than followed by it). When nothing fits, the marker stands alone.
  /// </summary>
  private static string FitWithEllipsis(string line, double maxWidth, Func<string, double> measure)
  {
    for (int length = line.Length; length > 0; length--)
    {
      // Trimming turns the prefix "x && " into "x &&..." rather than keeping the space before the
      // marker.
      string candidate = line.Substring(0, length).TrimEnd() + Ellipsis;
      if (measure(candidate) <= maxWidth)
      {
        return candidate;
      }
    }

    return Ellipsis;
  }
}
