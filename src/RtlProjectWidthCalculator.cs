/*
 * Computes bit widths for project ports, signals and connection expressions by evaluating range
 * bounds through RtlProjectConstantEvaluator, using the instance's parameter values and the
 * module's constant functions. A port's width combines its packed dimensions, its range, and the
 * element width of a built-in type or a package typedef. A connection's width is found by walking
 * down through parentheses, concatenations and replications. Any bound that cannot be evaluated,
 * any unknown type and any ambiguous typedef makes the whole result null rather than a guess, so
 * callers must read null as unknown.
 */
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor;

/// <summary>
/// Bit widths of ports, signals and connected expressions under a module's parameter values;
/// null wherever a width cannot be known for certain.
/// </summary>
internal static class RtlProjectWidthCalculator
{
    /// <summary>
    /// Element width and default signedness of each built-in type: the net kinds and the 1-bit
    /// scalars give 1, and the integer atoms give their fixed sizes.
    /// </summary>
    private static readonly Dictionary<string, (long Width, bool Signed)> BuiltInTypes = new(StringComparer.Ordinal)
    {
        ["wire"] = (1, false), ["reg"] = (1, false), ["logic"] = (1, false), ["bit"] = (1, false),
        ["tri"] = (1, false), ["wand"] = (1, false), ["wor"] = (1, false), ["uwire"] = (1, false),
        ["byte"] = (8, true), ["shortint"] = (16, true), ["int"] = (32, true), ["integer"] = (32, true),
        ["longint"] = (64, true), ["time"] = (64, false),
    };

    /// <summary>The port's width: its packed dimensions, else its range, else its named or built-in type.</summary>
    public static long? ComputePortTypeWidth(
        RtlProjectPortDeclaration port,
        IReadOnlyDictionary<string, long?> parameters,
        RtlProjectModuleIndex? index,
        RtlProjectModuleDefinition? definition)
    {
        var functions = definition?.ConstantFunctions;
        // With more than one packed dimension the width is the product of the dimension widths;
        // [3:0][7:0] gives 4 * 8 = 32. A single unknown dimension makes the whole width null.
        if (port.PackedDimensions is { Count: > 1 } dimensions)
        {
            long total = 1;
            foreach (var dimension in dimensions)
            {
                if (RangeWidth(dimension, parameters, functions) is not { } width)
                    return null;
                total *= width;
            }
            return total;
        }
        var typeName = BaseTypeName(port.TypeText);
        // A range is multiplied by the element width, and a missing type counts as 1. So 'logic
        // [7:0]' gives 8 * 1 = 8 and 'int [1:0]' gives 2 * 32 = 64.
        if (port.RangeExpression is not null)
            return RangeWidth(port.RangeExpression, parameters, functions) is { } rangeWidth
                ? rangeWidth * ElementWidth(typeName, index, parameters, functions, 1)
                : null;
        // Without a range, a built-in or typedef name gives its element width and a port with no
        // type text is 1 bit. A name that cannot be resolved stays null.
        return ElementWidth(typeName, index, parameters, functions, null) ?? (typeName is null ? 1 : null);
    }

    /// <summary>The declared bounds of a port with one plain range under the given parameter values; null for a scalar, indexed or multi-dimensional port.</summary>
    public static (long Msb, long Lsb)? ComputePortBounds(
        RtlProjectPortDeclaration port,
        IReadOnlyDictionary<string, long?> parameters,
        IReadOnlyDictionary<string, HdlFunctionNode>? functions)
    {
        // Bounds come back only for one non-indexed range whose two bounds both evaluate. They
        // keep the declared order, so [0:7] returns (0, 7).
        if (port.PackedDimensions is { Count: > 1 } || port.RangeExpression is not { IsIndexed: false } range
            || range.Msb is null || range.Lsb is null
            || RtlProjectConstantEvaluator.Evaluate(range.Msb, parameters, functions) is not { } msb
            || RtlProjectConstantEvaluator.Evaluate(range.Lsb, parameters, functions) is not { } lsb)
            return null;
        return (msb, lsb);
    }

    /// <summary>Signedness of a port type: signed built-ins and an explicit signed/unsigned keyword decide; a named type is unknown.</summary>
    public static HdlSignedness ResolveNamedTypeSignedness(string? typeText, RtlProjectModuleIndex? index, RtlProjectModuleDefinition? definition)
    {
        // An explicit signed or unsigned keyword decides first. With no type name at all the port
        // counts as unsigned.
        var words = Words(typeText);
        if (words.Contains("signed"))
            return HdlSignedness.Signed;
        if (words.Contains("unsigned"))
            return HdlSignedness.Unsigned;
        var typeName = BaseTypeName(typeText);
        if (typeName is null)
            return HdlSignedness.Unsigned;
        return BuiltInTypes.TryGetValue(typeName, out var builtIn)
            ? builtIn.Signed ? HdlSignedness.Signed : HdlSignedness.Unsigned
            : HdlSignedness.Unknown;
    }

    /// <summary>The width of an expression connected in a module, from its ports, signals, selects, concatenations and sized literals.</summary>
    public static long? ComputeConnectedSignalWidth(
        HdlExpressionAstNode? expression,
        RtlProjectModuleDefinition definition,
        IReadOnlyDictionary<string, long?> parameters)
    {
        var functions = definition.ConstantFunctions;
        switch (expression)
        {
            // A port is looked up before a signal of the same name. A signal with unpacked
            // dimensions has no single width, so it gives null.
            case HdlIdentifierExpressionNode identifier:
                var port = definition.Ports.FirstOrDefault(p => p.Name == identifier.Name);
                if (port is not null)
                    return ComputePortTypeWidth(port, parameters, null, definition);
                var signal = definition.Signals.FirstOrDefault(s => s.Name == identifier.Name);
                if (signal is null || signal.UnpackedDimensionCount > 0)
                    return null;
                return signal.RangeExpression is null ? 1 : RangeWidth(signal.RangeExpression, parameters, functions);
            case HdlParenthesizedExpressionNode parenthesized:
                return ComputeConnectedSignalWidth(parenthesized.Inner, definition, parameters);
            // A bit select is 1 bit, unless its target is a signal with unpacked dimensions; that
            // select picks a whole element, whose width is unknown here.
            case HdlBitSelectExpressionNode bitSelect:
                return bitSelect.Target is HdlIdentifierExpressionNode target
                       && definition.Signals.FirstOrDefault(s => s.Name == target.Name) is { UnpackedDimensionCount: > 0 }
                    ? null
                    : 1;
            case HdlPartSelectExpressionNode partSelect:
                // The part-select width is |msb - lsb| + 1, so a[7:4] gives 4.
                return Span(partSelect.Msb, partSelect.Lsb, parameters, functions);
            case HdlIndexedPartSelectExpressionNode indexed:
                // An indexed part select takes the value of its width expression directly.
                return indexed.Width is null ? null : RtlProjectConstantEvaluator.Evaluate(indexed.Width, parameters, functions);
            case HdlConcatenationExpressionNode concatenation:
                // A concatenation sums its items and becomes null if any item is unknown; {a[3:0],
                // 1'b0} gives 4 + 1 = 5.
                long sum = 0;
                foreach (var item in concatenation.Children.OfType<HdlExpressionAstNode>())
                {
                    if (ComputeConnectedSignalWidth(item, definition, parameters) is not { } itemWidth)
                        return null;
                    sum += itemWidth;
                }
                return sum;
            case HdlReplicationExpressionNode replication:
                // A replication multiplies its count by the body's width; {4{b[1:0]}} gives 4 * 2
                // = 8.
                if (replication.Count is null
                    || RtlProjectConstantEvaluator.Evaluate(replication.Count, parameters, functions) is not { } count
                    || ComputeConnectedSignalWidth(replication.Body, definition, parameters) is not { } bodyWidth)
                    return null;
                return count * bodyWidth;
            case HdlLiteralExpressionNode literal:
                // Only a sized literal has a width, read from the digits before the tick after
                // underscores are removed. 8'hFF gives 8, while '1, 255 and a zero size give null.
                var text = literal.RawText.Replace("_", "");
                var tick = text.IndexOf('\'');
                return tick > 0 && long.TryParse(text[..tick].Trim(), out var size) && size > 0 ? size : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// whenUnnamed lets the caller choose the result for a missing type: 1 when it multiplies a
    /// range, null when the caller applies its own default.
    /// </summary>
    private static long? ElementWidth(
        string? typeName,
        RtlProjectModuleIndex? index,
        IReadOnlyDictionary<string, long?> parameters,
        IReadOnlyDictionary<string, HdlFunctionNode>? functions,
        long? whenUnnamed)
    {
        if (typeName is null)
            return whenUnnamed;
        if (BuiltInTypes.TryGetValue(typeName, out var builtIn))
            return builtIn.Width;
        // A named type counts only when exactly one package declares it.
        var typedefs = index?.PackagesByName.Values
            .Select(p => p.Typedefs.GetValueOrDefault(typeName))
            .Where(t => t is not null)
            .ToList();
        // With no index the list is null, so the width is unknown then as well.
        if (typedefs is not { Count: 1 })
            return null;
        var typedef = typedefs[0]!;
        // Only the typedef's own range is used, and a typedef without a range counts as 1 bit.
        return typedef.RangeExpression is null ? 1 : RangeWidth(typedef.RangeExpression, parameters, functions);
    }

    /// <summary>
    /// For an indexed range the evaluated Lsb expression is itself taken as the width; otherwise
    /// the width is the span between the two bounds.
    /// </summary>
    private static long? RangeWidth(
        HdlRangeExpressionNode range,
        IReadOnlyDictionary<string, long?> parameters,
        IReadOnlyDictionary<string, HdlFunctionNode>? functions) =>
        range.IsIndexed
            ? range.Lsb is null ? null : RtlProjectConstantEvaluator.Evaluate(range.Lsb, parameters, functions)
            : Span(range.Msb, range.Lsb, parameters, functions);

    private static long? Span(
        HdlExpressionAstNode? msb,
        HdlExpressionAstNode? lsb,
        IReadOnlyDictionary<string, long?> parameters,
        IReadOnlyDictionary<string, HdlFunctionNode>? functions)
    {
        if (msb is null || lsb is null
            || RtlProjectConstantEvaluator.Evaluate(msb, parameters, functions) is not { } high
            || RtlProjectConstantEvaluator.Evaluate(lsb, parameters, functions) is not { } low)
            return null;
        // Abs makes descending and ascending ranges equal, so [7:0] and [0:7] both give 8.
        return Math.Abs(high - low) + 1;
    }

    // The type name of a port's type text, without direction, net kind keywords and signing;
    // a package-qualified name keeps only its last segment.
    private static string? BaseTypeName(string? typeText)
    {
        // 'input wire signed [7:0]' yields 'wire', because the dimension text is already gone and
        // direction and sign words are skipped.
        var name = Words(typeText).LastOrDefault(w => w is not ("input" or "output" or "inout" or "ref" or "var" or "signed" or "unsigned"));
        if (name is null)
            return null;
        var scope = name.LastIndexOf("::", StringComparison.Ordinal);
        return scope >= 0 ? name[(scope + 2)..] : name;
    }

    /// <summary>
    /// Splits on whitespace and cuts each word at '[', so 'logic[3:0]' becomes 'logic' and a bare
    /// '[7:0]' word disappears.
    /// </summary>
    private static List<string> Words(string? typeText) =>
        string.IsNullOrWhiteSpace(typeText)
            ? new List<string>()
            : typeText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Split('[')[0])
                .Where(w => w.Length > 0)
                .ToList();
}
