using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalnoLor;

/// <summary>One file of the project, stored by its project-relative path, with its markings and metadata.</summary>
internal sealed class RtlProjectFile
{
    public string FilePath { get; set; } = "";
    /// <summary>
    /// Set when the object is created, so an entry stored without this key takes its load time
    /// instead.
    /// </summary>
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.Now;
    public RtlLanguage? Language { get; set; }
    public bool IsLibraryOnly { get; set; }
    /// <summary>
    /// Null means the user never marked the file; the classifier then decides by testbench naming.
    /// </summary>
    public bool? IsTestFile { get; set; }
    public bool IsSupportedFile { get; set; }
    public string? CompilationRole { get; set; }

    /// <summary>The compilation role chosen for the file, kept in <see cref="CompilationRole"/>; null when none is chosen.</summary>
    [JsonIgnore]
    public RtlCompilationRole? CompilationRoleOverride
    {
        // Text that parses to no named member reads as null, never as an error. IsDefined also
        // turns away numeric text such as "7", which TryParse accepts.
        get => Enum.TryParse(CompilationRole, out RtlCompilationRole role) && Enum.IsDefined(role) ? role : null;
        set => CompilationRole = value?.ToString();
    }
    public string? Id { get; set; }
    public string? Fingerprint { get; set; }
    public List<RtlProjectDeclaredUnit>? DeclaredUnits { get; set; }
    public string? Classification { get; set; }
    public string? IndexState { get; set; }

    /// <summary>Keys this version does not know, kept so that they are written back unchanged.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownProperties { get; set; }

    /// <summary>True when the file was not found on disk (runtime only).</summary>
    [JsonIgnore]
    public bool IsMissing { get; set; }
}
