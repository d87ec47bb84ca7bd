namespace TalnoLor;

/// <summary>The user's choice of which file's declaration to use for a module declared more than once.</summary>
internal sealed class RtlModuleDefinitionPreference
{
    public string ModuleName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int? Line { get; set; }
}
