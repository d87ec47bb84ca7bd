namespace TalnoLor.Editor;

/// <summary>The locations the caret jumped away from, most recent first, for Go Back.</summary>
internal sealed class NavigationHistory
{
    private readonly Stack<NavigationLocation> _locations = new();

    public int Count => _locations.Count;

    public void Push(NavigationLocation location) => _locations.Push(location);

    public bool TryPop(out NavigationLocation location) => _locations.TryPop(out location);
}
