namespace TalnoLor.Inspector;

/// <summary>Whether the Design Inspector follows the editor caret to the symbol under it.</summary>
internal static class InspectorFollowPolicy
{
    /// <summary>Whether the caret is worth resolving at all: following is on, the panel shows and is not pinned.</summary>
    public static InspectorFollowDecision ShouldConsider(bool followsSelection, bool panelVisible, bool pinned)
    {
        if (!followsSelection) return InspectorFollowDecision.FollowingDisabled;
        if (!panelVisible) return InspectorFollowDecision.PanelNotVisible;
        if (pinned) return InspectorFollowDecision.Pinned;
        return InspectorFollowDecision.Proceed;
    }

    /// <summary>Whether to show the symbol the caret resolved to: exactly one symbol, and not the one already shown or pending.</summary>
    public static InspectorFollowDecision Decide(bool followsSelection, bool panelVisible, bool pinned,
        int resolvedSymbolCount, InspectorSelectionRequest request, InspectorSelectionRequest pending)
    {
        InspectorFollowDecision gate = ShouldConsider(followsSelection, panelVisible, pinned);
        if (gate != InspectorFollowDecision.Proceed) return gate;
        if (resolvedSymbolCount == 0 || !request.HasTarget) return InspectorFollowDecision.NothingResolved;
        if (resolvedSymbolCount > 1) return InspectorFollowDecision.Ambiguous;
        if (request.SameTarget(pending)) return InspectorFollowDecision.AlreadyShown;
        return InspectorFollowDecision.UseResolvedSymbol;
    }
}
