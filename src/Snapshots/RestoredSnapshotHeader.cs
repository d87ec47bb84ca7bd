namespace TalnoLor.Snapshots;

/// <summary>
/// The metadata a restore starts from — the header alone, never an analysis
/// document: the stored <see cref="Descriptor"/>, its files, and the files that are stale.
/// </summary>
internal sealed record RestoredSnapshotHeader(
	SnapshotDescriptor Descriptor,
	IReadOnlyList<SnapshotFileEntry> Files,
	IReadOnlySet<string> StaleFiles);
