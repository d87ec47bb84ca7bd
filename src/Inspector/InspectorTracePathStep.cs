namespace TalnoLor.Inspector;

// One rendered breadcrumb segment with the instance and module that produced
// its display name, kept beside the move it belongs to.
internal sealed record InspectorTracePathStep(
    InspectorTraceMove Move,
    string InstanceDisplayName,
    string ModuleName);
