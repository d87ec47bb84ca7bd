using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>One place looked at for the file a `include names.
///
/// Recorded whether or not the candidate existed.
/// </summary>
internal sealed record HdlIncludeCandidate(
    HdlIncludeCandidateSource Source,
    string DirectoryPath,
    string CandidatePath,
    HdlIncludeCandidateOutcome Outcome,
    int IncludeDirectoryIndex = -1)
{
    /// <summary>
    /// Only Found and NotFound mean the file system was checked. OutsideAllowedRoots and every
    /// other outcome count as not probed, so they are left out of SearchedDirectories and
    /// AnyAllowedCandidate.
    /// </summary>
    public bool WasProbed => Outcome is HdlIncludeCandidateOutcome.Found or HdlIncludeCandidateOutcome.NotFound;

    /// <summary>
    /// Any outcome other than the three named here is reported as an invalid path.
    /// </summary>
    public string OutcomeText => Outcome switch
    {
        HdlIncludeCandidateOutcome.Found => "Found",
        HdlIncludeCandidateOutcome.NotFound => "Not found",
        HdlIncludeCandidateOutcome.OutsideAllowedRoots => "Not checked (outside the folders this analysis may read)",
        _ => "Not checked (not a valid path)",
    };

    /// <summary>
    /// IncludeDirectoryIndex is zero-based and shown one-based, so index 0 reads "include directory
    /// 1". The fallback arm covers WorkingDirectory and any other source.
    /// </summary>
    public string SourceText => Source switch
    {
        HdlIncludeCandidateSource.IncludingFileDirectory => "including file's folder",
        HdlIncludeCandidateSource.IncludeDirectory => $"include directory {IncludeDirectoryIndex + 1}",
        HdlIncludeCandidateSource.ProjectRoot => "project folder",
        _ => "path as written",
    };
}

/// <summary>The answer to one `include, with the candidates that produced it.</summary>
internal sealed record HdlIncludeResolution(
    string RequestedPath,
    string IncludingFilePath,
    int DirectiveLine,
    IReadOnlyList<HdlIncludeCandidate> Candidates)
{
    public const string MissingFingerprint = "MISSING";

    /// <summary>The last candidate when it was found, or null when the
    /// include did not resolve.</summary>
    public HdlIncludeCandidate? ResolvedCandidate =>
        Candidates.Count > 0 && Candidates[^1].Outcome == HdlIncludeCandidateOutcome.Found
            ? Candidates[^1]
            : null;

    /// <summary>
    /// These three all derive from ResolvedCandidate, so they are null, null and false together
    /// whenever the last candidate is not Found. A Found candidate anywhere earlier in the list
    /// does not count. Resolution therefore relies on the search stopping at the first hit.
    /// </summary>
    public string? ResolvedFilePath => ResolvedCandidate?.CandidatePath;
    public bool IsResolved => ResolvedCandidate is not null;
    public HdlIncludeCandidateSource? ResolutionSource => ResolvedCandidate?.Source;

    /// <summary>At least one candidate was actually probed.</summary>
    public bool AnyAllowedCandidate => Candidates.Any(c => c.WasProbed);

    /// <summary>At least one candidate other than the working directory was
    /// skipped because it lies outside the allowed roots.</summary>
    public bool BlockedByPolicy =>
        Candidates.Any(c => c.Outcome == HdlIncludeCandidateOutcome.OutsideAllowedRoots
                             && c.Source != HdlIncludeCandidateSource.WorkingDirectory);

    /// <summary>Every directory considered for the include, in order,
    /// excluding the working directory.</summary>
    public IReadOnlyList<string> ConsideredDirectories =>
        Candidates.Where(c => c.Source != HdlIncludeCandidateSource.WorkingDirectory)
                  .Select(c => c.DirectoryPath)
                  .ToList();

    /// <summary>The considered directories that were actually probed.</summary>
    public IReadOnlyList<string> SearchedDirectories =>
        Candidates.Where(c => c.Source != HdlIncludeCandidateSource.WorkingDirectory && c.WasProbed)
                  .Select(c => c.DirectoryPath)
                  .ToList();

    /// <summary>The considered directories skipped because they lie outside
    /// the allowed roots.</summary>
    public IReadOnlyList<string> SkippedDirectories =>
        Candidates.Where(c => c.Source != HdlIncludeCandidateSource.WorkingDirectory
                               && c.Outcome == HdlIncludeCandidateOutcome.OutsideAllowedRoots)
                  .Select(c => c.DirectoryPath)
                  .ToList();

    /// <summary>The candidates worth presenting, in tried order: every one
    /// except a working-directory candidate that was not probed.</summary>
    public IReadOnlyList<HdlIncludeCandidate> DisplayCandidates =>
        Candidates.Where(c => c.Source != HdlIncludeCandidateSource.WorkingDirectory || c.WasProbed).ToList();

    /// <summary>The non-empty candidate paths where the file was not found.</summary>
    public IReadOnlyList<string> MissingCandidatePaths =>
        Candidates.Where(c => c.Outcome == HdlIncludeCandidateOutcome.NotFound && c.CandidatePath.Length > 0)
                  .Select(c => c.CandidatePath)
                  .ToList();
}
