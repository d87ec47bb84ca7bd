/*
 * Tokens, arguments, command kinds, highlight categories and the two dialects that the
 * constraint-file engine uses. Token kinds include line ends, semicolons and brackets, and an
 * argument may be a nested command.
 */
namespace TalnoLor.ConstraintEngine;

internal enum ConstraintArgumentKind
{
    Word,
    QuotedString,
    Number,
    Option,
    OptionValue,
    Braced,
    NestedCommand,
    Unknown
}

internal enum ConstraintCommandKind
{
    Unknown,
    GetPorts,
    GetClocks,
    SetProperty,
    CreateClock,
    SetInputDelay,
    SetOutputDelay
}

internal enum ConstraintDialect
{
    Xdc,
    Sdc
}

internal enum ConstraintHighlightCategory
{
    None,
    Command,
    Comment,
    String,
    Number,
    Bracket
}

internal enum ConstraintTokenKind
{
    Word,
    Option,
    Number,
    QuotedString,
    Braced,
    OpenBracket,
    CloseBracket,
    Comment,
    Semicolon,
    EndOfLine,
    EndOfFile
}
