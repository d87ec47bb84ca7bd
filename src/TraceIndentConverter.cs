/*
 * Turns a nesting depth into a left-only Thickness of depth times Metrics.TreeIndentCompact. A
 * value that is not an int, or a depth of zero or less, gives no indent. There is no upper limit,
 * and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
namespace TalnoLor;

internal sealed class TraceIndentConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        int depth = value is int i ? i : 0;
        return new Thickness(depth <= 0 ? 0 : depth * Metrics.TreeIndentCompact, 0, 0, 0);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
