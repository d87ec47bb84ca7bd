namespace TalnoLor.HdlEngine.Preprocessor
{
    /// <summary>One formal parameter of a function-like macro: name, optional default text, and whether it is variadic.</summary>
    internal sealed record HdlMacroParameter(string Name, string? DefaultValue, bool IsVariadic);
}
