/*
 * Turns finished analyses into the immutable payloads the snapshot store publishes. FromCheck
 * derives the project's file list through MemberFiles and copies diagnostics, per-file structure
 * and semantics, scopes, elaborated instances and coverage counts straight from the check result.
 * FromFileCheck wraps one file's already-built analysis without transforming it.
 */
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.Snapshots;

/// <summary>
/// Assembles <see cref="ProjectSnapshotPayload"/> / <see cref="FileSnapshotPayload"/> from a
/// finished <see cref="RtlProjectCheckResult"/> / per-file analysis.
/// </summary>
internal static class SnapshotPayloadBuilder
{
	public static ProjectSnapshotPayload FromCheck(
		SnapshotIdentity identity,
		RtlProjectCheckResult check,
		long hierarchyStamp,
		long analysisVersion,
		Func<string, string> fingerprintOf,
		RtlProject project,
		string projectDir)
	{
		// The file list is rebuilt from the project's members rather than taken from the check, so
		// it holds only members that resolve to a path and a language, each with its current
		// fingerprint.
		var files = MemberFiles(project, projectDir, fingerprintOf);
		return new ProjectSnapshotPayload
		{
			Identity = identity,
			HierarchyStamp = hierarchyStamp,
			AnalysisVersion = analysisVersion,
			Files = files,
			Diagnostics = check.Diagnostics,
			StructureByFile = check.ModuleIndex.StructureByFile,
			SemanticsByFile = check.ModuleIndex.SymbolIndexByFile,
			ScopeByDefinition = check.ModuleIndex.ScopeByDefinition,
			Instances = check.Elaboration.Instances,
			AnalyzedFileCount = check.Coverage.AnalyzedCount,
			ExpectedFileCount = check.Coverage.ExpectedCount,
		};
	}

	/// <summary>
	/// Resolves each project member to a normalized absolute path with its fingerprint and
	/// language, skipping members that cannot be resolved, duplicates, and files of unknown language.
	/// </summary>
	public static List<SnapshotFileEntry> MemberFiles(
		RtlProject project, string projectDir, Func<string, string> fingerprintOf)
	{
		var entries = new List<SnapshotFileEntry>(project.RtlFiles.Count);
		// Paths that differ only in letter case count as one file; the first member listed wins
		// and keeps its language.
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var rtlFile in project.RtlFiles)
		{
			string absolute;
			try
			{
				absolute = RtlProjectModuleIndexBuilder.NormalizePath(
					RtlProjectFileStore.ResolvePath(projectDir, rtlFile.FilePath));
			}
			catch (Exception ex) when (ex is ArgumentException or NotSupportedException
				or System.IO.PathTooLongException or System.IO.IOException)
			{
				// Resolution or normalization failures drop only this member; the other members
				// are still processed.
				continue;   // a member that cannot even be named cannot be analyzed
			}
			if (!seen.Add(absolute))
			{
				continue;
			}
			// A language set on the member takes precedence, and the extension is consulted only
			// when it is null; a file with neither is skipped.
			var language = rtlFile.Language ?? RtlLanguageDetector.DetectFromExtension(absolute);
			if (language is null)
			{
				continue;
			}
			// The fingerprint is computed from the normalized absolute path, and a null result
			// becomes an empty string rather than null.
			entries.Add(new SnapshotFileEntry(absolute, fingerprintOf(absolute) ?? "", language.Value));
		}
		return entries;
	}

	public static FileSnapshotPayload FromFileCheck(
		SnapshotIdentity identity,
		SnapshotFileEntry file,
		long analysisVersion,
		IReadOnlyList<HdlSyntaxError> diagnostics,
		List<HdlStructureItem> structure,
		HdlSymbolInfoIndex symbolIndex,
		int analyzedTextLength) =>
		new()
		{
			Identity = identity,
			File = file,
			AnalysisVersion = analysisVersion,
			Diagnostics = diagnostics,
			Structure = structure,
			SymbolIndex = symbolIndex,
			AnalyzedTextLength = analyzedTextLength,
		};
}
