namespace TalnoLor;

using TalnoLor.Diagnostics;

/// <summary>
/// Builds the default file name for exporting a finite state machine (FSM) diagram, so the result
/// records which module and which state machine it depicts.
///
/// An explicit "module + state machine" name is unambiguous no matter which module or state
/// machine was opened last.
///
/// Deliberately free of WPF and of the extraction code, so it is testable without the app.
/// </summary>
internal static class FsmExportFileName
{
    /// <summary>
    /// The token that joins the module name and the state machine name.
    /// </summary>
    public const string Infix = "_FSM_";

    /// <summary>
    /// Returns the default file name for a FSM diagram, using the format's own extension
    /// (<c>.svg</c> interactive, <c>.png</c> picture).
    /// </summary>
    public static string For(string moduleName, string fsmName, FsmExportFormat format)
    {
        // Each part falls back on its own, so a module name that sanitizes to nothing still leaves
        // the FSM name in place. The infix itself is not passed through Sanitize.
        return Stem(moduleName, "module") + Infix + Stem(fsmName, "fsm") + Extension(format);
    }

    /// <summary>The file suffix of a format, including its dot — the single source of truth for it.</summary>
    public static string Extension(FsmExportFormat format)
    {
        // Every format other than Png maps to .svg.
        return format == FsmExportFormat.Png ? ".png" : ".svg";
    }

    /// <summary>
    /// Sanitizes one name the same way the per-module stem is sanitized, falling back to a fixed
    /// word only when sanitizing leaves nothing - so the whole scheme produces one character set.
    /// </summary>
    private static string Stem(string value, string fallback)
    {
        // The empty test is made on the sanitized result, so a name that sanitizes to nothing
        // still gets the fallback word.
        var sanitized = ExportFileNameBuilder.Sanitize(value);
        return sanitized.Length > 0 ? sanitized : fallback;
    }
}
