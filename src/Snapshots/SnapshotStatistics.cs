using TalnoLor.Diagnostics;

namespace TalnoLor.Snapshots;

/// <summary>
/// A point-in-time view of the store's state and counters.
/// </summary>
internal sealed record SnapshotStatistics(
	SnapshotStoreState State,
	long RepositoryBytes,
	int Publications,
	int Restorations,
	int LoadedScopes,
	int LoadedSemantics,
	int PageReads)
{
	/// <summary>
	/// One-line summary. The repository size goes through MemorySnapshot.Mb, and the other counters
	/// print as raw numbers.
	/// </summary>
	public string Describe() =>
		$"state={State} db={MemorySnapshot.Mb(RepositoryBytes)} published={Publications} "
		+ $"restored={Restorations} scopes={LoadedScopes} semantics={LoadedSemantics} pages={PageReads}";
}
