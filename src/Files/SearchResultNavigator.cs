namespace TalnoLor.Files;

/// <summary>Steps through a panel's search results with Next and Previous, wrapping at both ends.</summary>
internal sealed class SearchResultNavigator
{
    public int Count { get; private set; }

    /// <summary>The selected result, or -1 before the first step.</summary>
    public int CurrentIndex { get; private set; } = -1;

    public bool HasResults => Count > 0;

    /// <summary>"3 of 12" once a result is selected, otherwise the result count.</summary>
    public string PositionText => CurrentIndex >= 0 && HasResults
        ? $"{CurrentIndex + 1} of {Count}"
        : FolderPanelMessages.NameResultSummary(Count);

    public void Reset(int count)
    {
        Count = Math.Max(0, count);
        CurrentIndex = -1;
    }

    public void Clear() => Reset(0);

    public int Next()
    {
        if (!HasResults) return -1;
        CurrentIndex = CurrentIndex < 0 ? 0 : (CurrentIndex + 1) % Count;
        return CurrentIndex;
    }

    public int Previous()
    {
        if (!HasResults) return -1;
        CurrentIndex = CurrentIndex <= 0 ? Count - 1 : CurrentIndex - 1;
        return CurrentIndex;
    }
}
