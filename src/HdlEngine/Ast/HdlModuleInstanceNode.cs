namespace TalnoLor.HdlEngine.Ast;

/// <summary>One named instance of an instantiation; its port connections are its children.</summary>
internal sealed class HdlModuleInstanceNode(string instanceName) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ModuleInstance;

    public string InstanceName { get; } = instanceName;
}
