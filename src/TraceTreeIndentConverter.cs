using System;
using System.Globalization;
using System.Windows.Data;
namespace TalnoLor;

/// <summary>
/// Turns a nesting depth into a left indent as a double, for one-way bindings only.
/// </summary>
internal sealed class TraceTreeIndentConverter : IValueConverter
{
    // Indentation is capped: deeper nesting does not keep pushing text right.
    internal const int MaxIndentedDepth = 8;

    /// <summary>
    /// The depth is clamped to 0 through 8 before scaling. A depth of 12 indents the same as 8, and
    /// a depth of -2 gives 0.
    /// </summary>
    internal static double IndentFor(int depth)
        => Math.Clamp(depth, 0, MaxIndentedDepth) * Metrics.TreeIndentCompact;

    /// <summary>
    /// A value that is not an int is treated as depth 0.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => IndentFor(value is int depth ? depth : 0);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
