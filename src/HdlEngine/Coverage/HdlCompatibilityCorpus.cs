/*
 * Finds the compatibility fixtures on disk, runs each one through the file or project analysis
 * service, grades the diagnostics against the folder the fixture sits in, and renders the graded
 * results as JSON and Markdown reports. Enumerate builds an ordered case list. Run sends each case
 * to RunFile or RunProject, and both hand their diagnostics to Classify, which decides pass, crash
 * and the error ids. RunAll chains these steps. BuildJson and BuildMarkdown both get their totals
 * from BuildSummary, so the two reports always agree. ReadCommittedPassing reads the written JSON
 * back through the property names that BuildSummary's records serialize to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalnoLor.HdlEngine;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// The HDL compatibility corpus: one compilable file per case under
/// Tests/Fixtures/Compatibility.
/// Each case is classified by the folder it lives in, and every case is pushed
/// through the real production entry points - HdlAnalysisService.Check for a
/// file, RtlProjectAnalysisService.CheckProject for a project - so a result here
/// is the result the UI sees.
///
/// Folders, under each category folder:
///   valid/       known-valid: code the LRM says is legal. A case passes only when
///                it produces no Error-severity diagnostic at all, at any stage.
///                A false positive is a valid case with any Error.
///   invalid/     known-invalid: code the LRM says is illegal. A case passes when a
///                preprocessor, lexer or parser Error is reported, and reports
///                the named diagnostic id when it names one.
///   limitation/  known limitations: valid code the engine still rejects. A limit
///                that is clean fails, so a limitation cannot silently stop
///                being one.
///   Projects/    realistic multi-file designs: each subfolder is a project,
///                checked like an opened project folder, required to produce
///                zero Errors and to resolve its top module.
///
/// The generator rewrites the committed JSON and Markdown under
/// Tests/Fixtures/Compatibility when invoked with DRAVILIA_REGENERATE_DOCS=1
/// (HdlCompatibilityQualificationTests.T00).
/// </summary>
internal static class HdlCompatibilityCorpus
{
    /// <summary>
    /// Written with forward slashes so it matches case ids; RootPath swaps in the platform
    /// separator before any file system call.
    /// </summary>
    public const string RootRelative = "Tests/Fixtures/Compatibility";
    public const string JsonFileName = "HdlCompatibilityQualification.json";
    public const string MarkdownFileName = "HdlCompatibilityQualification.md";

    /// <summary>
    /// The expected internal diagnostic id for an invalid case, written on one
    /// of the file's first five lines.
    /// </summary>
    public const string ExpectMarker = "// EXPECT-ERROR:";

    /// <summary>
    /// Category display order, as grouped in the Markdown table.
    /// </summary>
    public static readonly IReadOnlyList<string> Categories =
    [
        "Formatting",
        "Expressions",
        "Multiline",
        "Instantiation",
        "Generate",
        "Conditionals",
        "Macros",
        "Includes",
        "TaskFiles",
        "EventControls",
        "ParameterArrays",
        "Comments",
        "ProtectedIp",
    ];

    /// <summary>
    /// Matched case-insensitively, so "X.SV" is a case too; header extensions such as .vh are
    /// excluded here and accepted only inside projects by RunProject.
    /// </summary>
    private static readonly HashSet<string> CaseExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".v",
        ".sv",
    };

    /// <summary>
    /// Example: with repoRoot "/r" on Linux the result is "/r/Tests/Fixtures/Compatibility".
    /// </summary>
    public static string RootPath(string repoRoot)
        => Path.Combine(repoRoot, RootRelative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Every case, in (category, validity) row order and path order within a row,
    /// so the generated files are identical on every machine.
    /// </summary>
    public static IReadOnlyList<HdlCompatibilityCase> Enumerate(string repoRoot)
    {
        string root = RootPath(repoRoot);
        var cases = new List<HdlCompatibilityCase>();
        // A missing corpus yields an empty list rather than an exception, so RunAll returns
        // nothing and every total in the reports is zero.
        if (!Directory.Exists(root))
        {
            return cases;
        }

        // Only folders named in Categories are read, in list order rather than alphabetical order;
        // any other category folder on disk is ignored.
        foreach (string category in Categories)
        {
            // This inline array fixes the valid, invalid, limitation order inside each category
            // row.
            foreach ((string folder, HdlCompatibilityExpectation expectation) in
                new[]
                {
                    ("valid", HdlCompatibilityExpectation.Valid),
                    ("invalid", HdlCompatibilityExpectation.Invalid),
                    ("limitation", HdlCompatibilityExpectation.Limitation),
                })
            {
                string dir = Path.Combine(root, category, folder);
                if (!Directory.Exists(dir))
                {
                    continue;
                }

                // Only top-level files are listed, so subfolders of valid/ are not searched; the
                // ordinal sort removes the file system's own ordering.
                foreach (string file in Directory.EnumerateFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (!CaseExtensions.Contains(Path.GetExtension(file)))
                    {
                        continue;
                    }

                    // The id doubles as the root-relative path, e.g. "Macros/invalid/bad.v".
                    string id = $"{category}/{folder}/{Path.GetFileName(file)}";
                    // The marker is read for every file, but Classify consults ExpectedErrorId
                    // only for Invalid cases.
                    cases.Add(new HdlCompatibilityCase(
                        Id: id,
                        Category: category,
                        Expectation: expectation,
                        RelativePath: id,
                        ExpectedErrorId: ReadExpectedId(file)
                    ));
                }
            }
        }

        // Projects are appended after all file cases; each immediate subfolder is one case, and
        // files lying directly in Projects are ignored.
        string projects = Path.Combine(root, "Projects");
        if (Directory.Exists(projects))
        {
            foreach (string dir in Directory.EnumerateDirectories(projects).OrderBy(d => d, StringComparer.Ordinal))
            {
                string id = "Projects/" + Path.GetFileName(dir);
                cases.Add(new HdlCompatibilityCase(
                    Id: id,
                    Category: "Projects",
                    Expectation: HdlCompatibilityExpectation.Project,
                    RelativePath: id
                ));
            }
        }

        return cases;
    }

    /// <summary>
    /// Returns the text after the first marker found within the first five lines, trimmed on both
    /// sides; a marker on line six or later is never seen, which leaves the case needing only some
    /// syntax-stage Error.
    /// </summary>
    private static string? ReadExpectedId(string file)
    {
        foreach (string line in File.ReadLines(file).Take(5))
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith(ExpectMarker, StringComparison.Ordinal))
            {
                // Example: the line "  // EXPECT-ERROR: ABC  " trims to the marker plus " ABC",
                // and the slice and trim give "ABC".
                return trimmed[ExpectMarker.Length..].Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Runs one case through the production entry point it needs, never throwing:
    /// a crash becomes a result the gate counts as a failure.
    /// </summary>
    public static HdlCompatibilityCaseResult Run(string repoRoot, HdlCompatibilityCase c)
    {
        // The try also covers file reads inside RunFile and RunProject, so an unreadable fixture
        // is reported as a crash instead of stopping the whole run.
        try
        {
            return c.Expectation == HdlCompatibilityExpectation.Project
                ? RunProject(repoRoot, c)
                : RunFile(repoRoot, c);
        }
        catch (Exception ex)
        {
            // Positional fields: not passed, no error ids, zero diagnostics, crashed, and the
            // exception type and message as the detail.
            return new HdlCompatibilityCaseResult(
                c, false, Array.Empty<string>(), 0, true,
                "exception: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static HdlCompatibilityCaseResult RunFile(string repoRoot, HdlCompatibilityCase c)
    {
        string path = Path.Combine(RootPath(repoRoot), c.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        string text = File.ReadAllText(path);
        // .sv selects SystemVerilog; every other accepted extension, in practice .v, is parsed as
        // Verilog.
        RtlLanguage language = Path.GetExtension(path).Equals(".sv", StringComparison.OrdinalIgnoreCase)
            ? RtlLanguage.SystemVerilog
            : RtlLanguage.Verilog;
        // The fixture's own folder is passed as a single argument and also as the only entry of
        // the final array argument.
        string dir = Path.GetDirectoryName(path)!;
        HdlCheckResult result = HdlAnalysisService.Check(
            path, text, language, dir, null, null, null, new[] { dir });
        return Classify(c, result.Diagnostics);
    }

    private static HdlCompatibilityCaseResult RunProject(string repoRoot, HdlCompatibilityCase c)
    {
        string dir = Path.Combine(RootPath(repoRoot), c.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        // A synthetic in-memory project with fixed epoch timestamps; TopModuleName "top" means
        // every project fixture must define a module named top.
        var project = new RtlProject
        {
            SchemaVersion = 1,
            ProjectName = Path.GetFileName(dir),
            ProjectFilePath = Path.Combine(dir, "compat.rtlstation"),
            CreatedAt = DateTimeOffset.UnixEpoch,
            ModifiedAt = DateTimeOffset.UnixEpoch,
            TopModuleName = "top",
        };

        // Searches recursively and sorts ordinally, so nested files are added in a
        // machine-independent order; .v, .sv, .vh, .svh and .tsk files are kept and everything
        // else is skipped.
        foreach (string file in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.Ordinal))
        {
            string ext = Path.GetExtension(file);
            if (!CaseExtensions.Contains(ext)
                && !ext.Equals(".vh", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".svh", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".tsk", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Paths are stored relative to the project folder with forward slashes, e.g.
            // "rtl\core.v" becomes "rtl/core.v".
            project.RtlFiles.Add(new RtlProjectFile
            {
                FilePath = Path.GetRelativePath(dir, file).Replace('\\', '/'),
                AddedAt = DateTimeOffset.UnixEpoch,
            });
        }

        // Only a folder named exactly "inc" is registered, and by its relative name.
        if (Directory.Exists(Path.Combine(dir, "inc")))
        {
            project.IncludeDirectories.Add("inc");
        }

        RtlProjectCheckResult result = RtlProjectAnalysisService.CheckProject(project, dir);
        var classified = Classify(c, result.Diagnostics);
        // A diagnostic failure or a crash is returned as is; resolution of the top module is
        // checked only for projects that are otherwise clean.
        if (!classified.Passed || classified.Crashed)
        {
            return classified;
        }

        // Both a hierarchy and a primary definition for "top" are required.
        if (result.Hierarchy is null || result.ModuleIndex.GetPrimaryDefinition("top") is null)
        {
            // The with-expression keeps the error ids, the diagnostic count and the crash flag,
            // and overrides only the pass flag and the detail.
            return classified with { Passed = false, Detail = "top module did not resolve" };
        }

        return classified;
    }

    private static HdlCompatibilityCaseResult Classify(
        HdlCompatibilityCase c,
        IReadOnlyList<HdlSyntaxError> diagnostics)
    {
        // Only Error severity counts toward pass or fail; warnings still count in the diagnostic
        // total recorded below.
        var fatal = diagnostics.Where(d => d.Severity == HdlDiagnosticSeverity.Error).ToList();
        // Each id falls back from InternalId to RuleId to "?", and the ids are deduplicated and
        // sorted so the JSON stays stable between runs.
        var ids = fatal
            .Select(d => d.InternalId ?? d.RuleId ?? "?")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        // Scans diagnostics of every severity, not only Errors, so a non-Error internal failure
        // still marks the case as crashed.
        bool crashed = diagnostics.Any(d =>
            (d.InternalId ?? "").StartsWith("RTLC", StringComparison.Ordinal)
            || d.SourceStage == HdlDiagnosticSourceStage.InternalFailure);
        // Keeps the first three Errors, each as "id file:line message", joined by " | ".
        string detail = fatal.Count == 0
            ? ""
            : string.Join(" | ", fatal.Take(3).Select(d => $"{d.InternalId ?? d.RuleId} {Path.GetFileName(d.FilePath)}:{d.Line} {d.Message}"));

        // Every arm requires that nothing crashed. For Invalid, the syntax-stage Error and the
        // Error carrying the expected id may be different diagnostics, and the expected id is
        // compared with InternalId only, never with RuleId.
        bool passed = c.Expectation switch
        {
            // No Error at all: a false positive is a valid case that fails this.
            HdlCompatibilityExpectation.Valid or HdlCompatibilityExpectation.Project
                => fatal.Count == 0 && !crashed,
            HdlCompatibilityExpectation.Invalid =>
                !crashed
                && fatal.Any(IsSyntaxStage)
                && (c.ExpectedErrorId is null || fatal.Any(d => d.InternalId == c.ExpectedErrorId)),
            HdlCompatibilityExpectation.Limitation
                // Still rejected with an Error. When this goes clean the
                // gate fails so the fixture is promoted to valid rather than
                // believed.
                => !crashed && fatal.Count > 0,
            _ => false,
        };

        // ErrorIds lists only Error ids, while the count covers all diagnostics.
        return new HdlCompatibilityCaseResult(c, passed, ids, diagnostics.Count, crashed, detail);
    }

    /// <summary>
    /// Errors from any other stage never make an Invalid case pass.
    /// </summary>
    private static bool IsSyntaxStage(HdlSyntaxError d)
        => d.SourceStage is HdlDiagnosticSourceStage.Preprocessor
            or HdlDiagnosticSourceStage.Lexer
            or HdlDiagnosticSourceStage.Parser;

    /// <summary>
    /// Cases run one after another in Enumerate order.
    /// </summary>
    public static IReadOnlyList<HdlCompatibilityCaseResult> RunAll(string repoRoot)
        => Enumerate(repoRoot).Select(c => Run(repoRoot, c)).ToList();

    /// <summary>
    /// Only the names in Categories are summarized, so project results, whose category is
    /// "Projects", are left out here and BuildMarkdown prints their row separately.
    /// </summary>
    public static IReadOnlyList<HdlCompatibilityCategorySummary> Summarize(
        IReadOnlyList<HdlCompatibilityCaseResult> results)
        => Categories.Select(cat =>
        {
            var inCat = results.Where(r => r.Case.Category == cat).ToList();
            // Example: four valid cases of which three passed give Valid 4 and ValidPassing 3.
            int count(HdlCompatibilityExpectation e, bool passedOnly)
                => inCat.Count(r => r.Case.Expectation == e && (!passedOnly || r.Passed));
            return new HdlCompatibilityCategorySummary(
                cat,
                Valid: count(HdlCompatibilityExpectation.Valid, false),
                ValidPassing: count(HdlCompatibilityExpectation.Valid, true),
                Invalid: count(HdlCompatibilityExpectation.Invalid, false),
                InvalidDetected: count(HdlCompatibilityExpectation.Invalid, true),
                Limitations: count(HdlCompatibilityExpectation.Limitation, false),
                LimitationsStillRejected: count(HdlCompatibilityExpectation.Limitation, true));
        }).ToList();

    /// <summary>
    /// One JSON entry per case; the expectation is written as its enum name, and detail text and
    /// diagnostic counts are omitted so the JSON does not change when messages do.
    /// </summary>
    private sealed record CaseRecord(
        string Id,
        string Expectation,
        bool Passed,
        IReadOnlyList<string> ErrorIds,
        bool Crashed);

    /// <summary>
    /// Serialized without a naming policy, so the property names become the JSON keys that
    /// ReadCommittedPassing looks up ("Cases", "Passed", "Id").
    /// </summary>
    private sealed record Summary(
        string Version,
        int KnownValid,
        int KnownValidPassing,
        int FalsePositives,
        int Invalid,
        int InvalidDetected,
        int Limitations,
        int LimitationsStillRejected,
        int Projects,
        int ProjectsPassing,
        int Crashes,
        IReadOnlyList<HdlCompatibilityCategorySummary> Categories,
        IReadOnlyList<CaseRecord> Cases);

    private static Summary BuildSummary(IReadOnlyList<HdlCompatibilityCaseResult> results)
    {
        // With no predicate it counts every case of the expectation; with one it counts only the
        // cases matching it.
        int count(HdlCompatibilityExpectation e, Func<HdlCompatibilityCaseResult, bool>? pred = null)
            => results.Count(r => r.Case.Expectation == e && (pred is null || pred(r)));

        // FalsePositives equals KnownValid minus KnownValidPassing by construction and excludes
        // projects, although the Markdown lists failing projects under false positives.
        return new Summary(
                Version: "1.0.74",
                KnownValid: count(HdlCompatibilityExpectation.Valid),
                KnownValidPassing: count(HdlCompatibilityExpectation.Valid, r => r.Passed),
                FalsePositives: count(HdlCompatibilityExpectation.Valid, r => !r.Passed),
                Invalid: count(HdlCompatibilityExpectation.Invalid),
                InvalidDetected: count(HdlCompatibilityExpectation.Invalid, r => r.Passed),
                Limitations: count(HdlCompatibilityExpectation.Limitation),
                LimitationsStillRejected: count(HdlCompatibilityExpectation.Limitation, r => r.Passed),
                Projects: count(HdlCompatibilityExpectation.Project),
                ProjectsPassing: count(HdlCompatibilityExpectation.Project, r => r.Passed),
                // A crash always fails its case, so "crashed but passed" is not
                // a state that can exist; this counts crashes directly.
                Crashes: results.Count(r => r.Crashed),
                Categories: Summarize(results),
                Cases: results.OrderBy(r => r.Case.Id, StringComparer.Ordinal)
                    .Select(r => new CaseRecord(
                        r.Case.Id,
                        r.Case.Expectation.ToString(),
                        r.Passed,
                        r.ErrorIds,
                        r.Crashed))
                    .ToList());
    }

    /// <summary>The committed JSON summary. One trailing newline, LF line endings.</summary>
    public static string BuildJson(IReadOnlyList<HdlCompatibilityCaseResult> results)
        => JsonSerializer.Serialize(
                BuildSummary(results),
                new JsonSerializerOptions { WriteIndented = true })
            .Replace("\r\n", "\n") + "\n";

    /// <summary>Ids that passed in the committed JSON, or null when there is none yet.</summary>
    public static IReadOnlySet<string>? ReadCommittedPassing(string jsonPath)
    {
        // Null means there is no baseline yet, which differs from an empty set, meaning a baseline
        // in which nothing passed.
        if (!File.Exists(jsonPath))
        {
            return null;
        }

        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
        var passing = new HashSet<string>(StringComparer.Ordinal);
        // GetProperty throws when a key is missing, so a JSON file of another shape fails here
        // instead of returning a partial set.
        foreach (JsonElement case_ in doc.RootElement.GetProperty("Cases").EnumerateArray())
        {
            if (case_.GetProperty("Passed").GetBoolean())
            {
                // A null Id is stored as an empty string.
                passing.Add(case_.GetProperty("Id").GetString() ?? "");
            }
        }

        return passing;
    }

    public static string BuildMarkdown(IReadOnlyList<HdlCompatibilityCaseResult> results)
    {
        // Totals come from the same BuildSummary as the JSON, so both files report identical
        // numbers.
        Summary summary = BuildSummary(results);
        var sb = new System.Text.StringBuilder();
        // Newlines are written as "\n" throughout, so the output has LF endings on every platform.
        sb.Append("# HDL Compatibility Qualification\n\n");
        sb.Append($"**Version:** {summary.Version}\n\n");
        sb.Append("**Generated by:** `HdlCompatibilityQualificationTests.T00_RegenerateHdlCompatibilityQualificationOnDisk_WhenRequested` (`DRAVILIA_REGENERATE_DOCS=1`). Every fixture under `Tests/Fixtures/Compatibility` is run through the production entry points (`HdlAnalysisService.Check` for a file, `RtlProjectAnalysisService.CheckProject` for a project) and classified by the folder it lives in. See Docs/Testing.md, \"HDL compatibility corpus\".\n\n");

        sb.Append("## Totals\n\n");
        sb.Append($"- Known-valid cases: {summary.KnownValid}\n");
        sb.Append($"- Passing known-valid cases: {summary.KnownValidPassing}\n");
        sb.Append($"- False positives: {summary.FalsePositives}\n");
        sb.Append($"- Invalid cases tested: {summary.Invalid}\n");
        sb.Append($"- Invalid cases correctly detected: {summary.InvalidDetected}\n");
        sb.Append($"- Known limitations (still rejected): {summary.LimitationsStillRejected} of {summary.Limitations}\n");
        sb.Append($"- Realistic projects: {summary.ProjectsPassing} of {summary.Projects} clean\n");
        sb.Append($"- Crashes or internal failures: {summary.Crashes}\n\n");

        sb.Append("A false positive is a known-valid case with any Error-severity diagnostic, from any stage. An invalid case counts as detected only when a preprocessor, lexer or parser Error is reported (and the expected id, when one is named). A known limitation is valid HDL the engine still rejects; it is listed, never counted as passing, and the gate fails the moment one becomes clean so it can be promoted.\n\n");

        sb.Append("## By category\n\n");
        sb.Append("| Category | Valid | Passing | False positives | Invalid | Detected | Limitations |\n");
        sb.Append("|---|---|---|---|---|---|---|\n");
        foreach (HdlCompatibilityCategorySummary cat in summary.Categories)
        {
            // The false-positive column is Valid minus ValidPassing for the category.
            sb.Append($"| {cat.Category} | {cat.Valid} | {cat.ValidPassing} | {cat.Valid - cat.ValidPassing} | {cat.Invalid} | {cat.InvalidDetected} | {cat.LimitationsStillRejected} of {cat.Limitations} |\n");
        }

        // Projects is given its own row because Summarize does not cover it; its invalid and
        // limitation columns are dashes.
        sb.Append($"| Projects | {summary.Projects} | {summary.ProjectsPassing} | {summary.Projects - summary.ProjectsPassing} | - | - | - |\n\n");

        sb.Append("## False positives\n\n");
        // Failing projects appear here too; one that failed only because top did not resolve has
        // no error ids, so its line ends after the colon.
        var falsePositives = results
            .Where(r => r.Case.Expectation is HdlCompatibilityExpectation.Valid or HdlCompatibilityExpectation.Project)
            .Where(r => !r.Passed)
            .OrderBy(r => r.Case.Id, StringComparer.Ordinal)
            .ToList();
        if (falsePositives.Count == 0)
        {
            sb.Append("None.\n\n");
        }
        else
        {
            foreach (HdlCompatibilityCaseResult f in falsePositives)
            {
                sb.Append($"- `{f.Case.Id}`: {string.Join(", ", f.ErrorIds)}\n");
            }
        }

        // Each "None." already ends with a blank line, so the separating blank line is added only
        // after a non-empty list.
        if (falsePositives.Count > 0)
        {
            sb.Append('\n');
        }

        sb.Append("## Known limitations\n\n");
        var limitations = results
            .Where(r => r.Case.Expectation == HdlCompatibilityExpectation.Limitation)
            .OrderBy(r => r.Case.Id, StringComparer.Ordinal)
            .ToList();
        if (limitations.Count == 0)
        {
            sb.Append("None.\n\n");
        }
        else
        {
            foreach (HdlCompatibilityCaseResult l in limitations)
            {
                // For a limitation, passing means it is still rejected, so its errors are shown; a
                // failing one gets the promotion note instead.
                sb.Append($"- `{l.Case.Id}`: {(l.Passed ? string.Join(", ", l.ErrorIds) : "NOW CLEAN - promote to valid/")}\n");
            }
        }

        if (limitations.Count > 0)
        {
            sb.Append('\n');
        }

        sb.Append("## Invalid cases not detected\n\n");
        var missed = results
            .Where(r => r.Case.Expectation == HdlCompatibilityExpectation.Invalid && !r.Passed)
            .OrderBy(r => r.Case.Id, StringComparer.Ordinal)
            .ToList();
        if (missed.Count == 0)
        {
            sb.Append("None.\n\n");
        }
        else
        {
            foreach (HdlCompatibilityCaseResult m in missed)
            {
                // A missed case with no Error ids gets a fixed phrase; otherwise its ids are
                // listed, which covers Errors from the wrong stage or without the expected id.
                sb.Append($"- `{m.Case.Id}`: {(m.ErrorIds.Count == 0 ? "no syntax error reported" : string.Join(", ", m.ErrorIds))}\n");
            }
        }

        if (missed.Count > 0)
        {
            sb.Append('\n');
        }

        sb.Append("## External reference tools\n\n");
        // The report ends with a single newline after this paragraph.
        sb.Append("Reference tools (Verilator, Icarus Verilog, Slang) are optional qualification helpers, never a runtime dependency: `HdlCompatibilityReferenceToolTests` runs the valid corpus through the tool named by `DRAVILIA_HDL_REFERENCE_TOOL` when one is available and writes its findings beside the test output, outside this report, so this document stays machine-independent. Validity of every case is established from the language standard clause stated in the fixture's first line.\n");
        return sb.ToString();
    }

    /// <summary>The known-valid files, in a stable order, with their language.</summary>
    public static IEnumerable<(HdlCompatibilityCase Case, string Path, RtlLanguage Language)> ValidFiles(string repoRoot)
    {
        // A lazy iterator: Enumerate runs only when iteration starts, and only Valid cases are
        // yielded, never limitations or projects.
        foreach (HdlCompatibilityCase c in Enumerate(repoRoot))
        {
            if (c.Expectation != HdlCompatibilityExpectation.Valid)
            {
                continue;
            }

            string path = Path.Combine(RootPath(repoRoot), c.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            // The language is taken from the path suffix, which gives the same result as RunFile's
            // extension test.
            yield return (c, path, path.EndsWith(".sv", StringComparison.OrdinalIgnoreCase)
                ? RtlLanguage.SystemVerilog
                : RtlLanguage.Verilog);
        }
    }
}
