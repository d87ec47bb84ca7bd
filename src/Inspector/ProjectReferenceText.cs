/*
 * Labels and notes for the project references list: kind labels for instantiations, port
 * connections and parameter overrides, notes saying which references are not indexed or followed,
 * and annotations for wildcard and unconnected ports.
 */
namespace TalnoLor.Inspector;

internal static class ProjectReferenceText
{
    public const string InstantiationKindLabel = "Instantiation";
    public const string PortConnectionKindLabel = "Port connection";
    public const string ParameterOverrideKindLabel = "Parameter override";
    public const string NoProjectAnalysisNote = "Instantiations, port connections and parameter overrides in other files are listed after Check Project (Shift+F7).";
    /// <summary>
    /// Each of these notes states a limit of the reference index, so the text needs to change
    /// whenever the indexing it describes changes.
    /// </summary>
    public const string ScopeConfinedNote = "This symbol is visible only inside its declaring scope, so every reference is in this file. Hierarchical references from other modules are not indexed.";
    public const string PackageMemberNote = "Uses of a package member in other files through import are not indexed; only references inside the package's own file are listed.";
    public const string MacroNote = "Uses of a macro in other files are not indexed; only expansions in this file are listed.";
    public const string DefinitionNotMatchedNote = "The module's definition could not be matched in the project index, so its instantiation sites are not listed.";
    public const string DefparamNote = "defparam statements are not followed.";
    public const string WildcardAnnotation = "connected through .*";
    public const string UnconnectedAnnotation = "left unconnected";
}
