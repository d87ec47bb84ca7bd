/*
 * Kinds of target that a source navigation request can point to.
 */
namespace TalnoLor;

internal enum SourceNavigationTargetKind
{
    Diagnostic,
    ModuleDefinition,
    ModuleInstance,
    GenerateDeclaration,
    SearchResult,
    Reference
}
