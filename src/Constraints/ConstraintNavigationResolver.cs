/*
 * Builds a lookup of parsed commands keyed by their start line and column, then walks the
 * structure items in order. For each item that has no cross-file target yet and sits exactly at a
 * command's start, it searches that command depth-first for a get_ports query. The first name that
 * resolves to a single port becomes the target. Items with no such port are passed through
 * unchanged, so the result always has the same count and order as the input.
 */
using System.Collections.Generic;
using TalnoLor.ConstraintEngine;
using TalnoLor.HdlEngine.FileStructure;

namespace TalnoLor.Constraints;

/// <summary>
/// Links constraint structure items to the top-module port their <c>get_ports</c> query names,
/// so the structure panel can jump to the port's declaration.
/// </summary>
internal static class ConstraintNavigationResolver
{
    /// <summary>
    /// The items again, each command item whose first resolvable <c>get_ports</c> name binds to
    /// exactly one port carrying that port's declaration as its cross-file target.
    /// </summary>
    public static List<HdlStructureItem> AttachTargets(
        List<HdlStructureItem> items, ConstraintDocument document, ConstraintDesignIndex index)
    {
        // TryAdd keeps the first command seen at a position, so a later command starting at the
        // same line and column is never looked up.
        var commandsAt = new Dictionary<(int Line, int Column), ConstraintCommand>();
        foreach (ConstraintCommand command in document.Commands)
            commandsAt.TryAdd((command.Span.Line, command.Span.Column), command);

        var result = new List<HdlStructureItem>(items.Count);
        foreach (HdlStructureItem item in items)
        {
            // An item that already carries a cross-file target keeps it untouched, and an item
            // whose line and column match no command start gets no target.
            ConstraintPortMatch? port = item.CrossFileTarget is null
                && commandsAt.TryGetValue((item.LineNumber, item.Column), out ConstraintCommand? command)
                ? FirstPort(command, index)
                : null;
            // Every field is copied onto a new item because only the target changes; the label
            // joins direction and name, so "input" and "clk" give "input clk", while an empty
            // direction gives just "clk".
            result.Add(port is null ? item : new HdlStructureItem
            {
                Kind = item.Kind,
                Name = item.Name,
                Detail = item.Detail,
                LineNumber = item.LineNumber,
                BlockIndex = item.BlockIndex,
                ClockDisplay = item.ClockDisplay,
                Depth = item.Depth,
                Column = item.Column,
                EndLine = item.EndLine,
                RangeStartLine = item.RangeStartLine,
                RangeStartColumn = item.RangeStartColumn,
                EndColumn = item.EndColumn,
                CrossFileTarget = new HdlStructureCrossFileTarget(port.FilePath, port.Line, port.Column,
                    (port.Direction.Length > 0 ? port.Direction + " " : "") + port.PortName),
            });
        }

        return result;
    }

    private static ConstraintPortMatch? FirstPort(ConstraintCommand command, ConstraintDesignIndex index)
    {
        if (command.Kind == ConstraintCommandKind.GetPorts)
            return PortOf(command, index);

        foreach (ConstraintArgument argument in command.Arguments)
        {
            // Arguments are tried in order and a nested command that finds no port does not stop
            // the search, so in set_property with two bracketed queries the second can still
            // supply the port.
            if (argument.NestedCommand is { } nested && FirstPort(nested, index) is { } port)
                return port;
        }

        return null;
    }

    private static ConstraintPortMatch? PortOf(ConstraintCommand getPorts, ConstraintDesignIndex index)
    {
        // A get_ports carrying an option the matcher does not handle yields no target at all.
        if (ConstraintQueryMatcher.HasUnsupportedOption(getPorts))
            return null;

        foreach (ConstraintArgument argument in getPorts.PositionalArguments)
        {
            // Only word and braced arguments are split into names; arguments of any other kind are
            // skipped.
            if (argument.Kind is not (ConstraintArgumentKind.Word or ConstraintArgumentKind.Braced))
                continue;

            foreach (ConstraintQueryName query in ConstraintQueryMatcher.NamesIn(argument))
            {
                ConstraintPortResolution resolution = index.Resolve(query);
                // Zero or several matches move on to the next name, so for {a b} where a matches
                // nothing and b one port, b's port is returned.
                if (resolution.Matches.Count == 1)
                    return resolution.Matches[0];
            }
        }

        return null;
    }
}
