/*
 * Kinds of row in the project view: modules, instances, file categories, unresolved or duplicate
 * entries, and empty or section rows.
 */
namespace TalnoLor;

internal enum ProjectRowKind
{
    Module,
    Instance,
    TestFile,
    SupportedFile,
    MissingFile,
    SupportRoleFile,
    InactiveFile,
    UnresolvedModule,
    UnresolvedReference,
    IpComponentModule,
    IpComponentReference,
    DuplicateDefinition,
    EmptyArea,
    NotInActiveDesignSection
}
