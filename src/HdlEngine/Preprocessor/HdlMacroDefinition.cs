namespace TalnoLor.HdlEngine.Preprocessor
{
    /// <summary>A `define: name, parameters, body text and where it was defined.</summary>
    internal sealed class HdlMacroDefinition(
        string name,
        bool isFunctionLike,
        IReadOnlyList<HdlMacroParameter> parameters,
        string body,
        string originalFilePath,
        int originalLine,
        int originalStartColumn)
    {
        /// <summary>
        /// Case-sensitive, and always starts with a letter or underscore, because HandleDefine
        /// rejects any other first character.
        /// </summary>
        public string Name { get; } = name;

        public bool IsFunctionLike { get; } = isFunctionLike;

        /// <summary>
        /// Empty for an object-like macro, and also for a function-like one written NAME().
        /// Definitions built by HdlPreprocessor keep a variadic parameter last and defaults on a
        /// trailing run.
        /// </summary>
        public IReadOnlyList<HdlMacroParameter> Parameters { get; } = parameters;

        /// <summary>
        /// Trimmed text after the name or parameter list. Backslash-continued lines are already
        /// joined, each break replaced by a space.
        /// </summary>
        public string Body { get; } = body;

        public string OriginalFilePath { get; } = originalFilePath;

        /// <summary>
        /// 1-based line of the `define directive itself, even when its body continues onto later
        /// lines.
        /// </summary>
        public int OriginalLine { get; } = originalLine;

        /// <summary>1-based column of the macro name on its `define line; 0 when unknown.</summary>
        public int OriginalColumn { get; } = originalStartColumn;

        /// <summary>The macro as it is called: NAME, or NAME(a, b = 1, rest...) for a function-like one.</summary>
        public string Signature => !IsFunctionLike
            ? Name
            : Name + "(" + string.Join(", ", Parameters.Select(p =>
                p.Name + (p.IsVariadic ? "..." : "") + (p.DefaultValue != null ? " = " + p.DefaultValue : ""))) + ")";
    }
}
