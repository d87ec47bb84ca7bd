using System.Globalization;

namespace TalnoLor.Inspector;

// The snapshot behind the [Connections] expander of an instance inspection. Immutable.
internal sealed record InspectorInstanceConnectivity
{
    // ── Identity header ──────────────────────────────────────────────────────────────────────────
    public string HierarchicalPath    { get; init; } = "";
    /// <summary>
    /// The empty default is what makes None report IsPresent as false.
    /// </summary>
    public string ModuleType          { get; init; } = "";
    public string InstanceName        { get; init; } = "";
    public string? ParentModuleName    { get; init; }
    public string? EnclosingIpComponent { get; init; }
    public InspectorSourceLink DefinitionSite { get; init; }
    public InspectorSourceLink InstanceSite   { get; init; }

    // ── "Resolved Parameters" — override vs declared default, provenance, origin icon ────────────
    public IReadOnlyList<InspectorParameterSummary> Parameters { get; init; } = Array.Empty<InspectorParameterSummary>();

    // ── "Port Mappings" — port / direction / width / bound signal (or Unconnected) / net kind ────
    public IReadOnlyList<InspectorPortMappingRow>   PortMappings { get; init; } = Array.Empty<InspectorPortMappingRow>();

    // ── Diagnostics whose SourceInstance is this path (the expander's badge) ─────────────────────
    public IReadOnlyList<InspectorDiagnosticRow> Diagnostics { get; init; } = Array.Empty<InspectorDiagnosticRow>();

    // ── Provenance for failure states ────────────────────────────────────────────────────────────
    public string? ParametersNote { get; init; }
    public string? PortsNote      { get; init; }

    // The stable empty state: a default record carries no path, so every list above is empty.
    public static readonly InspectorInstanceConnectivity None = new();

    /// <summary>
    /// An empty string means there is no elaborated path. PathText and AccessibleName switch to the
    /// missing-path copy on it.
    /// </summary>
    public bool HasHierarchicalPath => HierarchicalPath.Length > 0;
    /// <summary>
    /// Keyed on ModuleType rather than the path, so an instance the current top module never
    /// reaches still counts as present. Only an empty ModuleType, as in None, reads as absent.
    /// </summary>
    public bool IsPresent           => ModuleType.Length > 0;

    // The "Hierarchical path" footer row's copy. No elaborated path appears as an explicit
    // missing-path state.
    public string PathText => HasHierarchicalPath
        ? HierarchicalPath
        : "Not reached by the current top module, so this instance has no elaborated path.";

    // The footer path button's name — it is the whole copy target, so it says so.
    public string AccessibleName => HasHierarchicalPath
        ? string.Create(CultureInfo.InvariantCulture, $"Hierarchical path {HierarchicalPath}. Activate to copy the full path.")
        : PathText;
}
