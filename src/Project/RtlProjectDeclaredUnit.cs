namespace TalnoLor;

/// <summary>A design unit (module, package, entity...) a project file was seen to declare.</summary>
internal sealed class RtlProjectDeclaredUnit
{
    public string Name { get; set; } = "";
    /// <summary>
    /// A stored unit with no kind reads as a module.
    /// </summary>
    public string Kind { get; set; } = "module";
    public int Line { get; set; }
}
