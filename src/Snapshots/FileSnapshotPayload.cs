using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.Snapshots;

/// <summary>
/// The immutable, already-built per-file analysis handed to the store for
/// publication — the file analogue of <see cref="ProjectSnapshotPayload"/> for one file.
/// The document body is left as the live, built <see cref="HdlSymbolInfoIndex"/> /
/// structure.
/// </summary>
internal sealed class FileSnapshotPayload
{
	/// <summary>
	/// Every member is required, so a payload cannot be constructed with any of them left unset;
	/// object initializers must supply all seven.
	/// </summary>
	public required SnapshotIdentity Identity { get; init; }
	public required SnapshotFileEntry File { get; init; }
	public required long AnalysisVersion { get; init; }
	public required IReadOnlyList<HdlSyntaxError> Diagnostics { get; init; }
	public required List<HdlStructureItem> Structure { get; init; }
	public required HdlSymbolInfoIndex SymbolIndex { get; init; }
	public required int AnalyzedTextLength { get; init; }
}
