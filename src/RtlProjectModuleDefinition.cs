using TalnoLor.HdlEngine.Ast;

namespace TalnoLor;

/// <summary>One declaration of a module (or interface) in a project file: where it is, its ports, parameters, signals and defparams.</summary>
internal sealed class RtlProjectModuleDefinition
{
    /// <summary>
    /// The lint checks compare names ordinally (case-sensitive), but they compare FilePath ignoring
    /// case.
    /// </summary>
    public string Name { get; set; } = "";
    public string FilePath { get; set; } = "";
    /// <summary>
    /// Statement-level diagnostics fall back to this line when an AST node carries no start line.
    /// </summary>
    public int Line { get; set; }
    public int Column { get; set; }
    public RtlLanguage Language { get; set; }
    public bool IsInterface { get; set; }
    public bool HasCompletePortList { get; set; }
    public List<string> PortNames { get; set; } = [];
    public List<string> ParameterNames { get; set; } = [];
    public List<RtlProjectPortDeclaration> Ports { get; } = [];
    public List<RtlProjectParameterDeclaration> Parameters { get; } = [];
    public List<RtlProjectSignalDeclaration> Signals { get; } = [];
    public List<RtlProjectDefparamDirective> Defparams { get; } = [];

    /// <summary>The functions declared in the module, by name, for constant evaluation.</summary>
    public Dictionary<string, HdlFunctionNode> ConstantFunctions { get; } = new(StringComparer.Ordinal);
}
