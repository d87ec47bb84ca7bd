using System.Collections.Generic;

namespace TalnoLor.Project;

/// <summary>
/// Reordering for an ordered include-path list.
/// </summary>
internal static class ProjectListOrder
{
    /// <summary>Moves the entry at <paramref name="index"/> by <paramref name="delta"/> (−1 up, +1 down).</summary>
    public static bool Move<T>(IList<T> entries, int index, int delta)
    {
        // The target is computed before the checks. A delta of 0, or either index outside the
        // list, makes this a no-op returning false.
        var target = index + delta;
        if (delta == 0 || index < 0 || index >= entries.Count || target < 0 || target >= entries.Count)
        {
            return false;
        }

        (entries[index], entries[target]) = (entries[target], entries[index]);
        return true;
    }
}
