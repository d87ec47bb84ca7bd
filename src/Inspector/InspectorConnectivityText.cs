/*
 * User-facing text for the inspector's connectivity view: notes on what static elaboration, port
 * mappings and unknown widths do and do not establish, plus the label of a copy-path action.
 */
namespace TalnoLor.Inspector;

internal static class InspectorConnectivityText
{
    public const string StaticElaborationNote = "Values come from static elaboration of the project source. Elaboration resolves parameters and widths; it does not execute the design, and says nothing about behaviour at run time.";
    public const string PortMappingNote = "Connections are read from the instantiation as written. RTLStation reports them; it does not check here whether a connection is correct.";
    public const string WidthUnknownNote = "A width shown as unknown or unresolved was not determined by the analysis. It is never reported as a number the engine did not produce.";
    public const string CopyPathAction = "Copy Full Path";
}
