using TalnoLor.HdlEngine.Ast;

namespace TalnoLor;

/// <summary>One instantiation inside a module: the module type, the instance name and where it is written.</summary>
internal sealed class RtlProjectInstanceReference
{
    public string ParentModuleName { get; set; } = "";
    public string InstanceType { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int Line { get; set; }
    public int Column { get; set; }
    public int TypeLine { get; set; }
    public int TypeColumn { get; set; }
    public string? GeneratedScopePath { get; set; }
    public HdlAstNode? InstantiationNode { get; set; }
}
