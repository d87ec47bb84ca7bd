namespace TalnoLor;

/// <summary>
/// Supported formats for exporting the FSM diagram view as an image.
/// </summary>
internal enum FsmExportFormat
{
    /// <summary>
    /// Svg is the zero value and so the default format.
    /// </summary>
    Svg,
    Png,
}
