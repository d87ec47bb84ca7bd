/*
 * Keeps all Rename Symbol wording as constants and small formatting methods; callers pick a
 * constant, or pass names, file paths, line numbers and counts to a method, and show the string
 * that comes back. Some constants are not whole messages but fragments spliced into other
 * messages: the Why reasons go into UnaccountedOccurrence, the Since states into Stale, and the
 * History states into HistoryStale. Methods that print a count format it with the invariant
 * culture and choose singular or plural wording from that count.
 */
using System.Globalization;

namespace TalnoLor.Refactoring;

/// Wording for Rename Symbol. Every string a developer sees is here: the command,
/// the preview and the exact reason a rename cannot be applied.
internal static class RenameText
{
    /// <summary>
    /// In a WPF menu header the underscore marks the next letter as the access key, so E becomes
    /// the shortcut and the underscore is not shown; CommandName is the same wording without that
    /// marker.
    /// </summary>
    public const string CommandHeader = "R_ename Symbol...";
    public const string CommandName = "Rename Symbol";

    // --- Refusing, before anything is decided ---

    public const string NoSymbolAtPosition =
        "Place the cursor on a name to rename it.";

    public const string NotAnHdlFile =
        "This file type has no HDL symbols to rename.";

    public const string AnalysisChanged =
        "The document changed while it was being checked - run Rename Symbol again.";

    public const string ProjectCheckRequired =
        "Rename Symbol needs a current project analysis. Run Check Project (Shift+F7) and try again.";

    public const string Ambiguous =
        "Several declarations bind here. Choose one with Go to Declaration first, then rename it at its declaration.";

    // The reasons a use site exists but produced no symbol, shown in the refusal for
    // that site's file. Each names the construct the developer can see.
    public const string WhyMemberOrHierarchical = "a member or hierarchical reference";
    public const string WhyDirective            = "inside a compiler directive or macro body";
    /// <summary>
    /// Each reason is read straight after "is" in UnaccountedOccurrence, so it has to work as a
    /// noun phrase or a prepositional phrase.
    /// </summary>
    public const string WhyUnbound              =
        "an identifier the current analysis did not resolve (an inactive conditional region, a defparam, a bind, or a construct the index does not record)";
    public const string WhyUnresolvedInstance   =
        "a port or parameter name of an instance whose module the project did not resolve";

    /// <summary>
    /// The label is lowered with the invariant culture so it reads mid-sentence; kindLabel
    /// "Typedef" with name "t" gives "'t' is a typedef." followed by the list of supported kinds.
    /// </summary>
    public static string UnsupportedKind(string kindLabel, string name) =>
        $"'{name}' is a {kindLabel.ToLowerInvariant()}. Rename Symbol supports signals, variables, ports, " +
        $"parameters, local parameters, modules, tasks and functions declared in a module.";

    public static string UnsupportedScope(string name, string scopePath) =>
        $"'{name}' is declared in '{scopePath}'. Rename Symbol supports symbols declared in a module; " +
        $"uses of a package, interface or class member in other files are not indexed, so renaming one could leave references behind.";

    public static string Unresolved(string name) =>
        $"'{name}' is not bound to a declaration by the current analysis, so it cannot be renamed safely.";

    /// <summary>
    /// The line number here is a plain interpolation, so it uses the current culture, unlike the
    /// count messages below, which go through string.Create.
    /// </summary>
    public static string SiteNotLocated(string name, string file, int line) =>
        $"The analysis recorded a reference to '{name}' at {file}:{line} but the identifier could not be " +
        $"located on that line unambiguously.";

    public static string SiteInMacroExpansion(string name, string file, int line) =>
        $"A reference to '{name}' at {file}:{line} comes from a macro expansion; the text is not in the source.";

    public static string FileNotAvailable(string file) =>
        $"{file} could not be read, so its occurrences cannot be verified.";

    /// <summary>
    /// The doubled braces leave a literal {0} in the result rather than a name; this method fills
    /// in only the file.
    /// </summary>
    public static string FileNotAnalysed(string file) =>
        $"{file} contains '{{0}}' but has no current analysis, so its occurrences cannot be verified. " +
        $"Check the project and try again.";

    public static string UnaccountedOccurrence(string name, string file, int line, string why) =>
        $"'{name}' at {file}:{line} is {why}, which the analysis did not bind to any declaration.";

    /// <summary>
    /// The name appears twice, the second time after a dot, so the port "d" shows up as ".d" in the
    /// shorthand wording.
    /// </summary>
    public static string ImplicitConnection(string name, string file, int line, string instance) =>
        $"Port '{name}' is connected by name at {file}:{line} ('{instance}' uses .* or the .{name} shorthand); " +
        $"renaming the port alone would silently disconnect it.";

    public static string SharedFragment(string name, string file, int line, string otherSymbolScope) =>
        $"'{name}' at {file}:{line} is bound to a different declaration ({otherSymbolScope}) when that file is " +
        $"included elsewhere, so one edit would change two symbols.";

    public static string DefinitionNotMatched(string name) =>
        $"The declaration of '{name}' could not be matched in the project index.";

    // --- New name ---

    public const string NameEmpty = "Enter a new name.";

    public const string NameNotIdentifier =
        "A name starts with a letter or underscore and continues with letters, digits, underscores or $.";

    public static string NameReserved(string name, string dialect) =>
        $"'{name}' is a reserved word in {dialect}.";

    public static string NameUnchanged(string name) =>
        $"'{name}' is already the symbol's name.";

    /// <summary>
    /// The kind label is lowered in the same way as in UnsupportedKind, so it reads mid-sentence.
    /// </summary>
    public static string NameCollides(string name, string kindLabel, string scopePath, string file, int line) =>
        $"'{name}' is already declared ({kindLabel.ToLowerInvariant()} in {scopePath}, {file}:{line}); " +
        $"the rename would create a duplicate or change which declaration a reference binds to.";

    public static string NameCapturesReference(string name, string file, int line, string scopePath) =>
        $"'{name}' is declared in {scopePath} ({file}:{line}), which would capture the renamed reference there.";

    public static string NameIsDesignUnit(string name) =>
        $"A module, interface or package named '{name}' already exists in the project.";

    public static string NameIsImported(string name, string module) =>
        $"'{name}' is imported into module {module} from a package; the rename would shadow it.";

    /// <summary>
    /// string.Create with the invariant culture formats the count the same way in every locale; 1
    /// gives "(1 file)", while 0 or 3 take "files".
    /// </summary>
    public static string ScopeActiveDesign(string top, int files) =>
        string.Create(CultureInfo.InvariantCulture,
            $"Scope: active design '{top}' ({files} {(files == 1 ? "file" : "files")})");

    /// <summary>
    /// The verb agrees with the count, so the wording is "file was" for 1 and "files were" for any
    /// other count.
    /// </summary>
    public static string ScannedNote(int files) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{files} project {(files == 1 ? "file was" : "files were")} scanned for other occurrences of the name; every one is accounted for.");

    /// <summary>
    /// The site count and the file count choose singular or plural on their own: 1 and 1 give "1
    /// occurrence in 1 file", and 5 and 2 give "5 occurrences in 2 files".
    /// </summary>
    public static string Applied(string oldName, string newName, int files, int sites) =>
        string.Create(CultureInfo.InvariantCulture,
            $"Renamed '{oldName}' to '{newName}': {sites} {(sites == 1 ? "occurrence" : "occurrences")} in {files} {(files == 1 ? "file" : "files")}.");

    public static string Undone(string oldName, string newName, int files) =>
        string.Create(CultureInfo.InvariantCulture,
            $"Rename of '{oldName}' to '{newName}' undone in {files} {(files == 1 ? "file" : "files")}.");

    public static string Redone(string oldName, string newName, int files) =>
        string.Create(CultureInfo.InvariantCulture,
            $"Rename of '{oldName}' to '{newName}' redone in {files} {(files == 1 ? "file" : "files")}.");

    public const string StaleTitle    = "Rename Symbol";
    /// <summary>
    /// These states fill the what slot of Stale after the file name; Stale("a.sv", DeletedSince)
    /// reads "a.sv was deleted or moved since the preview was prepared. Nothing was changed. Run
    /// Rename Symbol again."
    /// </summary>
    public const string ChangedSince  = "changed";
    public const string OpenedSince   = "was opened in the editor";
    public const string ClosedSince   = "was closed in the editor";
    public const string DeletedSince  = "was deleted or moved";
    public const string ReadOnly      = "is read-only";
    public const string BuffersUntouched = "No open editor buffer was changed.";

    // Scope notes shown with the preview.
    public const string ScopeThisFile =
        "Scope: this file";
    public const string ScopeWholeProject =
        "Scope: the whole project (no top module is selected)";
    public const string NoProjectNote =
        "No project is open, so only this file was examined. Other files that use this name were not checked.";
    public const string PositionalOverrideNote =
        "Positional parameter overrides and positional port connections name nothing and are left unchanged.";

    public static string Stale(string file, string what) =>
        $"{file} {what} since the preview was prepared. Nothing was changed. Run Rename Symbol again.";

    /// <summary>
    /// The detail text is appended after the colon exactly as passed, and WriteFailed does the
    /// same.
    /// </summary>
    public static string NotWritable(string file, string detail) =>
        $"{file} cannot be written: {detail}";

    public static string WriteFailed(string file, string detail) =>
        $"Writing {file} failed: {detail}";

    /// <summary>
    /// Both the noun and the verb follow the count: 1 gives "The 1 file written before it was
    /// restored.", while 0 or 2 use "files ... were".
    /// </summary>
    public static string RolledBack(int restored) =>
        string.Create(CultureInfo.InvariantCulture,
            $"The {restored} {(restored == 1 ? "file" : "files")} written before it {(restored == 1 ? "was" : "were")} restored.");

    /// <summary>
    /// The file list is joined in as one ready-made string, so any separators between the paths
    /// come from the caller.
    /// </summary>
    public static string NotRestored(string files) =>
        "These files could not be restored and now hold the renamed text: " + files + ". Restore them from the editor or source control.";

    public const string HistoryThisFileOnly =
        "Undo it in this file only? The other files keep the renamed text, so the project will not be consistent until you fix them by hand.";
    /// <summary>
    /// These fill the what slot of HistoryStale; with op "undone" and file "b.sv", HistoryEdited
    /// gives "The rename cannot be undone as one operation: b.sv has been edited since. Nothing was
    /// changed."
    /// </summary>
    public const string HistoryEdited = "has been edited";
    public const string HistoryVerify = "no longer holds the text the rename left";

    /// <summary>
    /// The op text is placed directly after "cannot be", so it has to be a past participle for the
    /// sentence to read correctly.
    /// </summary>
    public static string HistoryStale(string op, string file, string what) =>
        $"The rename cannot be {op} as one operation: {file} {what} since. Nothing was changed.";
}
