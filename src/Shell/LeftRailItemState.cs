namespace TalnoLor;

/// <summary>
/// Display state of one item of the left rail.
/// </summary>
public enum LeftRailItemState
{
    /// <summary>
    /// Disabled is the zero value, so a default item state is Disabled.
    /// </summary>
    Disabled,
    Hidden,
    Visible,
    Active
}
