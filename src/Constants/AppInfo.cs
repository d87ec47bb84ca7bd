namespace TalnoLor;

/// <summary>
/// Single source of truth for all product branding information.
/// </summary>
internal static class AppInfo
{
    /// <summary>Marketing product name without the release year. Never repeat this together with <see cref="Release"/>.</summary>
    public const string ProductName = "RTLStation";

    /// <summary>Release name/year (for example "2026.3"). Single authoritative release value.</summary>
    public const string Release = "2026.3";

    /// <summary>Numeric Windows/PE version (no embedded product name or release suffix).</summary>
    public const string Version = "1.0.74";

    /// <summary>File version used by project/MSBuild properties (must stay synchronized with Version).</summary>
    public const string FileVersion = "1.0.74.0";

    /// <summary>Edition shown alongside the version (for example "BETA Free").</summary>
    public const string Edition = "BETA Free";

    /// <summary>Build/release date string in ISO format.</summary>
    public const string ReleaseDate = "2026-10-28";

    /// <summary>User-visible marketing label ("RTLStation 2026.3").</summary>
    public const string DisplayName = $"{ProductName} {Release}";

    /// <summary>Full product identity for About dialogs ("RTLStation 2026.3 (v1.0.74)"). Presentation only.</summary>
    public const string FullDisplayName = $"{ProductName} {Release} (v{Version})";

    /// <summary>Company / organization name. Single source of truth for the About dialog and installer.</summary>
    public const string CompanyName = "Pridanor Semiconductor Solutions";

    /// <summary>Author / product team credit.</summary>
    public const string Author = "Pridanor Semiconductor Solutions Team";

    /// <summary>Single canonical copyright line used everywhere (About, installer, README).</summary>
    public const string CopyrightLine = "Copyright (c) 2026 Pridanor Semiconductor Solutions Team";

    /// <summary>Official website, short form (make clickable where used).</summary>
    public const string WebsiteDisplay = "habakasemiconductor.example";

    /// <summary>Official website address.</summary>
    public const string WebsiteUrl = "https://habakasemiconductor.example";

    /// <summary>Default visibility settings of the HDL file structure view (1 shown, 0 hidden).</summary>
    public const int HdlFileStructureShowDesignUnitsDefault = 1;
    /// <summary>
    /// Each default is 1 to show or 0 to hide its category in the HDL file structure view.
    /// </summary>
    public const int HdlFileStructureShowPackagesDefault = 1;
    public const int HdlFileStructureShowInterfacesDefault = 1;
    /// <summary>
    /// Ports, parameters, signals and user-defined types start hidden; every other category starts
    /// shown.
    /// </summary>
    public const int HdlFileStructureShowPortsDefault = 0;
    public const int HdlFileStructureShowParametersDefault = 0;
    public const int HdlFileStructureShowSignalsDefault = 0;
    public const int HdlFileStructureShowUserDefinedTypesDefault = 0;
    public const int HdlFileStructureShowFunctionsDefault = 1;
    public const int HdlFileStructureShowTasksDefault = 1;
    public const int HdlFileStructureShowProceduralBlocksDefault = 1;
    public const int HdlFileStructureShowInstancesDefault = 1;
    public const int HdlFileStructureShowGenerateDefault = 1;
    public const int HdlFileStructureShowOtherDefault = 1;

    /// <summary>
    /// Long-form description text. Unlike FileDescription, which reuses DisplayName, it holds no
    /// release value.
    /// </summary>
    public const string ProductDescription =
        "RTLStation is a Windows desktop RTL IDE for Verilog, SystemVerilog and VHDL: a professional HDL editor with real-time static analysis and project-aware development tools, working fully offline.";

    /// <summary>Short slogan/tagline.</summary>
    public const string Tagline = "A modern IDE for RTL development.";

    /// <summary>Windows file description metadata. Never repeats CompanyName/ProductName/version/author.</summary>
    public const string FileDescription = DisplayName;

    /// <summary>Display name of the project file type.</summary>
    public const string ProjectFileTypeDisplayName = "RTLStation Project";

    /// <summary>Extension for a saved project/design file.</summary>
    public const string ProjectFileExtension = ".rtlstation";

    /// <summary>Per-user application data folder for the current product.</summary>
    public const string AppDataFolderName = "RTLStation";

    /// <summary>Legacy per-user application data folder from the original prototype (migration source only).</summary>
    public const string LegacyAppDataFolderName = "DraviLia";

    /// <summary>Named contractual agreement for this product (for the About dialog).</summary>
    public const string LicenseName = "RTLStation Beta Software License Agreement";
}
