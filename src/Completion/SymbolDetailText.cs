namespace TalnoLor.Completion
{
    using TalnoLor.HdlEngine.Symbols;
    using System;
    using System.Text;

    /// <summary>
    /// Formats a single <see cref="HdlSymbol"/> into the short "detail" text the completion popup shows next to its
    /// name — e.g. <c>"reg [WIDTH-1:0]"</c>, <c>"input wire"</c>, <c>"parameter int"</c>,
    /// <c>"function automatic"</c>.
    /// <para>
    /// Pure-function class on purpose: the logic is unit-testable in isolation, with no WPF control involved.
    /// </para>
    /// </summary>
    internal static class SymbolDetailText
    {
        /// <summary>
        /// Returns the detail text for <paramref name="symbol"/>.
        /// <para>
        /// Kinds without a fixed label yield their type and range text, or <c>null</c> when there is none.
        /// </para>
        /// </summary>
        public static string For(HdlSymbol symbol)
        {
            // Every other member is optional, but a null symbol throws.
            ArgumentNullException.ThrowIfNull(symbol);

            // Task, Enum, Struct, Class, Module and Package return fixed labels and ignore type
            // and range. Unlisted kinds show only their type and range and may yield null.
            return symbol.Kind switch
            {
                HdlSymbolKind.Function => Subroutine(symbol.IsAutomatic ? "function automatic" : "function", symbol),
                HdlSymbolKind.Task => symbol.IsAutomatic ? "task automatic" : "task",
                HdlSymbolKind.Parameter => Prefixed("parameter", symbol),
                HdlSymbolKind.LocalParam => Prefixed("localparam", symbol),
                HdlSymbolKind.Typedef => Prefixed("typedef", symbol),
                HdlSymbolKind.Enum => "enum",
                HdlSymbolKind.Struct => "struct",
                HdlSymbolKind.Class => "class",
                HdlSymbolKind.Module => "module",
                HdlSymbolKind.Package => "package",
                HdlSymbolKind.Instance => Instance(symbol),
                HdlSymbolKind.EnumLiteral => symbol.DataTypeText is { Length: > 0 } literalType ? literalType : "enum member",
                HdlSymbolKind.Port => Port(symbol),
                _ => TypeAndRange(symbol),
            };
        }

        /// <summary>
        /// A port keeps its direction (<c>input</c>/<c>output</c>/<c>inout</c>) as part of its detail text, since
        /// <see cref="HdlSymbol.Direction"/> is a separate field that plain
        /// <see cref="HdlSymbol.DataTypeText"/> doesn't carry.
        /// </summary>
        private static string Port(HdlSymbol symbol)
        {
            // An unset or unrecognised direction is treated as no direction.
            string? direction = symbol.Direction switch
            {
                HdlPortDirection.Input => "input",
                HdlPortDirection.Output => "output",
                HdlPortDirection.Inout => "inout",
                _ => null,
            };
            // Null becomes empty here so the length checks below can combine the parts.
            string typeAndRange = TypeAndRange(symbol) ?? "";

            if (direction is null)
            {
                // With neither direction nor type, "port" keeps the detail from being blank.
                return typeAndRange.Length > 0 ? typeAndRange : "port";
            }
            // Example: direction Input, type "wire" and range "[7:0]" give "input wire [7:0]".
            return typeAndRange.Length > 0 ? $"{direction} {typeAndRange}" : direction;
        }

        private static string? TypeAndRange(HdlSymbol symbol)
        {
            var sb = new StringBuilder();
            // Either part may be absent. A space is written only when both are present.
            if (!string.IsNullOrEmpty(symbol.DataTypeText))
            {
                sb.Append(symbol.DataTypeText);
            }
            if (!string.IsNullOrEmpty(symbol.RangeText))
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(symbol.RangeText);
            }
            // Null, not an empty string, signals that neither part was set.
            return sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>
        /// <c>parameter</c>/<c>localparam</c>/<c>typedef</c> symbols may already carry the keyword in their type
        /// text (e.g. <c>"parameter int"</c>); this avoids producing e.g. <c>"parameter parameter int"</c>.
        /// </summary>
        private static string Prefixed(string keyword, HdlSymbol symbol)
        {
            string? typeText = TypeAndRange(symbol);
            // No type or range text leaves just the bare keyword.
            if (typeText is null || typeText.Length == 0) return keyword;
            // Example: "int [3:0]" becomes "parameter int [3:0]", while "parameter int" stays
            // unchanged.
            if (typeText.StartsWith(keyword, StringComparison.Ordinal)) return typeText;
            return $"{keyword} {typeText}";
        }

        private static string Subroutine(string keyword, HdlSymbol symbol)
        {
            string? typeText = TypeAndRange(symbol);
            // With no type text, only the keyword remains, such as "function automatic".
            return typeText is { Length: > 0 } ? $"{keyword} {typeText}" : keyword;
        }

        private static string Instance(HdlSymbol symbol)
        {
            string? module = symbol.DataTypeText;
            // When DataTypeText is set, it is placed before "instance", as in "fifo instance".
            return module is { Length: > 0 } ? $"{module} instance" : "instance";
        }
    }
}
