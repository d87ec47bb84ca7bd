namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>Code-map kinds: the SystemVerilog-meaningful roster.
/// Deliberately not "the elements a type exposes" — this tree serves navigation,
/// and UVM/OOP breadth is inventory-drivable rather than novelty-driven.</summary>
internal enum HdlStructureItemKind
{
    Module,
    AlwaysBlock,
    Instantiation,
    Package,
    Interface,
    Initial,
    Function,
    Task,
    Parameter,
    Localparam,
    Port,
    /// <summary>Bare variable/net declarations.</summary>
    Signal,
    Typedef,
    Enum,
    Struct,
    Import,
    Assign,
    Generate,
    Modport,
    /// <summary>Constraint/coverage commands (<c>constraint</c>, <c>covergroup</c>,
    /// <c>coverpoint</c>, <c>cross</c>, <c>bins</c>, <c>randsequence</c>).</summary>
    ConstraintCommand,
    /// <summary>Real declarations with no dedicated kind (class properties,
    /// class-level types/defparams/sequences) — deliberately not Signal/Typedef,
    /// so the navigation map never lies about what an item is.</summary>
    Other,
}

/// <summary>Presentation grouping contract. The
/// dedicated top-level bucket is DesignUnits rather than Modules because
/// classes and covergroups are not modules — renaming is the contract change.</summary>
internal enum HdlStructureCategory
{
    /// <summary>
    /// This bucket also holds classes and covergroups, so it would be misnamed as Modules.
    /// </summary>
    DesignUnits,
    Packages,
    Interfaces,
    Ports,
    ParametersAndConstants,
    SignalsAndVariables,
    UserDefinedTypes,
    Functions,
    Tasks,
    ProceduralBlocks,
    Instances,
    GenerateConstructs,
    OtherDeclarations,
}

/// <summary>Metadata states the outline resolves through — a dash is never the
/// first state.</summary>
internal enum HdlOutlineMetadataState
{
    /// <summary>
    /// Resolved is the first member and therefore the default, so metadata that was never assigned
    /// shows as Resolved.
    /// </summary>
    Resolved,
    Partial,
    Unknown,
    Unresolved,
    NotApplicable,
    Unavailable,
}

/// <summary>Tree rows are items or non-selectable category headers.</summary>
internal enum HdlOutlineRowKind
{
    /// <summary>
    /// Item is the default row kind and the only selectable one; CategoryHeader and
    /// EmptyCategoryNote rows are both informational.
    /// </summary>
    Item,
    CategoryHeader,

    /// <summary>A category that holds zero items — labelled by the
    /// non-selectable "(none)" marker so the body never shows a bare header
    /// with nothing under it. Informational, non-selectable, exactly like
    /// header rows.</summary>
    EmptyCategoryNote,
}
