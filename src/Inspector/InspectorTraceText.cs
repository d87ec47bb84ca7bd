/*
 * Messages the trace view shows: a note that trace steps come from static analysis, and
 * explanations for a signal missing from the project analysis, an item that is not a signal, and a
 * signal declared outside the active design.
 */
namespace TalnoLor.Inspector;

internal static class InspectorTraceText
{
    public const string StaticNote = "Each step is an instance port mapping or a signal reference the project analysis recorded. Established by static analysis; not a simulation, and not a statement about behaviour at run time.";
    public const string NeedsProjectAnalysis = "The project analysis does not include this signal. Run Check Project (Shift+F7), then select the signal again.";
    public const string NotASignal = "The Trace view follows signals and ports. It does not apply to this item.";
    public const string OutsideActiveDesign = "This signal is declared in a file outside the active design, so the trace does not follow it. Change the top module, or enable \"Analyze files outside the active design\" in Settings, then run Check Project (Shift+F7).";
}
