using System.Text.Json.Serialization;

namespace TalnoLor;

/// <summary>An .rtlstation project: its HDL files, include directories, top module, suppressions and preferences.</summary>
internal sealed class RtlProject
{
    public int SchemaVersion { get; set; } = 2;
    public int? MetadataSchemaVersion { get; set; } = 1;
    public string ProjectName { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset ModifiedAt { get; set; } = DateTimeOffset.Now;
    public string TopModuleName { get; set; } = "";
    public string TopModuleFilePath { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Device { get; set; } = "";
    public string Board { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool? RefreshAfterChanges { get; set; }
    public bool? UseWorkspaceCache { get; set; }
    public List<RtlProjectFile> RtlFiles { get; set; } = [];
    public List<string> IncludeDirectories { get; set; } = [];
    public List<string> ConstraintsFiles { get; set; } = [];
    public List<string> IpComponents { get; set; } = [];
    public List<RtlIgnoredProjectDiagnostic> IgnoredDiagnostics { get; set; } = [];
    public List<RtlDiagnosticSuppressionRule> DiagnosticSuppressionRules { get; set; } = [];
    public List<RtlDiagnosticRestoreException> DiagnosticRestoreExceptions { get; set; } = [];
    public List<RtlModuleDefinitionPreference> ModuleDefinitionPreferences { get; set; } = [];

    /// <summary>Full path of the .rtlstation file this project was loaded from or saved to (runtime only).</summary>
    [JsonIgnore]
    public string ProjectFilePath { get; set; } = "";

    /// <summary>True when the project has changes not yet saved (runtime only).</summary>
    [JsonIgnore]
    public bool IsDirty { get; set; }
}
