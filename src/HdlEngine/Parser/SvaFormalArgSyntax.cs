/*
 * Keeps a formal argument's type and default value as raw text, not as parsed syntax.
 */
namespace TalnoLor.HdlEngine.Parser;

/// <summary>One formal argument of a property or sequence declaration.</summary>
internal sealed class SvaFormalArgSyntax(string typeText, string name, string? defaultText, int line, int column)
{
    public string TypeText { get; } = typeText;

    public string Name { get; } = name;

    public string? DefaultText { get; } = defaultText;

    /// <summary>
    /// A null DefaultText means there is no default; an empty string still counts as one.
    /// </summary>
    public bool HasDefault => DefaultText != null;

    public int Line { get; } = line;

    public int Column { get; } = column;
}
