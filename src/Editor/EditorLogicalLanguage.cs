namespace TalnoLor.Editor;

/// <summary>
/// Logical language identity of an editor document. <see cref="PlainText"/> means no HDL or
/// constraint language applies.
/// </summary>
internal enum EditorLanguage
{
    /// <summary>
    /// PlainText is the zero value, so an unset language reads as plain text.
    /// </summary>
    PlainText,
    Verilog,
    SystemVerilog,
    Vhdl,
    Constraint
}
