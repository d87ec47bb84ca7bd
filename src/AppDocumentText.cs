/*
 * Produces the title and body text of each built-in document: the licence, the keyboard shortcuts
 * and the getting-started page. Title and Body switch on the same kind, so a kind with no branch
 * of its own gets the getting-started title and text together. The shortcut list is built once,
 * when the class is first used, from the editor's fixed keys followed by every catalog command
 * that has a gesture.
 */
namespace TalnoLor;

/// <summary>The titles and texts of the built-in documents: the licence from <see cref="AppInfo"/>, and the help pages.</summary>
internal static class AppDocumentText
{
    internal static string Title(AppDocumentKind kind) => kind switch
    {
        AppDocumentKind.License => AppInfo.LicenseName,
        AppDocumentKind.Shortcuts => "Keyboard Shortcuts",
        _ => "Getting Started with " + AppInfo.ProductName,
    };

    internal static string Body(AppDocumentKind kind) => kind switch
    {
        AppDocumentKind.License => License(),
        AppDocumentKind.Shortcuts => Shortcuts(),
        _ => GettingStarted(),
    };

    private static string License() => string.Join(Environment.NewLine, new[]
    {
        AppInfo.LicenseName,
        "",
        AppInfo.FullDisplayName + " - " + AppInfo.Edition,
        "Released " + AppInfo.ReleaseDate,
        "",
        AppInfo.ProductDescription,
        "",
        AppInfo.CopyrightLine,
        AppInfo.CompanyName,
        AppInfo.WebsiteUrl,
    });

    /// <summary>The shortcuts the editor binds and its menus show: the editor's own keys, then every gesture of <see cref="CommandCatalog"/>.</summary>
    private static readonly (string Gesture, string Command)[] ShortcutTable = new[]
    {
        ("Ctrl+Z", "Undo (a rename undoes as one step)"),
        ("Ctrl+Y", "Redo"),
        ("Ctrl+X / Ctrl+C / Ctrl+V", "Cut / Copy / Paste"),
        ("Ctrl+A", "Select all"),
        ("Ctrl+D", "Duplicate the current line"),
        ("Ctrl+Space", "Show completions"),
    }.Concat(CommandCatalog.All.Where(c => c.Gesture.Length > 0).Select(c => (c.Gesture, c.Name))).ToArray();

    /// <summary>
    /// Gestures are padded to 28 characters so that command names start in one column in a
    /// fixed-width font. For example, "F7" gains 26 spaces before "Check File". A gesture of 28 or
    /// more characters gets no gap before its name.
    /// </summary>
    private static string Shortcuts() => string.Join(Environment.NewLine,
        ShortcutTable.Select(s => s.Gesture.PadRight(28) + s.Command));

    private static string GettingStarted() => string.Join(Environment.NewLine, new[]
    {
        AppInfo.DisplayName + " - " + AppInfo.Tagline,
        "",
        "1. Create a project (Project > New Project) or open one (" + AppInfo.ProjectFileExtension + " files), or open a folder to browse its files.",
        "2. Add your Verilog, SystemVerilog or VHDL files to the project, and choose the top module.",
        "3. Edit: files are checked as you type; problems appear underlined and in the Problems panel.",
        "4. Check the whole project to see the design hierarchy, unresolved modules and cross-file problems.",
        "5. Use the Design Inspector, the file structure panel, Go to Declaration and Find References to move around the design.",
        "6. Rename symbols and apply quick fixes with a preview before anything changes.",
        "",
        "Help > Keyboard Shortcuts lists the editor's shortcuts.",
    });
}
