/*
 * Classifies file paths into project roles through the extension catalog and answers membership
 * questions from that role. Each per-path check goes through ClassifyFile, which turns a catalog
 * miss into Unsupported, and then applies one of the role predicates: HDL roles, project-support
 * roles, or their union for admission. The two extension lists are computed once, when the type
 * initializes, from the same catalog and the same predicates. Path normalization and comparison
 * decide whether two spellings denote one file, and the project-file extension helpers check and
 * add the project suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalnoLor.Files;

namespace TalnoLor;

/// <summary>
/// Membership policy for project-related files. The exact-extension catalog decides support.
/// </summary>
internal static class RtlProjectFilePolicy
{
    /// <summary>
    /// Selected once at type initialization from the catalog entries whose role passes IsHdlRole,
    /// the same predicate the per-path HDL checks use.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedHdlExtensions =
        FileTypeCatalog.Extensions(d => IsHdlRole(d.ProjectRole));

    public static readonly IReadOnlyList<string> ProjectSupportExtensions =
        FileTypeCatalog.Extensions(d => IsProjectSupportRole(d.ProjectRole));

    /// <summary>
    /// A path the catalog does not recognize yields Unsupported, which every role predicate in this
    /// class answers false for.
    /// </summary>
    public static RtlProjectFileRole ClassifyFile(string path) =>
        FileTypeCatalog.Find(path)?.ProjectRole ?? RtlProjectFileRole.Unsupported;

    public static bool IsAnalyzableHdlSource(string path) => IsHdlRole(ClassifyFile(path));
    /// <summary>
    /// Gives the same answer as IsAnalyzableHdlSource, since both go through the same role check.
    /// </summary>
    public static bool IsSupportedHdlSource(string path) => IsAnalyzableHdlSource(path);
    public static bool IsAdmissibleProjectFile(string path) => IsAdmissibleRole(ClassifyFile(path));

    /// <summary>
    /// These seven non-HDL roles are the ones a project may hold, and the same seven have captions
    /// in DescribeSupportRole.
    /// </summary>
    public static bool IsProjectSupportRole(RtlProjectFileRole role) => role is RtlProjectFileRole.ConstraintFile
        or RtlProjectFileRole.ToolScript or RtlProjectFileRole.VendorProjectConfig or RtlProjectFileRole.IpMetadata
        or RtlProjectFileRole.FirmwareImage or RtlProjectFileRole.MemoryInitialization or RtlProjectFileRole.BinaryImage;

    public static bool IsProjectSupportFile(string path) => IsProjectSupportRole(ClassifyFile(path));
    private static bool IsAdmissibleRole(RtlProjectFileRole role) => IsHdlRole(role) || IsProjectSupportRole(role);
    /// <summary>
    /// VerilogTaskFile counts as HDL here, so task files are admitted and counted, even though
    /// IsIncludeOnlyFragmentRole also marks them as include-only.
    /// </summary>
    private static bool IsHdlRole(RtlProjectFileRole role) => role is RtlProjectFileRole.VerilogSource
        or RtlProjectFileRole.VerilogHeader or RtlProjectFileRole.SystemVerilogSource or RtlProjectFileRole.SystemVerilogHeader
        or RtlProjectFileRole.VhdlSource or RtlProjectFileRole.VerilogTaskFile;

    public static bool IsIncludeOnlyFragmentRole(RtlProjectFileRole role) => role == RtlProjectFileRole.VerilogTaskFile;
    /// <summary>
    /// A null path returns false before any classification.
    /// </summary>
    public static bool IsIncludeOnlyFragment(string path) => path is not null && IsIncludeOnlyFragmentRole(ClassifyFile(path));
    /// <summary>
    /// A null sequence counts as zero; each entry is classified by its FilePath, so two HDL sources
    /// plus one constraint file give 2.
    /// </summary>
    public static int CountAnalyzableHdlFiles(IEnumerable<RtlProjectFile>? files) =>
        files?.Count(f => IsAnalyzableHdlSource(f.FilePath)) ?? 0;

    /// <summary>
    /// Null is returned for HDL and unsupported roles, so a null caption tells the caller the role
    /// is not a support role.
    /// </summary>
    public static string? DescribeSupportRole(RtlProjectFileRole role) => role switch
    {
        RtlProjectFileRole.ConstraintFile => "constraint file",
        RtlProjectFileRole.ToolScript => "tool script",
        RtlProjectFileRole.VendorProjectConfig => "vendor configuration",
        RtlProjectFileRole.IpMetadata => "IP metadata",
        RtlProjectFileRole.FirmwareImage => "firmware image",
        RtlProjectFileRole.MemoryInitialization => "memory initialization",
        RtlProjectFileRole.BinaryImage => "binary image",
        _ => null
    };

    public static bool IsHdlLanguage(RtlLanguage language) => language
        is RtlLanguage.Verilog or RtlLanguage.SystemVerilog or RtlLanguage.Vhdl;

    /// <summary>Only an HDL language can override a stored or detected HDL role.</summary>
    public static RtlLanguage? SanitizeLanguageOverride(RtlLanguage? language) =>
        language is { } value && IsHdlLanguage(value) ? value : null;

    /// <summary>The HDL language of a catalog role, or null for non-HDL roles.</summary>
    public static RtlLanguage? GetLanguage(RtlProjectFileRole role) => role switch
    {
        RtlProjectFileRole.VerilogSource or RtlProjectFileRole.VerilogHeader
            or RtlProjectFileRole.VerilogTaskFile => RtlLanguage.Verilog,
        RtlProjectFileRole.SystemVerilogSource or RtlProjectFileRole.SystemVerilogHeader => RtlLanguage.SystemVerilog,
        RtlProjectFileRole.VhdlSource => RtlLanguage.Vhdl,
        _ => null
    };

    /// <summary>
    /// A null result means the path is admissible, and any string is the rejection message; the
    /// project-metadata role gets its own wording so the project file itself is named as such.
    /// </summary>
    public static string? GetRejectionReason(string path)
    {
        var role = ClassifyFile(path);
        if (IsAdmissibleRole(role)) return null;
        var name = SafeFileName(path);
        return role == RtlProjectFileRole.ProjectMetadata
            ? $"{name} is an RTLStation project file and cannot be added as an HDL source."
            : $"{name} is not a supported HDL source file.";
    }
    /// <summary>
    /// Falls back to the raw path if extracting the name throws, so building the rejection message
    /// does not fail on a malformed path.
    /// </summary>
    private static string SafeFileName(string path) { try { return Path.GetFileName(path); } catch { return path; } }

    /// <summary>
    /// Resolves to an absolute path and applies Unicode composition (NFC), so composed and
    /// decomposed spellings of one name compare equal; on any exception the input is returned
    /// unchanged.
    /// </summary>
    public static string NormalizePath(string path)
    {
        try { return Path.GetFullPath(path).Normalize(System.Text.NormalizationForm.FormC); }
        catch { return path; }
    }

    /// <summary>
    /// The extension check ignores case, so "Design.RTLSTATION" passes; null or whitespace input is
    /// false.
    /// </summary>
    public static bool HasProjectFileExtension(string? path) =>
        !string.IsNullOrWhiteSpace(path) && string.Equals(Path.GetExtension(path), ".rtlstation", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appends rather than replaces, so "top.json" becomes "top.json.rtlstation".
    /// </summary>
    public static string EnsureProjectFileExtension(string path) =>
        HasProjectFileExtension(path) ? path : path + ".rtlstation";

    /// <summary>
    /// Both sides are made absolute against the current directory and compared ignoring case, so a
    /// relative and an absolute spelling of the same file match.
    /// </summary>
    public static bool AreSameFile(string pathA, string pathB) =>
        string.Equals(NormalizePath(pathA), NormalizePath(pathB), StringComparison.OrdinalIgnoreCase);
}
