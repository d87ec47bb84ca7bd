/*
 * Lists every main-window command once. Each entry pairs the name and gesture text shown to the
 * user with the key and modifiers that run it and the action taken on the window. The window binds
 * keys from this list, GestureFor fills tooltips by exact name, and the shortcuts help page
 * appends each entry that has a gesture, in list order. The gesture text is not derived from Key
 * and Modifiers, so changing one without the other makes the shown shortcut differ from the bound
 * one.
 */
using System.Windows;
using System.Windows.Input;

namespace TalnoLor;

/// <summary>The main window's commands and their shortcuts: the window binds each key from here, and tooltips show the gestures.</summary>
internal static class CommandCatalog
{
    /// <summary>
    /// One shared, empty RoutedEventArgs is reused for every Click handler run from a key, with the
    /// window passed as sender. This lets the menu handlers be called without a real click event.
    /// </summary>
    private static readonly RoutedEventArgs Args = new();

    /// <summary>
    /// Entries that share a key differ only by their modifiers. F7 checks the file and Shift+F7 the
    /// project, and Ctrl+F, Ctrl+Shift+F and Ctrl+Alt+F open three different searches. Where a
    /// key's name is not its character, the gesture text spells the character: "/" for Oem2, "="
    /// for OemPlus and "0" for D0. Paired commands share one method: line moves pass a flag, and
    /// tab and region cycling pass +1 or -1 as the direction. GestureFor takes the first entry with
    /// a matching name, so a repeated name hides the later entry.
    /// </summary>
    public static IReadOnlyList<CommandDescriptor> All { get; } = new CommandDescriptor[]
    {
        // Files and tabs
        new("New File", "Ctrl+N", Key.N, ModifierKeys.Control, w => w.OpenNewUntitledTab()),
        new("Open File", "Ctrl+O", Key.O, ModifierKeys.Control, w => w.Open_Click(w, Args)),
        new("Save", "Ctrl+S", Key.S, ModifierKeys.Control, w => w.Save_Click(w, Args)),
        new("Save All", "Ctrl+Shift+S", Key.S, ModifierKeys.Control | ModifierKeys.Shift, w => w.SaveAll_Click(w, Args)),
        new("Close Tab", "Ctrl+W", Key.W, ModifierKeys.Control, w => w.CloseTab_Click(w, Args)),
        new("Next Tab", "Ctrl+Tab", Key.Tab, ModifierKeys.Control, w => w.SwitchTabByOffset(1)),
        new("Previous Tab", "Ctrl+Shift+Tab", Key.Tab, ModifierKeys.Control | ModifierKeys.Shift, w => w.SwitchTabByOffset(-1)),

        // Editing
        new("Find", "Ctrl+F", Key.F, ModifierKeys.Control, w => w.ShowSearchBar()),
        new("Replace", "Ctrl+H", Key.H, ModifierKeys.Control, w => w.ShowReplaceBar()),
        new("Go to Line", "Ctrl+G", Key.G, ModifierKeys.Control, w => w.ShowGoToLineBar()),
        new("Toggle Line Comment", "Ctrl+/", Key.Oem2, ModifierKeys.Control, w => w.ToggleLineComment()),
        new("Delete Line", "Ctrl+Shift+K", Key.K, ModifierKeys.Control | ModifierKeys.Shift, w => w.DeleteCurrentLine()),
        new("Select Line", "Ctrl+L", Key.L, ModifierKeys.Control, w => w.SelectCurrentLine()),
        new("Move Line Up", "Alt+Up", Key.Up, ModifierKeys.Alt, w => w.MoveLine(up: true)),
        new("Move Line Down", "Alt+Down", Key.Down, ModifierKeys.Alt, w => w.MoveLine(up: false)),
        new("Insert Code Header", "Ctrl+Shift+H", Key.H, ModifierKeys.Control | ModifierKeys.Shift, w => w.InsertCodeHeaderCommand()),
        new("Generate Documentation", "Ctrl+Alt+D", Key.D, ModifierKeys.Control | ModifierKeys.Alt, w => w.GenerateDocumentationCommand()),
        new("Zoom In", "Ctrl+=", Key.OemPlus, ModifierKeys.Control, w => w.IncreaseEditorFontSize()),
        new("Zoom Out", "Ctrl+-", Key.OemMinus, ModifierKeys.Control, w => w.DecreaseEditorFontSize()),
        new("Reset Zoom", "Ctrl+0", Key.D0, ModifierKeys.Control, w => w.ResetEditorFontSize()),

        // Analysis
        new("Check File", "F7", Key.F7, ModifierKeys.None, w => w.CheckFileCommand()),
        new("Check Project", "Shift+F7", Key.F7, ModifierKeys.Shift, w => w.CheckProjectCommand()),
        new("Next Problem", "F8", Key.F8, ModifierKeys.None, w => w.NextProblemCommand()),
        new("Previous Problem", "Shift+F8", Key.F8, ModifierKeys.Shift, w => w.PreviousProblemCommand()),

        // Navigation and refactoring
        new("Go to Declaration", "F12", Key.F12, ModifierKeys.None, w => w.GoToDeclarationCommand()),
        new("Go Back", "Alt+Left", Key.Left, ModifierKeys.Alt, w => w.GoBackCommand()),
        new("Rename Symbol", "F2", Key.F2, ModifierKeys.None, w => w.RenameSymbolCommand()),
        new("Inspect Symbol", "Ctrl+Shift+I", Key.I, ModifierKeys.Control | ModifierKeys.Shift, w => w.InspectSymbolCommand()),
        new("Toggle Line Marker", "Ctrl+F2", Key.F2, ModifierKeys.Control, w => w.ToggleLineMarker()),
        new("Next Line Marker", "Ctrl+Alt+Down", Key.Down, ModifierKeys.Control | ModifierKeys.Alt, w => w.NavigateToNextMarker()),
        new("Previous Line Marker", "Ctrl+Alt+Up", Key.Up, ModifierKeys.Control | ModifierKeys.Alt, w => w.NavigateToPreviousMarker()),

        // Panels
        new("Toggle Folder Panel", "Ctrl+Shift+E", Key.E, ModifierKeys.Control | ModifierKeys.Shift, w => w.ToggleFolderPanelCommand()),
        new("Toggle Project Panel", "Ctrl+Shift+P", Key.P, ModifierKeys.Control | ModifierKeys.Shift, w => w.ToggleProjectPanelCommand()),
        new("Toggle Design Inspector", "Ctrl+Alt+I", Key.I, ModifierKeys.Control | ModifierKeys.Alt, w => w.ToggleDesignInspectorCommand()),
        new("Next Region", "F6", Key.F6, ModifierKeys.None, w => w.CycleFocusRegion(1)),
        new("Previous Region", "Shift+F6", Key.F6, ModifierKeys.Shift, w => w.CycleFocusRegion(-1)),
        new("Focus Editor", "Ctrl+Alt+E", Key.E, ModifierKeys.Control | ModifierKeys.Alt, w => w.FocusEditorCommand()),
        new("Search Folder", "Ctrl+Shift+F", Key.F, ModifierKeys.Control | ModifierKeys.Shift, w => w.FocusFolderSearchCommand()),
        new("Search Project", "Ctrl+Alt+F", Key.F, ModifierKeys.Control | ModifierKeys.Alt, w => w.FocusProjectSearchCommand()),
        new("Search Structure", "Ctrl+Alt+S", Key.S, ModifierKeys.Control | ModifierKeys.Alt, w => w.FocusStructureSearchCommand()),
        new("Search Console", "Ctrl+Alt+C", Key.C, ModifierKeys.Control | ModifierKeys.Alt, w => w.FocusConsoleSearchCommand()),
    };

    /// <summary>The gesture shown for the named command ("Ctrl+Shift+E"), or an empty string for a command without one.</summary>
    public static string GestureFor(string name) =>
        All.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal))?.Gesture ?? "";
}
