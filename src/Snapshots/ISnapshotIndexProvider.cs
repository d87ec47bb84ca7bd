using TalnoLor.WorkspaceCache;

namespace TalnoLor.Snapshots
{
    /// <summary>Lookup surface used to obtain snapshot data during a request.</summary>
    internal interface ISnapshotIndexProvider
    {
        bool TryGetScope(
            RtlProjectModuleDefinition definition,
            out HdlEngine.Symbols.HdlScope scope);

        /// <summary>
        /// The path must already be normalized.
        /// </summary>
        bool TryGetFileSemantics(string normalizedPath, out RtlProjectFileSemantics semantics);

        /// <summary>
        /// Counts of loaded scopes and semantics, kept apart from lookup results.
        /// </summary>
        int LoadedScopes { get; }
        int LoadedSemantics { get; }
    }
}
