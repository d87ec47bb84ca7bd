/*
 * Turns a trace node into a label and a location. The block view, the list view and the clipboard
 * formatter all call these two methods, so they describe a node the same way.
 */
using System.Globalization;

namespace TalnoLor.Inspector;

/// <summary>The words both trace views use for a node: what it is, and where it stands.</summary>
internal static class InspectorTraceNodeText
{
    public static string Text(InspectorTraceNode node)
    {
        // An overflow count takes precedence over the notice flag. A node with OverflowCount 3
        // reads "3 more not shown" whatever its name, and a notice without overflow shows its bare
        // name.
        if (node.IsNotice || node.OverflowCount > 0)
            return node.OverflowCount > 0
                ? string.Create(CultureInfo.InvariantCulture, $"{node.OverflowCount} more not shown")
                : node.Name;

        // A writer whose form has a label reads, for example, "Written - continuous assignment".
        // Without a form or label it reads "Written".
        string kind = node.Kind switch
        {
            InspectorTraceNodeKind.Writer => node.WriterForm is { } form && InspectorReferenceText.DriverFormLabel(form) is { } label
                ? "Written - " + label
                : "Written",
            InspectorTraceNodeKind.Read => "Read",
            InspectorTraceNodeKind.Port or InspectorTraceNodeKind.EnterInstance or InspectorTraceNodeKind.LeaveInstance
                => node.PortDirectionText.Length > 0 ? node.PortDirectionText + " port" : "Port",
            InspectorTraceNodeKind.Pin => node.PackagePin.Length > 0 ? "Pin " + node.PackagePin : "Pin",
            _ => "Signal",
        };
        // A named node reads like "q (Read)". An unnamed node shows only the kind.
        return node.Name.Length > 0 ? node.Name + " (" + kind + ")" : kind;
    }

    public static string Detail(InspectorTraceNode node)
    {
        // An instance reads as "display name : module type". Without one, only the scope's module
        // name is shown.
        string where = node.Instance is { } instance
            ? instance.DisplayName + " : " + instance.ModuleType
            : node.Scope.ModuleName;
        // A node with a RepeatsKey is marked as already shown above.
        return node.RepeatsKey is { Length: > 0 } ? where + " - shown above" : where;
    }
}
