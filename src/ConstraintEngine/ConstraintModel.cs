using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.ConstraintEngine;

/// <summary>
/// One argument of a constraint command.
///
/// <para>Every argument carries its verbatim text and its span, so a diagnostic
/// can point at the exact character and a hover can show what the user typed.</para>
/// </summary>
internal sealed record ConstraintArgument(
    ConstraintArgumentKind Kind,
    string                 Text,
    string                 Value,
    ConstraintSpan         Span,
    string                 OptionName    = "",
    ConstraintCommand?     NestedCommand = null)
{
    /// <summary>True for <c>-name</c>.</summary>
    public bool IsOption  => Kind == ConstraintArgumentKind.Option;

    /// <summary>True for <c>[inner_command ...]</c>.</summary>
    public bool IsQuery   => Kind == ConstraintArgumentKind.NestedCommand;
}

/// <summary>
/// One constraint command, top-level or nested.
///
/// <para>Its arguments keep their order.</para>
/// </summary>
internal sealed record ConstraintCommand(
    string                      Name,
    ConstraintCommandKind       Kind,
    IReadOnlyList<ConstraintArgument> Arguments,
    ConstraintSpan              Span,
    string                      RawText,
    bool                        IsMalformed = false)
{
    /// <summary>The non-option arguments, in order.</summary>
    public IReadOnlyList<ConstraintArgument> PositionalArguments
        => Arguments.Where(a => a.Kind is not (ConstraintArgumentKind.Option
                                            or ConstraintArgumentKind.OptionValue))
                    .ToList();

    /// <summary>Every nested query in the command, in order.</summary>
    public IReadOnlyList<ConstraintArgument> Queries
        => Arguments.Where(a => a.IsQuery).ToList();

    /// <summary>The value following <paramref name="optionName"/>, or null.</summary>
    public ConstraintArgument? OptionValue(string optionName)
        => Arguments.FirstOrDefault(a => a.Kind == ConstraintArgumentKind.OptionValue
                                         && string.Equals(a.OptionName, optionName,
                                                          StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the command carries the option.</summary>
    public bool HasOption(string optionName)
        => Arguments.Any(a => a.IsOption
                              && string.Equals(a.Text, optionName,
                                               StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The parsed form of one Tcl constraint file.
/// </summary>
internal sealed record ConstraintDocument(
    string                          FilePath,
    ConstraintDialect               Dialect,
    IReadOnlyList<ConstraintCommand> Commands,
    IReadOnlyList<ConstraintParseDiagnostic> Diagnostics)
{
    /// <summary>An empty document, used when a file could not be parsed at all.</summary>
    public static ConstraintDocument Empty(string filePath, ConstraintDialect dialect)
        => new(filePath, dialect, Array.Empty<ConstraintCommand>(),
               Array.Empty<ConstraintParseDiagnostic>());

    /// <summary>All commands of a kind, in document order.</summary>
    public IEnumerable<ConstraintCommand> OfKind(ConstraintCommandKind kind)
        => Commands.Where(c => c.Kind == kind);

    /// <summary>Unknown commands, flowed unchanged from the parser.</summary>
    public IEnumerable<ConstraintCommand> UnknownCommands
        => Commands.Where(c => c.Kind == ConstraintCommandKind.Unknown);
}

/// <summary>
/// A parse diagnostic.
/// </summary>
internal sealed record ConstraintParseDiagnostic(
    string         DiagnosticId,
    string         Message,
    ConstraintSpan Span);

/// <summary>
/// A <c>-p1 v1 -p2 v2 ...</c> value list, in order.
/// </summary>
internal static class ConstraintValueList
{
    /// <summary>One word together with its span.</summary>
    internal readonly record struct Word(string Text, ConstraintSpan Span);

    /// <summary>
    /// Split the value list of an option or the items of a braced list
    /// at whitespace.
    /// </summary>
    public static System.Collections.Generic.List<Word> Split(ConstraintArgument argument)
    {
        // Any text starting with a brace or quote counts as delimited, even when its kind is
        // neither Braced nor QuotedString.
        bool braced = argument.Kind == ConstraintArgumentKind.Braced
                      || (argument.Kind == ConstraintArgumentKind.QuotedString)
                      || (argument.Text.Length > 0 && (argument.Text[0] == '{' || argument.Text[0] == '"'));

        // The leading brace or quote sits before Value, so word positions shift by one. For the
        // text "{a b}", the word "b" at index 2 of Value is passed to Within as offset 1 plus
        // start 2.
        int offset = braced ? 1 : 0;
        string value = argument.Value;
        var words = new System.Collections.Generic.List<Word>();

        int i = 0;
        // Runs of any whitespace are skipped, including tabs and newlines. An empty or
        // all-whitespace value therefore returns an empty list, and no word is ever empty.
        while (i < value.Length)
        {
            while (i < value.Length && char.IsWhiteSpace(value[i])) i++;
            // Trailing whitespace ends the loop here without adding a word.
            if (i >= value.Length) break;

            int start = i;
            while (i < value.Length && !char.IsWhiteSpace(value[i])) i++;

            // A word is a maximal non-whitespace run. Inner braces and quotes do not group, so "{x
            // y}" inside the value splits into "{x" and "y}".
            string text = value.Substring(start, i - start);
            words.Add(new Word(text,
                ConstraintSpan.Within(argument.Span, value, offset, start, text.Length)));
        }
        // Words keep their order in the value.
        return words;
    }
}
