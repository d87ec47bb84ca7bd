/*
 * Collects the parser's output for one token stream in mutable lists that the parser appends to.
 * Each list starts empty, never null. Design units, bind directives and file-scope declarations
 * are kept in one list per kind, and randomize calls in a list of their own.
 */
namespace TalnoLor.HdlEngine.Parser;

/// <summary>What the parser read from one token stream: the design units, the file-scope items and the syntax diagnostics.</summary>
internal sealed class ParseResult
{
    public List<ModuleDeclarationSyntax> Modules { get; } = [];
    public List<PackageDeclarationSyntax> Packages { get; } = [];
    public List<InterfaceDeclarationSyntax> Interfaces { get; } = [];
    public List<ProgramDeclarationSyntax> Programs { get; } = [];
    public List<PrimitiveDeclarationSyntax> Primitives { get; } = [];
    public List<BindDirectiveSyntax> Binds { get; } = [];
    public List<ClassDeclarationSyntax> FileScopeClasses { get; } = [];
    public List<CheckerDeclarationSyntax> FileScopeCheckers { get; } = [];
    public List<TypedefDeclarationSyntax> FileScopeTypedefs { get; } = [];
    public List<EnumDeclarationSyntax> FileScopeEnums { get; } = [];
    public List<StructDeclarationSyntax> FileScopeStructs { get; } = [];
    public List<ImportDeclarationSyntax> FileScopeImports { get; } = [];
    public List<OutOfBlockMethodDefinitionSyntax> FileScopeOutOfBlockMethods { get; } = [];
    public List<ConstraintDeclarationSyntax> FileScopeConstraintDefinitions { get; } = [];
    public List<CovergroupDeclarationSyntax> FileScopeCovergroups { get; } = [];
    public List<RandomizeCallSyntax> RandomizeCalls { get; } = [];
    /// <summary>
    /// Success depends on this list alone: warnings and other severities below error leave it true,
    /// and an empty list counts as success even if nothing was parsed.
    /// </summary>
    public List<ParseDiagnostic> Diagnostics { get; } = [];

    /// <summary>True when the parser reported no error.</summary>
    public bool Success => !Diagnostics.Any(d => d.Severity == ParseSeverity.Error);
}
