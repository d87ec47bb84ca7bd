namespace TalnoLor.HdlEngine.Preprocessor
{
    /// <summary>The macros defined at a point of preprocessing, by name.</summary>
    internal sealed class HdlMacroTable
    {
        /// <summary>
        /// Ordinal comparison makes macro names case-sensitive: `Foo and `FOO are different macros.
        /// </summary>
        private readonly Dictionary<string, HdlMacroDefinition> _definitions = new(StringComparer.Ordinal);

        /// <summary>Adds the macro, replacing an earlier definition of the same name.</summary>
        public void Define(HdlMacroDefinition definition) => _definitions[definition.Name] = definition;

        public bool Contains(string name) => _definitions.ContainsKey(name);

        /// <summary>
        /// On a miss, definition is null and the result is false.
        /// </summary>
        public bool TryGet(string name, out HdlMacroDefinition? definition)
        {
            bool found = _definitions.TryGetValue(name, out HdlMacroDefinition? value);
            definition = value;
            return found;
        }

        /// <summary>Removes the macro; false when it was not defined.</summary>
        public bool Undef(string name) => _definitions.Remove(name);

        /// <summary>
        /// Used by `undefineall. It drops every definition without recording individual undefs.
        /// </summary>
        public void Clear() => _definitions.Clear();
    }
}
