/*
 * Describes one module instance for the Inspector. Its display, copy and screen-reader texts are
 * all built from the same fields, so they agree on name, type, path and resolution status.
 */
using System.Globalization;

namespace TalnoLor.Inspector;

/// <summary>
/// One instance of a module as the Inspector lists it: its name, module type,
/// optional hierarchical path, and where it is instantiated and declared.
/// </summary>
internal sealed record InspectorInstanceRow
{
    public string InstanceName { get; init; } = "";

    public string ModuleType { get; init; } = "";

    public string? HierarchicalPath { get; init; }

    /// <summary>Where the instance is instantiated.</summary>
    public InspectorSourceLink? Site { get; init; }

    /// <summary>Where the module type is declared.</summary>
    public InspectorSourceLink? DefinitionSite { get; init; }

    public bool IsResolved { get; init; }

    public RtlModuleClassification Classification { get; init; }

    public string? EnclosingIpComponent { get; init; }

    /// <summary>
    /// The IP component check comes first, so an IP component reads as implemented outside the
    /// project whatever IsResolved says.
    /// </summary>
    public string ResolutionStatus =>
        Classification == RtlModuleClassification.IpComponent
            ? "IP component - implemented outside this project"
            : IsResolved
                ? "resolved"
                : "unresolved - no project file declares this module";

    public string DetailText
    {
        get
        {
            var parts = new List<string>(3) { ModuleType };
            if (HierarchicalPath is { Length: > 0 } path) parts.Add(path);
            // The status is added only when it tells the reader something. For example, a resolved
            // instance of type fifo with path top.u_fifo gives "fifo · top.u_fifo" and no status.
            if (!IsResolved || Classification == RtlModuleClassification.IpComponent)
                parts.Add(ResolutionStatus);
            if (EnclosingIpComponent is { } ip)
                parts.Add("inside IP component '" + ip + "'");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Copying prefers the path. Without one, an instance u0 of fifo copies as "u0 : fifo".
    /// </summary>
    public string CopyText =>
        HierarchicalPath is { Length: > 0 } path ? path : InstanceName + " : " + ModuleType;

    public string AccessibleName
    {
        get
        {
            // The "Activate to go there" hint appears only when the site can actually be navigated
            // to.
            string site = Site is { IsNavigable: true } link
                ? ", " + link.AccessibleName + ". Activate to go there."
                : "";
            string path = HierarchicalPath is { Length: > 0 } hierarchicalPath
                ? ", path " + hierarchicalPath
                : "";
            // This formats with the invariant culture, so the spoken text does not vary with the
            // user's locale.
            return string.Create(CultureInfo.InvariantCulture,
                $"Instance {InstanceName} of {ModuleType}{path}, {ResolutionStatus}{site}");
        }
    }
}
