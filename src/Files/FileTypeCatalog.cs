/*
 * Maps each known file extension to a description, category, project role, dialog group, content
 * kind and, for some rows, a language, and builds the Windows file dialog filter strings from
 * those rows. Find matches a path's extension against the table exactly, ignoring case, and the
 * categorize, open-check, default-extension and save-index queries all go through the table.
 * BuildFilter turns a set of rows and a list of groups into the dialog's "label|patterns" pairs.
 * Table order sets the pattern order inside each entry and which row answers DefaultExtension,
 * while SaveGroups order sets both the save filter and the indices SaveFilterIndexFor returns.
 */
namespace TalnoLor.Files;

/// <summary>
/// The exact-extension table of every file type RTLStation knows: what it is, how the project
/// treats it, and how the open and save dialogs group it.
/// </summary>
internal static class FileTypeCatalog
{
    /// <summary>
    /// Appended as the last entry of every filter, so any file can still be chosen.
    /// </summary>
    private const string AllFilesFilter = "All files (*.*)|*.*";

    /// <summary>
    /// Find and DefaultExtension take the first matching row, so the order decides the results:
    /// DefaultExtension(Verilog) gives ".v" rather than ".vh", and VHDL gives ".vhd" rather than
    /// ".vhdl". The project row uses FileDialogGroup.None, so it is left out of every group entry
    /// but still appears in the open dialog's combined entry.
    /// </summary>
    private static readonly FileTypeDefinition[] Definitions =
    {
        new(".v", "Verilog source", FileTypeCategory.Hdl, RtlProjectFileRole.VerilogSource, FileDialogGroup.Verilog, FileContentKind.Text, RtlLanguage.Verilog),
        new(".vh", "Verilog header", FileTypeCategory.Hdl, RtlProjectFileRole.VerilogHeader, FileDialogGroup.Verilog, FileContentKind.Text, RtlLanguage.Verilog),
        new(".tsk", "Verilog task file", FileTypeCategory.Hdl, RtlProjectFileRole.VerilogTaskFile, FileDialogGroup.Verilog, FileContentKind.Text, RtlLanguage.Verilog),
        new(".sv", "SystemVerilog source", FileTypeCategory.Hdl, RtlProjectFileRole.SystemVerilogSource, FileDialogGroup.SystemVerilog, FileContentKind.Text, RtlLanguage.SystemVerilog),
        new(".svh", "SystemVerilog header", FileTypeCategory.Hdl, RtlProjectFileRole.SystemVerilogHeader, FileDialogGroup.SystemVerilog, FileContentKind.Text, RtlLanguage.SystemVerilog),
        new(".vhd", "VHDL source", FileTypeCategory.Hdl, RtlProjectFileRole.VhdlSource, FileDialogGroup.Vhdl, FileContentKind.Text, RtlLanguage.Vhdl),
        new(".vhdl", "VHDL source", FileTypeCategory.Hdl, RtlProjectFileRole.VhdlSource, FileDialogGroup.Vhdl, FileContentKind.Text, RtlLanguage.Vhdl),
        new(".rtlstation", "RTLStation project", FileTypeCategory.ProjectFile, RtlProjectFileRole.ProjectMetadata, FileDialogGroup.None, FileContentKind.Text),
        new(".xdc", "Xilinx design constraints", FileTypeCategory.ProjectFile, RtlProjectFileRole.ConstraintFile, FileDialogGroup.ConstraintAndTool, FileContentKind.Text, RtlLanguage.Constraint),
        new(".sdc", "Synopsys design constraints", FileTypeCategory.ProjectFile, RtlProjectFileRole.ConstraintFile, FileDialogGroup.ConstraintAndTool, FileContentKind.Text, RtlLanguage.Constraint),
        new(".ucf", "User constraints", FileTypeCategory.ProjectFile, RtlProjectFileRole.ConstraintFile, FileDialogGroup.ConstraintAndTool, FileContentKind.Text, RtlLanguage.Constraint),
        new(".tcl", "Tcl script", FileTypeCategory.FpgaSupport, RtlProjectFileRole.ToolScript, FileDialogGroup.ConstraintAndTool, FileContentKind.Text),
        new(".f", "File list", FileTypeCategory.FpgaSupport, RtlProjectFileRole.ToolScript, FileDialogGroup.ConstraintAndTool, FileContentKind.Text),
        new(".vc", "File list", FileTypeCategory.FpgaSupport, RtlProjectFileRole.ToolScript, FileDialogGroup.ConstraintAndTool, FileContentKind.Text),
        new(".qsf", "Quartus settings", FileTypeCategory.FpgaSupport, RtlProjectFileRole.VendorProjectConfig, FileDialogGroup.ConstraintAndTool, FileContentKind.Text),
        new(".qpf", "Quartus project", FileTypeCategory.FpgaSupport, RtlProjectFileRole.VendorProjectConfig, FileDialogGroup.ConstraintAndTool, FileContentKind.Text),
        new(".xci", "Xilinx IP metadata", FileTypeCategory.FpgaSupport, RtlProjectFileRole.IpMetadata, FileDialogGroup.ConstraintAndTool, FileContentKind.Text),
        new(".qip", "Quartus IP metadata", FileTypeCategory.FpgaSupport, RtlProjectFileRole.IpMetadata, FileDialogGroup.ConstraintAndTool, FileContentKind.Text),
        new(".hex", "Hex firmware image", FileTypeCategory.FirmwareText, RtlProjectFileRole.FirmwareImage, FileDialogGroup.FirmwareAndMemory, FileContentKind.Text),
        new(".mem", "Memory initialization", FileTypeCategory.MemoryInitialization, RtlProjectFileRole.MemoryInitialization, FileDialogGroup.FirmwareAndMemory, FileContentKind.Text),
        new(".mif", "Memory initialization", FileTypeCategory.MemoryInitialization, RtlProjectFileRole.MemoryInitialization, FileDialogGroup.FirmwareAndMemory, FileContentKind.Text),
        new(".coe", "Coefficient file", FileTypeCategory.MemoryInitialization, RtlProjectFileRole.MemoryInitialization, FileDialogGroup.FirmwareAndMemory, FileContentKind.Text),
        new(".bin", "Binary image", FileTypeCategory.Binary, RtlProjectFileRole.BinaryImage, FileDialogGroup.Binary, FileContentKind.Binary),
        new(".bit", "Bitstream", FileTypeCategory.Binary, RtlProjectFileRole.BinaryImage, FileDialogGroup.Binary, FileContentKind.Binary),
        new(".rbf", "Raw binary bitstream", FileTypeCategory.Binary, RtlProjectFileRole.BinaryImage, FileDialogGroup.Binary, FileContentKind.Binary),
        new(".txt", "Text", FileTypeCategory.Text, RtlProjectFileRole.Unsupported, FileDialogGroup.Text, FileContentKind.Text),
        new(".md", "Markdown", FileTypeCategory.Text, RtlProjectFileRole.Unsupported, FileDialogGroup.Text, FileContentKind.Text),
        new(".json", "JSON", FileTypeCategory.Text, RtlProjectFileRole.Unsupported, FileDialogGroup.Text, FileContentKind.Text),
        new(".yaml", "YAML", FileTypeCategory.Text, RtlProjectFileRole.Unsupported, FileDialogGroup.Text, FileContentKind.Text),
        new(".yml", "YAML", FileTypeCategory.Text, RtlProjectFileRole.Unsupported, FileDialogGroup.Text, FileContentKind.Text),
        new(".log", "Log", FileTypeCategory.Text, RtlProjectFileRole.Unsupported, FileDialogGroup.Text, FileContentKind.Text),
        new(".csv", "Comma-separated values", FileTypeCategory.Text, RtlProjectFileRole.Unsupported, FileDialogGroup.Text, FileContentKind.Text),
    };

    /// <summary>
    /// The save filter's entries follow this order, and SaveFilterIndexFor counts positions in it,
    /// so reordering shifts the indices. Binary is absent, so the text save dialog offers no binary
    /// entry; the open dialog appends it.
    /// </summary>
    private static readonly FileDialogGroup[] SaveGroups =
    {
        FileDialogGroup.Verilog, FileDialogGroup.SystemVerilog, FileDialogGroup.Vhdl,
        FileDialogGroup.ConstraintAndTool, FileDialogGroup.FirmwareAndMemory, FileDialogGroup.Text,
    };

    /// <summary>Every catalogued type, in table order.</summary>
    public static IReadOnlyList<FileTypeDefinition> All => Definitions;

    /// <summary>The definition for a path's extension (exact, case-insensitive), or null.</summary>
    public static FileTypeDefinition? Find(string? path)
    {
        // A null or empty path matches nothing.
        if (string.IsNullOrEmpty(path)) return null;
        string extension;
        // GetExtension keeps the dot and takes only the last one, so "top.SV" gives ".SV" and
        // "a.tar.v" gives ".v". A name with no extension gives "", which matches no row. An
        // ArgumentException is treated as no match.
        try { extension = Path.GetExtension(path); }
        catch (ArgumentException) { return null; }
        // A linear scan of about thirty rows; the first case-insensitive match wins.
        return Definitions.FirstOrDefault(d => string.Equals(d.Extension, extension, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The category of a path by its extension alone.</summary>
    public static FileTypeCategory Categorize(string? path) => Find(path)?.Category ?? FileTypeCategory.Unsupported;

    /// <summary>The extensions whose definition matches, in table order.</summary>
    public static IReadOnlyList<string> Extensions(Func<FileTypeDefinition, bool> predicate) =>
        Definitions.Where(predicate).Select(d => d.Extension).ToArray();

    /// <summary>Whether the workspace opens the path: as text, or in the hex viewer for binary types.</summary>
    public static bool CanOpenInWorkspace(string? path) => Find(path) is not null;

    /// <summary>The extension a new file of the language gets, or null.</summary>
    public static string? DefaultExtension(RtlLanguage? language) =>
        language is null ? null : Definitions.FirstOrDefault(d => d.Language == language)?.Extension;

    /// <summary>The open dialog's filter: every supported type, then each group, then all files.</summary>
    public static string BuildOpenDialogFilter() =>
        BuildFilter("All supported files", Definitions, SaveGroups.Append(FileDialogGroup.Binary));

    /// <summary>The save dialog's filter: each text group, then all files.</summary>
    public static string BuildSaveDialogFilter() => BuildFilter(null, Definitions, SaveGroups);

    /// <summary>The add-files filter: the types a project admits.</summary>
    public static string BuildProjectAddFilesFilter() =>
        BuildFilter("Project files", Definitions.Where(IsProjectAdmissible), Array.Empty<FileDialogGroup>());

    /// <summary>The hex viewer's save-as filter.</summary>
    public static string BuildBinarySaveDialogFilter() =>
        BuildFilter(null, Definitions, new[] { FileDialogGroup.Binary, FileDialogGroup.FirmwareAndMemory });

    /// <summary>The 1-based index in <see cref="BuildSaveDialogFilter"/> of the group holding the file's extension, or 0.</summary>
    public static int SaveFilterIndexFor(string? fileName)
    {
        // Traced: "top.vhd" gives group Vhdl at position 2, so the result is 3. A ".bin" file,
        // whose Binary group is not in SaveGroups, returns 0, and so does an unknown extension or
        // the project file with group None.
        var group = Find(fileName)?.DialogGroup;
        // The result is 1-based because the save filter has no combined entry ahead of the groups,
        // so entry 1 is Verilog.
        int index = group is null ? -1 : Array.IndexOf(SaveGroups, group.Value);
        // Any miss gives 0; callers get no negative index.
        return index < 0 ? 0 : index + 1;
    }

    /// <summary>
    /// Admits HDL, constraint, tool, vendor, IP, firmware, memory and binary rows. Plain text types
    /// are excluded by category. The project file passes the category test as ProjectFile but is
    /// excluded by its ProjectMetadata role.
    /// </summary>
    private static bool IsProjectAdmissible(FileTypeDefinition d) =>
        d.Category is not (FileTypeCategory.Text or FileTypeCategory.Unsupported)
        && d.ProjectRole is not (RtlProjectFileRole.ProjectMetadata or RtlProjectFileRole.Unsupported);

    /// <summary>
    /// With a combined label, one entry listing every given row comes first. Then comes one entry
    /// per group that has members in the given rows, in the order of the groups, and the all-files
    /// entry always comes last.
    /// </summary>
    private static string BuildFilter(string? combinedLabel, IEnumerable<FileTypeDefinition> types, IEnumerable<FileDialogGroup> groups)
    {
        var parts = new List<string>();
        // Materialised once because the rows are enumerated again for every group, and a caller
        // may pass a lazy Where.
        var list = types.ToList();
        if (combinedLabel is not null)
            parts.Add(Entry(combinedLabel, list));
        foreach (var group in groups)
        {
            // Filters the given rows, not the whole table, so the add-files filter, which passes
            // no groups, is just its combined entry followed by all files.
            var members = list.Where(d => d.DialogGroup == group).ToList();
            // A group with no member among the given rows is skipped rather than shown empty.
            if (members.Count > 0)
                parts.Add(Entry(GroupLabel(group), members));
        }
        // Without this, a dialog limited to the listed patterns would hide every other file.
        parts.Add(AllFilesFilter);
        return string.Join("|", parts);
    }

    /// <summary>
    /// Traced for the Verilog group: the rows .v, .vh and .tsk give "Verilog
    /// (*.v;*.vh;*.tsk)|*.v;*.vh;*.tsk", which is the display text followed by the patterns the
    /// dialog applies.
    /// </summary>
    private static string Entry(string label, IEnumerable<FileTypeDefinition> members)
    {
        string patterns = string.Join(";", members.Select(d => "*" + d.Extension));
        return $"{label} ({patterns})|{patterns}";
    }

    /// <summary>
    /// Groups without a label of their own fall back to the enum name.
    /// </summary>
    private static string GroupLabel(FileDialogGroup group) => group switch
    {
        FileDialogGroup.Verilog => "Verilog",
        FileDialogGroup.SystemVerilog => "SystemVerilog",
        FileDialogGroup.Vhdl => "VHDL",
        FileDialogGroup.ConstraintAndTool => "Constraints and tool files",
        FileDialogGroup.FirmwareAndMemory => "Firmware and memory files",
        FileDialogGroup.Binary => "Binary files",
        FileDialogGroup.Text => "Text files",
        _ => group.ToString(),
    };
}
