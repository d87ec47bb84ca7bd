using System;
using System.Collections.Generic;
using System.Globalization;
namespace TalnoLor.Inspector;

// What the Inspector says about the module the caret is in.
//
// "Present" means the caret is positioned inside a module, not that the
// module is instantiated anywhere: a module in a file nothing instantiates is
// still analysable, and saying so beats reporting nothing at all.

internal sealed record InspectorModuleSummary {
    public string ModuleName { get; init; } = "";

    public InspectorContextCompleteness Completeness { get; init; }

    // Instances that exist in the active elaboration and reach this module,
    // expanded: a generate-for of four copies counts four. Meaningful only
    // when the project is fully elaborated.
    public int KnownElaboratedInstanceCount { get; init; }

    // Instantiations of this module found in the finished index. Known even
    // in the structural state, where the elaboration count is not.
    public int SourceInstantiationCount { get; init; }

    public int PortCount { get; init; }

    public int ParameterCount { get; init; }

    public IReadOnlyList<InspectorInstanceRow> DirectChildren { get; init; } = Array.Empty<InspectorInstanceRow>();

    public IReadOnlyList<InspectorInstanceRow> UnresolvedChildren { get; init; } = Array.Empty<InspectorInstanceRow>();

    public IReadOnlyList<InspectorInstanceRow> IpComponentChildren { get; init; } = Array.Empty<InspectorInstanceRow>();

    public IReadOnlyList<InspectorInstanceRow> KnownInstances { get; init; } = Array.Empty<InspectorInstanceRow>();

    public IReadOnlyList<string> ReferencedPackages { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ReferencedInterfaces { get; init; } = Array.Empty<string>();

    public int ErrorCount { get; init; }

    public int WarningCount { get; init; }

    public IReadOnlyList<InspectorDiagnosticRow> Diagnostics { get; init; } = Array.Empty<InspectorDiagnosticRow>();

    public InspectorSourceLink DefinitionSite { get; init; }

    /// <summary>
    /// An empty name is the only marker of absence. A real module must therefore always carry a
    /// non-empty name.
    /// </summary>
    public bool IsPresent => ModuleName.Length > 0;

    // The instance count is the one line that must not be ambiguous. It comes in
    // three different strengths depending on what the analysis actually knows,
    // and the words say which one this is.
    public string InstanceCountText {
        get {
            switch (Completeness) {
                case InspectorContextCompleteness.NoProjectAnalysis:
                    return "Unknown - no project analysis has run.";
                case InspectorContextCompleteness.StructuralOnly:
                    // No elaboration means there is no expanded count to give,
                    // so the number offered is a *source* count and says so.
                    return Count(SourceInstantiationCount)
                        + " instantiation(s) found in source. The project is not elaborated, so the elaborated instance count is unknown.";
                case InspectorContextCompleteness.NotInActiveElaboration:
                    // A zero source count gets its own wording so the text never reads "0
                    // instantiation(s)".
                    return SourceInstantiationCount > 0
                        ? Count(SourceInstantiationCount) + " instantiation(s) found in source, none reached by the current top module."
                        : "Not instantiated anywhere the current top module reaches.";
                // This branch covers full elaboration and any other value. The tail appears only
                // when the two counts differ: a generate-for of four copies from one instantiation
                // reads "4 known elaborated instance(s), from 1 instantiation(s) in source."
                default:
                    return Count(KnownElaboratedInstanceCount) + " known elaborated instance(s)"
                        + (SourceInstantiationCount != KnownElaboratedInstanceCount
                            ? ", from " + Count(SourceInstantiationCount) + " instantiation(s) in source."
                            : ".");
            }
        }
    }

    /// <summary>
    /// Invariant culture keeps the digits the same whatever the user's locale.
    /// </summary>
    static string Count(int value)
        => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// This note switches on the same cases as InstanceCountText. Adding a completeness state means
    /// updating both.
    /// </summary>
    public string CompletenessNote {
        get {
            switch (Completeness) {
                case InspectorContextCompleteness.NoProjectAnalysis:
                    return "No project analysis has run, so nothing below is established. Run Check Project.";
                case InspectorContextCompleteness.StructuralOnly:
                    return "Project context is incomplete: the hierarchy is structural, so parameters are unresolved and generate blocks are unexpanded. Counts below may be incomplete.";
                case InspectorContextCompleteness.NotInActiveElaboration:
                    return "This module is outside the active elaboration. Counts describe what the project index found in source, not what the current top module reaches.";
                default:
                    return "From the current elaborated project analysis. Static elaboration only - this is not simulation and makes no claim about behaviour at run time.";
            }
        }
    }

    public string DiagnosticCountText
        => Count(ErrorCount) + " error(s), " + Count(WarningCount) + " warning(s) currently reported for this module.";

    /// <summary>
    /// Each InstanceCountText branch ends in a full stop, which this spoken sentence relies on
    /// before the port count is appended. A new branch should keep that ending.
    /// </summary>
    public string AccessibleName
        => "Module " + ModuleName + ". " + InstanceCountText + " "
            + Count(PortCount) + " ports, " + Count(ParameterCount) + " parameters. " + DiagnosticCountText;

    /// <summary>
    /// Shared empty summary. Its ModuleName is "", so IsPresent is false, and every list is an
    /// empty array rather than null. Because the record is init-only, callers can share it without
    /// copying.
    /// </summary>
    public static readonly InspectorModuleSummary None = new InspectorModuleSummary();
}
