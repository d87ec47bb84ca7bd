/*
 * Presents HexViewSurface to UI Automation as a custom "hex view" control with a read-only Value
 * pattern. The value is the surface's text description of its selection. The owner calls
 * RaiseSelectionValueChanged so that screen readers hear about a new selection, because the peer
 * does not watch the selection itself.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
namespace TalnoLor;
internal sealed class HexViewSurfaceAutomationPeer : FrameworkElementAutomationPeer, IValueProvider
{
    public HexViewSurfaceAutomationPeer(HexViewSurface owner) : base(owner) { }

    private HexViewSurface Surface => (HexViewSurface)Owner;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;
    protected override string GetLocalizedControlTypeCore() => "hex view";
    protected override string GetClassNameCore() => nameof(HexViewSurface);
    protected override bool IsKeyboardFocusableCore() => true;

    /// <summary>
    /// The Value pattern is served by this peer, and every other pattern request goes to the base
    /// peer.
    /// </summary>
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.Value ? this : base.GetPattern(patternInterface);

    public bool IsReadOnly => true;
    public string Value => Surface.DescribeSelection();
    /// <summary>
    /// Matches IsReadOnly: clients can read the value but any attempt to set it throws.
    /// </summary>
    public void SetValue(string value) => throw new System.InvalidOperationException("The hex view is read-only.");

    private string _lastValue = "";
    /// <summary>
    /// Reads the current description and raises a change from the last value raised, then stores
    /// it. On the first call the old value is reported as an empty string.
    /// </summary>
    internal void RaiseSelectionValueChanged()
    {
        var v = Value;
        RaisePropertyChangedEvent(ValuePatternIdentifiers.ValueProperty, _lastValue, v);
        _lastValue = v;
    }
}
