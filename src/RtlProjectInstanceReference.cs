using TalnoLor.HdlEngine.Ast;

namespace TalnoLor;

/// <summary>One instantiation inside a module: the module type, the instance name and where it is written.</summary>
internal sealed class RtlProjectInstanceReference
{
    public string ParentModuleName { get; set; } = "";
    /// <summary>
    /// The lint analyzer matches this ordinally against module names, so it must keep the declared
    /// spelling and case.
    /// </summary>
    public string InstanceType { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int Line { get; set; }
    public int Column { get; set; }
    public int TypeLine { get; set; }
    public int TypeColumn { get; set; }
    /// <summary>
    /// Null or empty outside a generate block. Otherwise DisplayName puts it in front of the
    /// instance name, so scope "gen_lane[2]" with instance "u_fifo" shows as "gen_lane[2].u_fifo".
    /// </summary>
    public string? GeneratedScopePath { get; set; }
    public HdlModuleInstantiationNode? InstantiationNode { get; set; }

    /// <summary>Parameter values of the generate scope the instance sits in, when they differ from its module's.</summary>
    public IReadOnlyDictionary<string, long?>? LocalParamContext { get; set; }

    /// <summary>Set by elaboration once the instantiated module or interface is found.</summary>
    public bool IsResolved { get; set; }

    public RtlProjectModuleDefinition? ResolvedDefinition { get; set; }

    /// <summary>The instance name as the hierarchy shows it: prefixed by its generate scope path, if any.</summary>
    public string DisplayName => string.IsNullOrEmpty(GeneratedScopePath) ? InstanceName : GeneratedScopePath + "." + InstanceName;
}
