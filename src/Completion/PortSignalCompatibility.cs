using System.Globalization;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Completion;

/// <summary>Judges whether a signal fits the port it would be connected to, from the declared types and ranges.</summary>
internal static class PortSignalCompatibility
{
    /// <summary>
    /// <see cref="PortSignalFit.Match"/> when both widths are known and equal (or both name the same interface),
    /// <see cref="PortSignalFit.Mismatch"/> when they are known and differ, else <see cref="PortSignalFit.Unknown"/>.
    /// </summary>
    public static PortSignalFit Classify(HdlSymbol port, HdlSymbol candidate, HdlScope candidateScope,
        IReadOnlySet<string> interfaceNames, bool analysisIsCurrent)
    {
        if (!analysisIsCurrent) return PortSignalFit.Unknown;

        bool portIsInterface = interfaceNames.Contains(port.DataTypeText);
        bool candidateIsInterface = interfaceNames.Contains(candidate.DataTypeText);
        if (portIsInterface || candidateIsInterface)
        {
            return portIsInterface && candidateIsInterface
                   && string.Equals(port.DataTypeText, candidate.DataTypeText, StringComparison.Ordinal)
                ? PortSignalFit.Match
                : PortSignalFit.Mismatch;
        }

        int? portWidth = WidthOf(port, port.DeclaringScope);
        int? candidateWidth = WidthOf(candidate, candidateScope);
        if (portWidth is null || candidateWidth is null) return PortSignalFit.Unknown;
        return portWidth == candidateWidth ? PortSignalFit.Match : PortSignalFit.Mismatch;
    }

    private static int? WidthOf(HdlSymbol symbol, HdlScope? scope)
    {
        string range = symbol.RangeText.Trim();
        if (range.Length == 0)
        {
            return symbol.DataTypeText switch
            {
                "" or "wire" or "reg" or "logic" or "bit" or "tri" or "wand" or "wor" => 1,
                "byte" => 8,
                "shortint" => 16,
                "int" or "integer" => 32,
                "longint" => 64,
                _ => null
            };
        }
        if (!range.StartsWith('[') || !range.EndsWith(']') || range.IndexOf('[', 1) >= 0) return null;
        string[] bounds = range[1..^1].Split(':');
        if (bounds.Length != 2) return null;
        int? left = Value(bounds[0], scope);
        int? right = Value(bounds[1], scope);
        return left is null || right is null ? null : Math.Abs(left.Value - right.Value) + 1;
    }

    /// <summary>A bound written as a decimal number, or as a parameter whose value is one.</summary>
    private static int? Value(string text, HdlScope? scope)
    {
        text = text.Trim();
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)) return number;
        HdlSymbol? parameter = scope?.Resolve(text);
        return parameter is { IsParameterLike: true }
               && int.TryParse(parameter.ValueText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : null;
    }
}
