/*
 * Holds a fixed, hand-kept table of reviewed diagnostics from unmodified third-party
 * hardware-description corpus projects. Each row pairs a project, a file, a diagnostic id, an
 * occurrence count and a file hash with a disposition and a rationale text. Rows are built through
 * the Finding helper from shared rationale constants, grouped into one array per project, and
 * joined once into Entries during static initialization. The remaining members are read-only
 * queries over Entries: distinct project names, unresolved rows, a per-disposition row count and
 * an occurrence total. Because the arrays reach Entries through static field initializers, where
 * they sit in the file relative to Entries matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// Disposition ledger for diagnostics RTLStation emits against pinned, unmodified
/// real-source corpus projects.
///
/// Hash-scoped on purpose: each record carries the hash of the file it was reviewed
/// against, so a file that changes out from under a disposition can be reported as
/// one to re-review rather than silently inheriting an old judgement.
/// </summary>
internal static class HdlCorpusFindingLedger {
    /// <summary>
    /// Shared rationale for rows whose diagnostic comes from the chosen file set rather than from
    /// the code itself. It is paired with several ids (PROJ0003, PROJ0005, PROJ0032, PROJ0051,
    /// SV1800_0122), so a row's rationale records the reviewer's judgement for that row and cannot
    /// be inferred from its id. Editing this text changes every row that refers to it.
    /// </summary>
    private const string SubsetBoundary =
        "Correct diagnostic about a deliberately bounded subset: the declaration or " +
        "driver it refers to lives in a file outside the vendored selection. It is a " +
        "statement about the subset, not about RTLStation or the upstream source, and " +
        "it still fires on every run.";
    /// <summary>
    /// Used for the engine-caution rows that have no more specific text. Some SV1800_0128 and
    /// SV1800_0130 rows use this rather than UnusedParameter or WidthExtension, so the same
    /// diagnostic id can carry different rationales in different rows.
    /// </summary>
    private const string DesignQuality =
        "Correct, deliberately cautious design-quality observation on legal source. " +
        "RTLStation reports it by design; the upstream code is not wrong for triggering it.";
    /// <summary>
    /// Paired with SV1800_0128 in the rows that use it. Other SV1800_0128 rows point at
    /// DesignQuality instead, so a global id-to-text swap would rewrite judgements that were made
    /// per row.
    /// </summary>
    private const string UnusedParameter =
        "Correct and unremarkable: the module declares a parameter this configuration " +
        "never reads. Real IP is written to be parameterised beyond the way any one " +
        "instantiation uses it, so RTLStation is reporting a true fact about the code " +
        "rather than a defect.";
    /// <summary>
    /// Paired with SV1800_0130 in the rows that use it. The explanation stays true only while the
    /// diagnostic fires for implicit widening, so its wording should follow any change to what that
    /// id reports.
    /// </summary>
    private const string WidthExtension =
        "Correct: a narrower value is assigned to a wider target and the language " +
        "extends it implicitly. The source is legal and almost certainly deliberate; " +
        "RTLStation reports it because an UNintended extension is a real class of bug " +
        "and the source alone does not distinguish the two.";
    /// <summary>
    /// Rationale for the project-level PROJ0006 row at the head of each of the five project arrays.
    /// Those rows carry no file name and no hash because the finding concerns the project as a
    /// whole, not any single file.
    /// </summary>
    private const string NoTopSelected =
        "Genuine and correct: a corpus project deliberately selects no top module, so " +
        "the engine correctly reports that none is chosen.";

    /// <summary>
    /// Positional shorthand for the record constructor that forwards arguments in this order:
    /// project, file, id, occurrences, hash, disposition, rationale. File, id and hash are all
    /// strings, so swapping two of them still compiles. When adding rows, check the positions
    /// against a neighbouring row. Every row of one file must carry the same 64-character hash, or
    /// that file's rows disagree about which content they were reviewed against.
    /// </summary>
    private static HdlCorpusFindingRecord Finding(string project, string file, string id,
                                            int occurrences, string hash,
                                            HdlCorpusFindingDisposition disposition,
                                            string rationale) =>
        new(project, file, id, occurrences, hash, disposition, rationale);

    // ---------- CVA6-CV32E40P (root) ---------------------------------------

    private static readonly HdlCorpusFindingRecord[] Cva6Entries = {
        Finding("Cva6Core", "", "PROJ0006", 1, "", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, NoTopSelected),
        Finding("Cva6Core", "copro_alu.sv", "SV1800_0130", 9, "a6ffa7e2e0778bf1bc1b0609a1880ae9afcf8976d101c03ddb62a97ec00c1768", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, WidthExtension),
        Finding("Cva6Core", "cvxif_example_coprocessor.sv", "PROJ0003", 2, "aa3f44d9e7da0c71ff8b2e940cf7f9b4475d6b2fd49f298cf63c0009af21a9b7", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("Cva6Core", "cvxif_example_coprocessor.sv", "SV1800_0122", 1, "aa3f44d9e7da0c71ff8b2e940cf7f9b4475d6b2fd49f298cf63c0009af21a9b7", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("Cva6Core", "cvxif_example_coprocessor.sv", "SV1800_0128", 4, "aa3f44d9e7da0c71ff8b2e940cf7f9b4475d6b2fd49f298cf63c0009af21a9b7", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, UnusedParameter),
    };

    // ---------- CALIPTRA-RTL ------------------------------------------------

    private static readonly HdlCorpusFindingRecord[] CaliptraEntries = {
        Finding("CaliptraRtl", "", "PROJ0006", 1, "", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, NoTopSelected),
        Finding("CaliptraRtl", "axi_sub.sv", "PROJ0003", 3, "1b27c3f4cf004ee6288ab1dc31a09367dda068e671760bdfa2eb25197437178d", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "axi_sub.sv", "SV1800_0128", 3, "1b27c3f4cf004ee6288ab1dc31a09367dda068e671760bdfa2eb25197437178d", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, UnusedParameter),
        Finding("CaliptraRtl", "caliptra_axi_sram.sv", "PROJ0003", 1, "534f306d29c5fe42822f1caa79a260035d8522be8968be4d2da5701c71bd49d2", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "caliptra_axi_sram.sv", "SV1800_0128", 1, "534f306d29c5fe42822f1caa79a260035d8522be8968be4d2da5701c71bd49d2", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, UnusedParameter),
        Finding("CaliptraRtl", "doe_core_cbc_tb.sv", "SV1800_0128", 2, "ac5f83a8e7fd6d6da1e67682ec63462c17077e551df97020c1c3df5f598d339d", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, UnusedParameter),
        Finding("CaliptraRtl", "doe_ctrl_32bit_tb.sv", "PROJ0003", 1, "cdf16b8bb5cf9e6d65cf6d85a77c67f3175344a3749ef97cdd2a2b5f5c230ad7", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "doe_ctrl_32bit_tb.sv", "SV1800_0128", 10, "cdf16b8bb5cf9e6d65cf6d85a77c67f3175344a3749ef97cdd2a2b5f5c230ad7", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, UnusedParameter),
        Finding("CaliptraRtl", "doe_ctrl_64bit_tb.sv", "PROJ0003", 1, "814201e63c5e8ba11a1744cb9e8d214387bea7aa781d8477e09ac5bf7af4e861", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "doe_ctrl_64bit_tb.sv", "SV1800_0128", 11, "814201e63c5e8ba11a1744cb9e8d214387bea7aa781d8477e09ac5bf7af4e861", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, UnusedParameter),
        Finding("CaliptraRtl", "doe_ctrl_tb.sv", "PROJ0003", 1, "02ba0eed167d5ade495bec15aef7d265f0b9176c549432c69c035057de2216d1", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "doe_ctrl_tb.sv", "SV1800_0128", 10, "02ba0eed167d5ade495bec15aef7d265f0b9176c549432c69c035057de2216d1", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, UnusedParameter),
        Finding("CaliptraRtl", "ecc_adder.sv", "SV1800_0130", 1, "6993fa19662fbf06f951d3799c11c7c846b1901d12dc10bb136253996678a87b", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, WidthExtension),
        Finding("CaliptraRtl", "ecc_pe.sv", "SV1800_0130", 1, "5d95fcaacc6993ed448503332b5c32e7c3808a8934432563398d67214600ad97", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, WidthExtension),
        Finding("CaliptraRtl", "ecc_pe_final.sv", "SV1800_0130", 1, "e9ca1ea4dc2cf9dba0835664f21df9458febbfcd9a514104671027abf5d17260", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, WidthExtension),
        Finding("CaliptraRtl", "ecc_pe_first.sv", "SV1800_0130", 5, "ec2774608abe673b63bfa8da8f77ac237941f20e85bd29b7d4b3f26a484f17a4", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, WidthExtension),
        Finding("CaliptraRtl", "ecc_pm_ctrl.sv", "SV1800_0128", 1, "b45eb186dbb79706e4396739663289795daa9fde5e44ad0abacf607be48e2902", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, UnusedParameter),
        Finding("CaliptraRtl", "ecc_top.sv", "PROJ0003", 3, "5b727a2f05dace84b262b61a0c5b303b32268b08bf57d0463fbf7589c0241a1c", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "entropy_src_cntr_reg.sv", "PROJ0003", 1, "0ce30ac0dc20211b67c30014ace091a88092c814b5ecebee7a4920513b65063f", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "entropy_src_repcnts_ht.sv", "PROJ0003", 1, "6ecfd6a89a1a4a950e06768de9e58a2b488a3d2667c7698308e105c480daa20c", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "fv_sha256_constraints.sv", "PROJ0051", 4, "ad8819f50492c959de60fc343ed6154b6c113c67abf811b66c21014138e351c7", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "fv_sha256_core_constraints.sv", "PROJ0032", 1, "299df5cf3c59d1f85df2338303794a39884e6ec96565194f104ff9a863878566", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "fv_sha256_core_coverpoints.sv", "PROJ0032", 1, "9f5ab5d45d6d7c346243416e27320d48a5a3c2ae7228ded464e3154b37cbac27", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "hmac_core.sv", "PROJ0003", 2, "17eb38f4f70d75d50142bf60e2782737b896bc4375e3d75d18f3f60e5fb0f5c3", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "sha256.sv", "PROJ0003", 2, "556650ef04155dce2e2c3d81f58aed4f48c3ed6fac77234a6614ee9e21011011", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "sha256_ctrl.sv", "PROJ0003", 1, "d646de1f97b260f336377700cc4efff8c44779691d9fb61fa58aaa365b91d0a0", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CaliptraRtl", "sha256_ctrl_tb.sv", "SV1800_0128", 6, "21083bb149092b03356e3e011263e8b7223e6f54202aaf99090d97295df580dd", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, UnusedParameter),
    };

    // ---------- LOWRISC-IBEX ------------------------------------------------

    private static readonly HdlCorpusFindingRecord[] IbexEntries = {
        Finding("IbexRtl", "", "PROJ0006", 1, "", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, NoTopSelected),
        Finding("IbexRtl", "ibex_alu.sv", "SV1800_0120", 1, "06ce1c3ce30807f715478cf9e3bc279cac1c1cc2fb95d289516169fadcf7b7dc", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, DesignQuality),
        Finding("IbexRtl", "ibex_alu.sv", "SV1800_0130", 1, "06ce1c3ce30807f715478cf9e3bc279cac1c1cc2fb95d289516169fadcf7b7dc", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, DesignQuality),
        Finding("IbexRtl", "ibex_dummy_instr.sv", "PROJ0003", 1, "8899ec7fcd6df73d7ea96ad25e73f664ee2ae2a95b2186a36a7ab885e16e292e", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("IbexRtl", "ibex_dummy_instr.sv", "SV1800_0128", 1, "8899ec7fcd6df73d7ea96ad25e73f664ee2ae2a95b2186a36a7ab885e16e292e", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, DesignQuality),
        Finding("IbexRtl", "ibex_ex_block.sv", "PROJ0005", 1, "6451d5cd6af214b5fbb70f7499f898de981188cd7a25bf49247c0819b907c90b", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("IbexRtl", "ibex_prefetch_buffer.sv", "PROJ0003", 1, "2f5fa22949c9b8089d8b7918997ac544eb0e039a17a19b68818492d4199607d1", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("IbexRtl", "ibex_register_file_fpga.sv", "SV1800_0112", 2, "85fc2800b2c3f62f8d668bc5df9b694500fb15465caa442e8dde5cc00f6567df", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, DesignQuality),
        Finding("IbexRtl", "ibex_register_file_fpga.sv", "SV1800_0128", 1, "85fc2800b2c3f62f8d668bc5df9b694500fb15465caa442e8dde5cc00f6567df", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, DesignQuality),
        Finding("IbexRtl", "ibex_register_file_latch.sv", "PROJ0003", 2, "e9036eb7514f3d13405d91748263a3485ce74a6f1fec0ab4c2063b4f3cd8fe6e", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
    };

    // ---------- VEER EH1 ------------------------------------------------------

    private static readonly HdlCorpusFindingRecord[] VeerEntries = {
        Finding("VeerEh1Design", "", "PROJ0006", 1, "", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, NoTopSelected),
        Finding("VeerEh1Design", "axi4_to_ahb.sv", "PROJ0003", 32, "6302297ad831a26758a1edc4361361d57a214943ccfd24c56ae40ef2404103a7", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("VeerEh1Design", "axi4_to_ahb.sv", "SV1800_0112", 4, "6302297ad831a26758a1edc4361361d57a214943ccfd24c56ae40ef2404103a7", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, DesignQuality),
        Finding("VeerEh1Design", "axi4_to_ahb.sv", "SV1800_0118", 1, "6302297ad831a26758a1edc4361361d57a214943ccfd24c56ae40ef2404103a7", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, "Reviewed v0.3.189. get_nxtbyte_ptr assigns its result via a part-select inside an if inside a for loop (legal SystemVerilog). The detector behind HDLW0013 is deliberately not path-sensitive through loop bodies - documented in KnownUnsupportedSyntax and pinned by the one-branch-if test - and proving this assignment always executes requires loop analysis the engine intentionally does not do, so the warning reports uncertainty the engine genuinely has. Two adjacent quality issues recorded in the v0.3.189 release note: a top-level part-select result assignment is also unrecognized (an undocumented false-positive class this finding does not depend on), and the finding surfaces through the generic SV1800_0118 fallback whose message overclaims."),
        Finding("VeerEh1Design", "axi4_to_ahb.sv", "SV1800_0128", 2, "6302297ad831a26758a1edc4361361d57a214943ccfd24c56ae40ef2404103a7", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, DesignQuality),
        Finding("VeerEh1Design", "ifu_ifc_ctl.sv", "PROJ0003", 10, "d576f2dc2545a6d4e2d2d1a8fc42462c4fa844e4b22b529d118805b10fb39ff8", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("VeerEh1Design", "rvjtag_tap.sv", "SV1800_0124", 2, "3ccd08714aabd78792c26e5e5a91ffca32640f57af6328ad6d9cff181d3f7e4d", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, DesignQuality),
        Finding("VeerEh1Design", "svci_to_axi4.sv", "PROJ0003", 18, "546aade0a01deb49f5f496d132c975f7498f9910be464c6876f735a538c5b1c7", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
    };

    // ---------- OPENTITAN COMMON CELLS ----------------------------------------

    private static readonly HdlCorpusFindingRecord[] CommonCellsEntries = {
        Finding("CommonCellsSrc", "", "PROJ0006", 1, "", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, NoTopSelected),
        Finding("CommonCellsSrc", "cc_counter.sv", "PROJ0003", 1, "f5f43d9f876414e5ab52127b8b63c4a074993e6e689a2706c96c64bb2ce3e7fe", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CommonCellsSrc", "cc_edge_detect.sv", "PROJ0003", 1, "aeef02e6cfce3a7ae882d91226429dfd3f7ef21a3c18cc68da503b50304ff284", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CommonCellsSrc", "cc_edge_propagator_ack.sv", "PROJ0003", 1, "28e1c1b5096b0f98963f27d0e0fbdf2dd204ba453b836e033d2efc87f0e05161", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CommonCellsSrc", "cc_edge_propagator_rx.sv", "PROJ0003", 1, "6418191b80b0b263593c8d9dff627686118c11be91f1d03c5e963d61d366eeff", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CommonCellsSrc", "cc_fall_through_register.sv", "PROJ0003", 1, "e0b1c82dff436b7e3c097dfff551ad16c512de43718892b5f84b7039d3105a0f", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CommonCellsSrc", "cc_mem_to_banks.sv", "PROJ0003", 1, "8e919383a9037adb5619add71f836079fe94babfd2398f3ad816d5f387c3a063", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CommonCellsSrc", "cc_rstgen_bypass.sv", "PROJ0003", 3, "a7dab27285db6aecdb3146c9a34a418504d58f8a84f1e87b345b3fbe597e9712", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        // The one finding in this ledger that is a real defect in the upstream
        // source rather than a property of the selection or of the engine's caution.
        Finding("CommonCellsSrc", "cc_rstgen_bypass.sv", "PROJ0028", 1, "a7dab27285db6aecdb3146c9a34a418504d58f8a84f1e87b345b3fbe597e9712", HdlCorpusFindingDisposition.ConfirmedRealSourceDefect, "Genuine and correct: the branch really is unreachable given the parameter values the instantiation supplies. A true observation about the upstream source."),
        Finding("CommonCellsSrc", "cc_shift_register.sv", "PROJ0003", 1, "9e5b73e52232ce33f2ac71a732476eac964825ecaedd8a0ea48f6238f30218cf", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CommonCellsSrc", "cc_spill_register.sv", "PROJ0003", 1, "9fa980c80e230330d8ac7ef3af35bcec60014fd81a43f7adaf2ce3e6a4666094", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
        Finding("CommonCellsSrc", "cc_stream_join.sv", "PROJ0003", 1, "733f56ed3daf3c85bab2c81751310f7eaa1f69811d7bd365b44eae7c187aa892", HdlCorpusFindingDisposition.IntentionallyConservativeWarning, SubsetBoundary),
    };

    /// <summary>
    /// Static field initializers run in textual order, so all five arrays above exist by the time
    /// BuildEntries runs. If this field were moved above them, AddRange would receive null and
    /// throw ArgumentNullException, which would fail the whole type initialization. Entries is
    /// built once, while ProjectNames, Unresolved, CountWith and TotalOccurrences recompute over it
    /// on every access. With the rows as they stand, every disposition is
    /// IntentionallyConservativeWarning or ConfirmedRealSourceDefect, so Unresolved returns an
    /// empty list.
    /// </summary>
    public static readonly IReadOnlyList<HdlCorpusFindingRecord> Entries = BuildEntries();

    /// <summary>
    /// Joins the project arrays in a fixed order (Ibex, Veer, CommonCells, Cva6, Caliptra) that
    /// differs from their declaration order. Entries therefore lists rows in this order, which is
    /// why ProjectNames and Unresolved sort explicitly instead of relying on it. No deduplication
    /// happens here: a repeated project, file and id row would appear twice and be counted twice by
    /// CountWith and TotalOccurrences.
    /// </summary>
    private static List<HdlCorpusFindingRecord> BuildEntries() {
        var all = new List<HdlCorpusFindingRecord>();
        // A new project array needs its own AddRange line here. An array that is declared but not
        // added is never reachable through Entries or any query, so its rows silently drop out of
        // every count.
        all.AddRange(IbexEntries);
        all.AddRange(VeerEntries);
        all.AddRange(CommonCellsEntries);
        all.AddRange(Cva6Entries);
        all.AddRange(CaliptraEntries);
        return all;
    }

    /// <summary>Project names that have at least one finding here, in a stable order.</summary>
    public static IReadOnlyList<string> ProjectNames =>
        Entries.Select(e => e.ProjectName).Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Findings a maintainer has not yet reached a defensible disposition on, ordered
    /// by project, file and diagnostic id.
    /// </summary>
    public static IReadOnlyList<HdlCorpusFindingRecord> Unresolved =>
        Entries
            .Where(e => e.Disposition == HdlCorpusFindingDisposition.Uncategorized
                     || e.Disposition == HdlCorpusFindingDisposition.NeedsInvestigation)
            .OrderBy(e => e.ProjectName, StringComparer.Ordinal)
            .ThenBy(e => e.FileName, StringComparer.Ordinal)
            .ThenBy(e => e.DiagnosticId, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Counts rows, not occurrences: a row recording 32 occurrences adds one here. For example,
    /// CountWith(ConfirmedRealSourceDefect) returns 1, because only the reset-generator PROJ0028
    /// row has that disposition. TotalOccurrences instead sums each row's Occurrences field, so the
    /// 32-occurrence row adds 32 there.
    /// </summary>
    public static int CountWith(HdlCorpusFindingDisposition disposition) =>
        Entries.Count(e => e.Disposition == disposition);

    /// <summary>Sum of recorded occurrences across every entry.</summary>
    public static int TotalOccurrences => Entries.Sum(e => e.Occurrences);
}
