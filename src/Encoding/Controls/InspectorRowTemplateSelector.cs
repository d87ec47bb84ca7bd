/*
 * Maps each inspector row type to its own data template, one template per type, and sends any
 * other item to the base DataTemplateSelector. The same fourteen row types are grouped into three
 * container styles by the style selector, which decides how each row's container looks while this
 * class decides its content.
 */
using System.Windows;
using System.Windows.Controls;
namespace TalnoLor;

internal sealed class InspectorRowTemplateSelector : DataTemplateSelector
{
    public DataTemplate? HeaderTemplate { get; set; }
    public DataTemplate? PortTemplate { get; set; }
    public DataTemplate? NoteTemplate { get; set; }
    public DataTemplate? FactTemplate { get; set; }
    public DataTemplate? ReferenceTemplate { get; set; }
    public DataTemplate? PortMappingTemplate { get; set; }
    public DataTemplate? InstanceTemplate { get; set; }
    public DataTemplate? DiagnosticTemplate { get; set; }
    public DataTemplate? TraceTemplate { get; set; }
    public DataTemplate? ArrowTemplate { get; set; }
    public DataTemplate? GroupTemplate { get; set; }
    public DataTemplate? TransitionTemplate { get; set; }
    public DataTemplate? NodeTemplate { get; set; }
    public DataTemplate? TreeTemplate { get; set; }

    /// <summary>
    /// Type patterns also match derived classes, and the first matching arm wins, so the order of
    /// these arms matters if one row type derives from another. An unassigned template property
    /// yields null for its row type.
    /// </summary>
    public override DataTemplate? SelectTemplate(object item, DependencyObject container) => item switch
    {
        Inspector.InspectorTraceGroupRow => GroupTemplate,
        Inspector.InspectorTraceTransitionRow => TransitionTemplate,
        Inspector.InspectorTraceNodeRow => NodeTemplate,
        Inspector.InspectorTraceTreeRow => TreeTemplate,
        Inspector.InspectorHeaderRow => HeaderTemplate,
        Inspector.InspectorPortRow => PortTemplate,
        Inspector.InspectorNoteRow => NoteTemplate,
        Inspector.InspectorFactRow => FactTemplate,
        Inspector.InspectorReferenceListRow => ReferenceTemplate,
        Inspector.InspectorPortMappingListRow => PortMappingTemplate,
        Inspector.InspectorInstanceListRow => InstanceTemplate,
        Inspector.InspectorDiagnosticListRow => DiagnosticTemplate,
        Inspector.InspectorTraceListRow => TraceTemplate,
        Inspector.InspectorTraceArrowRow => ArrowTemplate,
        _ => base.SelectTemplate(item, container),
    };
}
