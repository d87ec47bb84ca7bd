namespace TalnoLor.ConstraintEngine;

/// <summary>
/// Where a piece of constraint text stands: character offset and length in the file, and the
/// 1-based line and column of its first character.
/// </summary>
internal readonly record struct ConstraintSpan(int Offset, int Length, int Line, int Column)
{
    /// <summary>
    /// The span of <paramref name="length"/> characters starting at <paramref name="start"/> in
    /// <paramref name="value"/>, where <paramref name="value"/> begins <paramref name="prefix"/>
    /// characters after the start of <paramref name="outer"/> (an opening brace or quote).
    /// </summary>
    public static ConstraintSpan Within(ConstraintSpan outer, string value, int prefix, int start, int length)
    {
        int line = outer.Line;
        int column = outer.Column + prefix;
        for (int i = 0; i < start && i < value.Length; i++)
        {
            if (value[i] == '\n')
            {
                line++;
                column = 1;
            }
            else
            {
                column++;
            }
        }

        return new ConstraintSpan(outer.Offset + prefix + start, length, line, column);
    }
}
