namespace TalnoLor;

/// <summary>
/// Visibility transition state of the toolbar.
/// </summary>
internal enum ToolbarTransitionState
{
    Visible,
    /// <summary>
    /// Hiding and Showing are the in-between states of a transition.
    /// </summary>
    Hiding,
    Hidden,
    Showing
}
