/*
 * Holds how the HDL File Structure outline is organised and which declaration categories it shows;
 * each Show flag takes its default from an AppInfo integer constant.
 */
namespace TalnoLor;

/// <summary>The HDL File Structure outline's organization, visible categories and category order.</summary>
internal sealed class HdlFileStructureSettings
{
    /// <summary>"SourceOrder" or "GroupByCategory".</summary>
    public string OrganizationMode { get; set; } = "GroupByCategory";
    public bool ShowEmptyCategories { get; set; }
    /// <summary>
    /// Starts empty, and EnsureMigrated replaces a null list from a schema-0 file with an empty
    /// one.
    /// </summary>
    public List<string> CategoryOrder { get; set; } = new();

    /// <summary>
    /// A constant of 0 makes the flag false, and 1 or any other non-zero value makes it true.
    /// </summary>
    public bool ShowDesignUnits { get; set; } = AppInfo.HdlFileStructureShowDesignUnitsDefault != 0;
    public bool ShowPackages { get; set; } = AppInfo.HdlFileStructureShowPackagesDefault != 0;
    public bool ShowInterfaces { get; set; } = AppInfo.HdlFileStructureShowInterfacesDefault != 0;
    public bool ShowPorts { get; set; } = AppInfo.HdlFileStructureShowPortsDefault != 0;
    public bool ShowParametersAndConstants { get; set; } = AppInfo.HdlFileStructureShowParametersDefault != 0;
    public bool ShowSignalsAndVariables { get; set; } = AppInfo.HdlFileStructureShowSignalsDefault != 0;
    public bool ShowUserDefinedTypes { get; set; } = AppInfo.HdlFileStructureShowUserDefinedTypesDefault != 0;
    public bool ShowFunctions { get; set; } = AppInfo.HdlFileStructureShowFunctionsDefault != 0;
    public bool ShowTasks { get; set; } = AppInfo.HdlFileStructureShowTasksDefault != 0;
    public bool ShowProceduralBlocks { get; set; } = AppInfo.HdlFileStructureShowProceduralBlocksDefault != 0;
    public bool ShowInstances { get; set; } = AppInfo.HdlFileStructureShowInstancesDefault != 0;
    public bool ShowGenerateConstructs { get; set; } = AppInfo.HdlFileStructureShowGenerateDefault != 0;
    public bool ShowOtherDeclarations { get; set; } = AppInfo.HdlFileStructureShowOtherDefault != 0;
}
