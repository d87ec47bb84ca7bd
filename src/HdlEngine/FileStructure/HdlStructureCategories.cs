/*
 * Maps each structure item kind to one outline category and gives each category its display label,
 * the id that settings store, its brush resource key and the settings flag that shows it.
 * AllInOrder follows the order of the enum's underlying values, so changing those values changes
 * the default display order. StableId and BrushKey are built from the enum member's name, so
 * renaming a member changes stored ids and the resource keys that must exist.
 */
namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>
/// The outline's categories: which one each structure kind belongs to, their labels, stable ids
/// and brushes, their display order (the user's saved order first) and whether settings show them.
/// </summary>
internal static class HdlStructureCategories
{
    /// <summary>Every category in its default display order.</summary>
    public static readonly IReadOnlyList<HdlStructureCategory> AllInOrder = Enum.GetValues<HdlStructureCategory>();

    /// <summary>
    /// Several kinds share a category: Interface and Modport go to Interfaces, Parameter and
    /// Localparam go to ParametersAndConstants, and AlwaysBlock, Initial and Assign go to
    /// ProceduralBlocks. Any kind not listed falls to OtherDeclarations instead of throwing.
    /// </summary>
    public static HdlStructureCategory CategoryOf(HdlStructureItemKind kind) => kind switch
    {
        HdlStructureItemKind.Module => HdlStructureCategory.DesignUnits,
        HdlStructureItemKind.Package => HdlStructureCategory.Packages,
        HdlStructureItemKind.Interface or HdlStructureItemKind.Modport => HdlStructureCategory.Interfaces,
        HdlStructureItemKind.Port => HdlStructureCategory.Ports,
        HdlStructureItemKind.Parameter or HdlStructureItemKind.Localparam => HdlStructureCategory.ParametersAndConstants,
        HdlStructureItemKind.Signal => HdlStructureCategory.SignalsAndVariables,
        HdlStructureItemKind.Typedef or HdlStructureItemKind.Enum or HdlStructureItemKind.Struct => HdlStructureCategory.UserDefinedTypes,
        HdlStructureItemKind.Function => HdlStructureCategory.Functions,
        HdlStructureItemKind.Task => HdlStructureCategory.Tasks,
        HdlStructureItemKind.AlwaysBlock or HdlStructureItemKind.Initial or HdlStructureItemKind.Assign => HdlStructureCategory.ProceduralBlocks,
        HdlStructureItemKind.Instantiation => HdlStructureCategory.Instances,
        HdlStructureItemKind.Generate => HdlStructureCategory.GenerateConstructs,
        _ => HdlStructureCategory.OtherDeclarations,
    };

    /// <summary>
    /// Labels are fixed English header text; OtherDeclarations and any category not listed get
    /// "Other Declarations".
    /// </summary>
    public static string Label(HdlStructureCategory category) => category switch
    {
        HdlStructureCategory.DesignUnits => "Design Units",
        HdlStructureCategory.Packages => "Packages",
        HdlStructureCategory.Interfaces => "Interfaces",
        HdlStructureCategory.Ports => "Ports",
        HdlStructureCategory.ParametersAndConstants => "Parameters and Constants",
        HdlStructureCategory.SignalsAndVariables => "Signals and Variables",
        HdlStructureCategory.UserDefinedTypes => "User-Defined Types",
        HdlStructureCategory.Functions => "Functions",
        HdlStructureCategory.Tasks => "Tasks",
        HdlStructureCategory.ProceduralBlocks => "Procedural Blocks",
        HdlStructureCategory.Instances => "Instances",
        HdlStructureCategory.GenerateConstructs => "Generate Constructs",
        _ => "Other Declarations",
    };

    /// <summary>The id settings store for a category (collapsed state, saved order).</summary>
    public static string StableId(HdlStructureCategory category) => category.ToString();

    /// <summary>The resource key of the category's accent brush.</summary>
    public static string BrushKey(HdlStructureCategory category) => "Structure" + category + "Brush";

    /// <summary>
    /// Each category reads its own Show flag from the settings. The discard arm covers
    /// OtherDeclarations and any category not listed, so such a category is shown or hidden
    /// together with other declarations.
    /// </summary>
    public static bool IsVisible(HdlStructureCategory category, HdlFileStructureSettings settings) => category switch
    {
        HdlStructureCategory.DesignUnits => settings.ShowDesignUnits,
        HdlStructureCategory.Packages => settings.ShowPackages,
        HdlStructureCategory.Interfaces => settings.ShowInterfaces,
        HdlStructureCategory.Ports => settings.ShowPorts,
        HdlStructureCategory.ParametersAndConstants => settings.ShowParametersAndConstants,
        HdlStructureCategory.SignalsAndVariables => settings.ShowSignalsAndVariables,
        HdlStructureCategory.UserDefinedTypes => settings.ShowUserDefinedTypes,
        HdlStructureCategory.Functions => settings.ShowFunctions,
        HdlStructureCategory.Tasks => settings.ShowTasks,
        HdlStructureCategory.ProceduralBlocks => settings.ShowProceduralBlocks,
        HdlStructureCategory.Instances => settings.ShowInstances,
        HdlStructureCategory.GenerateConstructs => settings.ShowGenerateConstructs,
        _ => settings.ShowOtherDeclarations,
    };
}
