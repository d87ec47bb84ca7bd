namespace TalnoLor.HdlEngine.Constants;

/// <summary>
/// One array dimension as the numbering attribute IEEE LRM 20.7 defines it:
/// a declared <c>left</c>, a <c>right</c>, and a <b>direction</b> <c>increment</c>.
///
/// <para><c>increment</c> is <c>+1</c> when <c>left &gt;= right</c> and <c>-1</c>
/// when <c>left &lt; right</c> (IEEE LRM 20.7, <c>$increment</c>).</para>
///
/// <para>The declared pair is kept as declared, not normalized to
/// <see cref="Low"/>/<see cref="High"/>: normalizing would lose the direction
/// and make a descending array unrepresentable.</para>
/// </summary>
internal readonly record struct HdlConstDimension(int Left, int Right, bool IsPacked)
{
    /// <summary>The numerically smaller of the declared pair.</summary>
    public int Low => Math.Min(Left, Right);

    /// <summary>The numerically larger of the declared pair.</summary>
    public int High => Math.Max(Left, Right);

    /// <summary>|Left − Right| + 1 -- the declared element count (IEEE LRM 20.7).</summary>
    public int Size => High - Low + 1;

    /// <summary><c>+1</c> when <c>Left &gt;= Right</c>, else <c>-1</c>.</summary>
    public int Increment => Left >= Right ? 1 : -1;
}
