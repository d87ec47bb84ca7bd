/*
 * Finds symbolKey in a source-ordered key list by ordinal match and returns its neighbours, null
 * at either end; an empty key or no match gives None.
 */
namespace TalnoLor.Inspector;

/// <summary>Finds the previous and next declared symbol for the Inspector's previous/next buttons.</summary>
internal static class InspectorSymbolNavigator
{
    public static InspectorAdjacentSymbols Locate(IReadOnlyList<string> declarationKeysInSourceOrder, string? symbolKey)
    {
        if (string.IsNullOrEmpty(symbolKey)) return InspectorAdjacentSymbols.None;
        for (int i = 0; i < declarationKeysInSourceOrder.Count; i++)
        {
            // With duplicate keys the first occurrence decides.
            if (!string.Equals(declarationKeysInSourceOrder[i], symbolKey, StringComparison.Ordinal)) continue;
            return new InspectorAdjacentSymbols(
                i > 0 ? declarationKeysInSourceOrder[i - 1] : null,
                i + 1 < declarationKeysInSourceOrder.Count ? declarationKeysInSourceOrder[i + 1] : null);
        }

        return InspectorAdjacentSymbols.None;
    }
}
