/*
 * Picks the container style for each inspector row by its runtime type, sorting rows into three
 * looks: header-like, connector and value. Items of any other type fall back to the base
 * StyleSelector.
 */
using System.Windows;
using System.Windows.Controls;
namespace TalnoLor;

internal sealed class InspectorRowContainerStyleSelector : StyleSelector
{
    public Style? HeaderStyle { get; set; }
    public Style? ValueStyle { get; set; }
    public Style? ConnectorStyle { get; set; }

    /// <summary>
    /// The three style properties stay null until assigned, so a row whose group has no style
    /// assigned gets no style from this selector. The fourteen row types here match the ones
    /// handled by the template selector, so a new row type belongs in both.
    /// </summary>
    public override Style? SelectStyle(object item, DependencyObject container) => item switch
    {
        Inspector.InspectorTraceGroupRow
        or Inspector.InspectorHeaderRow
        or Inspector.InspectorNoteRow => HeaderStyle,
        Inspector.InspectorTraceTransitionRow
        or Inspector.InspectorTraceArrowRow => ConnectorStyle,
        Inspector.InspectorPortRow
        or Inspector.InspectorFactRow
        or Inspector.InspectorReferenceListRow
        or Inspector.InspectorPortMappingListRow
        or Inspector.InspectorInstanceListRow
        or Inspector.InspectorDiagnosticListRow
        or Inspector.InspectorTraceListRow
        or Inspector.InspectorTraceNodeRow
        or Inspector.InspectorTraceTreeRow => ValueStyle,
        _ => base.SelectStyle(item, container),
    };
}
