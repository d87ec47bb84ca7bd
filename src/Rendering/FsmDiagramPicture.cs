namespace TalnoLor;

/// <summary>
/// How one finite state machine reaches the export renderers: the laid-out diagram plus
/// everything needed to draw it, with no reference to the source block.
/// 
/// Labels must already be wrapped and limited, so the renderers never duplicate the text rules.
/// Node texts are parallel to <see cref="FsmDiagramLayoutResult.Nodes"/>.
/// </summary>
internal sealed record FsmDiagramPicture(
    string ModuleName,
    string FsmName,
    FsmDiagramLayoutResult Layout,
    IReadOnlyList<string> NodeTexts,
    IReadOnlyList<FsmLabelText> Labels,
    FsmDiagramPalette Palette,
    double NodeFontSize,
    double LabelFontSize);
