namespace TalnoLor;

/// <summary>
/// One row of the project hierarchy: a module instance (or a file or group row of the project panel),
/// where it is declared and instantiated, and what the panel shows about it.
/// </summary>
internal sealed class RtlProjectHierarchyNode
{
    /// <summary>
    /// Compared ordinally with EnclosingIpComponent, so a case difference between the two makes an
    /// IP component's own node count as inside the IP.
    /// </summary>
    public string ModuleName { get; set; } = "";
    public string? InstanceName { get; set; }
    public string FilePath { get; set; } = "";
    public int Line { get; set; }
    public int Column { get; set; }
    /// <summary>
    /// Where the instantiation is written. FilePath, Line and Column instead locate the module's
    /// declaration.
    /// </summary>
    public string? InstanceFilePath { get; set; }
    public int InstanceLine { get; set; }
    public int InstanceColumn { get; set; }
    public RtlModuleClassification Classification { get; set; }
    public List<RtlProjectHierarchyNode> Children { get; } = [];

    /// <summary>Every declaration of the module when it is declared more than once.</summary>
    public List<RtlProjectModuleDefinition>? AllDefinitions { get; set; }
    public bool SelectionWasExplicit { get; set; }
    public string? SelectionReason { get; set; }

    /// <summary>The IP component this node belongs to, if any (the IP itself included).</summary>
    public string? EnclosingIpComponent { get; set; }

    /// <summary>True when the node lies below an IP component rather than being one.</summary>
    public bool IsInsideIpComponent =>
        EnclosingIpComponent is not null && !string.Equals(EnclosingIpComponent, ModuleName, StringComparison.Ordinal);

    /// <summary>
    /// These flags are set independently of one another, and nothing in this class keeps them
    /// mutually exclusive.
    /// </summary>
    public bool IsUnresolved { get; set; }
    public bool IsCircular { get; set; }
    public bool IsIpComponent { get; set; }
    public bool IsMissingFile { get; set; }
    public bool IsTestFile { get; set; }
    public bool IsSupportedFile { get; set; }
    public bool IsSupportFileByRole { get; set; }
    public bool SupportedCanBecomeTestFile { get; set; }
    public bool IsInactiveDesign { get; set; }
    public bool IsLibraryOnly { get; set; }
    public bool IsDisconnected { get; set; }
    public bool IsUnresolvedModuleGroup { get; set; }
    public bool IsUnresolvedReference { get; set; }
    public bool IsIpComponentGroup { get; set; }
    public bool IsIpComponentReference { get; set; }
    public int UnresolvedReferenceCount { get; set; }
}
