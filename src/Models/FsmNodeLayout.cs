namespace TalnoLor;

/// <summary>
/// A state node's width and height.
/// </summary>
internal readonly record struct FsmNodeSize(double Width, double Height);

/// <summary>
/// A condition label's width and height.
/// </summary>
internal readonly record struct FsmLabelSize(double Width, double Height);

/// <summary>
/// One state's node on an XML FSM canvas: the canvas-pixel rectangle it is drawn into,
/// and whether it gets the double border marking the machine's reset state.
/// </summary>
internal sealed record FsmNodeLayout(
  string StateName,
  double X,
  double Y,
  double Width,
  double Height,
  bool IsReset)
{
  /// <summary>Horizontal middle of the node.</summary>
  public double CenterX => X + Width / 2;

  /// <summary>Vertical middle of the node.</summary>
  public double CenterY => Y + Height / 2;
}
