using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Inspector;

// One module instantiation that connects a parent scope to a child scope
// through a formal port. InstanceName is the raw instance name; DisplayName
// is the name shown in the visible path.
internal sealed record InspectorTraceInstance(
    string InstanceName,
    string DisplayName,
    string GeneratedScopePath,
    string ModuleType,
    InspectorTraceScope ParentScope,
    InspectorTraceScope ChildScope,
    string FormalPort,
    string ActualText,
    bool IsPartSelect,
    InspectorSourceLink ConnectionLink);
