using System;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace TalnoLor;

/// <summary>The header of one editor tab: a border that keeps its parts at hand for repainting, and what activating it does.</summary>
internal sealed class TabHeaderBorder : Border
{
    /// <summary>
    /// Each part may be null when the header was built without it.
    /// </summary>
    internal TextBlock? NameText { get; init; }

    internal TextBlock? DirtyMarker { get; init; }

    internal Path? PinMarker { get; init; }

    internal Button? CloseButton { get; init; }

    internal Rectangle? ActiveMarker { get; init; }

    /// <summary>Switches to the tab.</summary>
    internal Action Activate { get; set; } = () => { };
}
