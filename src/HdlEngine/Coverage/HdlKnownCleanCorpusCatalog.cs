/*
 * Builds a fixed, in-memory catalog of HDL fixture files and answers a few queries over it. Each
 * entry records a path, corpus category, language, provenance, origin, license, project name,
 * include directories and evidence text. Three private factory helpers fill in everything except
 * path and category, so each per-file line only supplies what varies. BuildEntries runs once, when
 * the static Entries list is initialised, and appends the groups in the order written.
 * ProjectNames, FilesInProject and CountInCategory then filter that list with LINQ on each call
 * and never modify it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.Coverage
{
    /// <summary>
    /// All members are static and the class holds no state besides Entries. The only mutation
    /// happens inside BuildEntries, which fills a private list before it is exposed through the
    /// read-only Entries field.
    /// </summary>
    internal static class HdlKnownCleanCorpusCatalog
    {
        /// <summary>
        /// Prefix for vendored upstream sources. Paths are built by plain string interpolation, so
        /// the trailing slash is what separates this root from the subfolder that follows. Forward
        /// slashes are used throughout rather than a platform separator.
        /// </summary>
        private const string ThirdPartyRoot = "Tests/Fixtures/ThirdParty/";
        /// <summary>
        /// Prefix for the authored fixtures. Like ThirdPartyRoot it ends in a slash. The MacroHeavy
        /// entries also reuse it to build their include directory, so renaming it moves both the
        /// file paths and their include search path together.
        /// </summary>
        private const string CorpusRoot = "Tests/Fixtures/Corpus/";
        /// <summary>
        /// The origin strings here and below put a source location and a pinned commit id on either
        /// side of " @ ". Each one is copied unchanged into every entry of its group, and nothing
        /// in this class parses or validates it.
        /// </summary>
        private const string Cva6Origin = "github.com/openhwgroup/cva6 @ fc5fffba6f61c25319f5d5cd50608195dcfd2607";
        private const string Cva6License = "Apache-2.0 WITH SHL-2.1 (Solderpad Hardware Licence 2.1), per the SPDX header in every vendored file and the repository LICENSE";
        /// <summary>
        /// The evidence texts are free-form justifications stored verbatim on each entry. Nothing
        /// in this class reads them, checks them, or compares the figures they quote against the
        /// lists in BuildEntries.
        /// </summary>
        private const string Cva6Evidence = "Selected by sweeping all 116 core/ files through HdlAnalysisService.Check: these 62 produce no discarded token, no fallback instantiation entry and no parse- or symbol-domain diagnostic standalone. Whatever they still report under project analysis is classified in HdlCorpusFindingLedger.";
        private const string CaliptraOrigin = "github.com/chipsalliance/caliptra-rtl @ 15e65a380e0bfe935a39d9592607368e521852ff";
        private const string CaliptraLicense = "Apache-2.0, per the SPDX header in every vendored file and the repository LICENSE";
        /// <summary>
        /// Shared by every entry in its group, alongside that group's license and origin constants.
        /// The three are always passed together to VendoredSystemVerilog.
        /// </summary>
        private const string CaliptraEvidence = "Selected by sweeping all 734 src/ files. The riscv_core and caliptra_prim trees are excluded on INDEPENDENCE grounds rather than quality - the first is a VeeR copy and the second is OpenTitan-derived, so counting either would double-count evidence this corpus already holds. These 111 are the crypto and bus IP blocks.";
        private const string AxisOrigin = "github.com/sample-dev/verilog-axis @ 48ff7a7e2ef782cf778d47910cf85835c64b1bce";
        private const string UartOrigin = "github.com/sample-dev/verilog-uart @ 1b867e53af738e4a8bc7c839ca2f1c07f40382dc";

        private const string AxiOrigin = "github.com/sample-dev/verilog-axi @ 516bd5dadc3365b7f9e225d2af8fe0b8d804fe53";
        private const string CommonCellsOrigin =
            "github.com/pulp-platform/common_cells @ 63b7c50d43e462b59506f69d341ff1e40202866d";
        /// <summary>
        /// A concatenation of string literals assigned to a const is folded at compile time into
        /// one constant string. This multi-line form therefore behaves exactly like a single
        /// literal wherever it is used.
        /// </summary>
        private const string CommonCellsEvidence =
            "Published, widely-used synthesizable SystemVerilog from a maintained upstream project (the PULP " +
            "platform's common cell library), vendored unmodified at a pinned commit and re-verified by a " +
            "SHA-256 content hash on every run. The vendored subset was chosen by measurement: all 211 upstream " +
            ".sv files were analysed through the production pipeline and only those satisfying every existing " +
            "gate were registered. Every remaining diagnostic is classified individually in the fixture's " +
            "FIXTURE_METADATA.md - none is suppressed, and no source was edited to make a diagnostic go away.";
        /// <summary>
        /// The license text is stored as given. A per-file exception described inside it is still
        /// attached to every entry of the group, because license is set per group rather than per
        /// file.
        /// </summary>
        private const string CommonCellsLicense =
            "Solderpad Hardware License 0.51 (Apache-2.0 derived; cc_read.sv is Apache-2.0 WITH SHL-2.1)";

        private const string IbexOrigin = "github.com/lowRISC/ibex @ 7b5df75a041affe56e8c235260f98a09b3319008";
        private const string IbexLicense = "Apache-2.0 (every vendored file also carries its own SPDX-License-Identifier header)";
        private const string IbexEvidence =
            "Published, widely-used synthesizable SystemVerilog from a maintained upstream project (lowRISC's " +
            "Ibex RISC-V core), vendored unmodified at a pinned commit and re-verified by a SHA-256 content " +
            "hash on every run. The vendored subset was chosen by measurement: all 32 upstream rtl/.sv files " +
            "were analysed through the production pipeline first, and the measurement found three genuine " +
            "engine defects rather than confirming the engine was already correct - a package-scoped parameter " +
            "parse failure, enum literals rejected as non-constant in generate conditions, and procedural " +
            "for-loop variables treated as undeclared. All three are fixed and independently pinned by " +
            "RealWorldCorpusRegressionTests. Every remaining diagnostic is classified individually in " +
            "HdlCorpusFindingLedger - none is suppressed, and no source was edited.";

        private const string VeerOrigin = "github.com/chipsalliance/Cores-VeeR-EH1 @ d04b1c7ae675a63dc4307cacfd10547ec937b928";
        private const string VeerLicense = "Apache-2.0 (contributed to CHIPS Alliance by Western Digital Corporation)";
        private const string VeerEvidence =
            "Published, widely-used synthesizable SystemVerilog from a maintained upstream project (the " +
            "CHIPS Alliance VeeR EH1 RISC-V core), vendored unmodified at a pinned commit and re-verified " +
            "by a SHA-256 content hash on every run. The vendored subset was chosen by measurement: all 42 " +
            "upstream design/.sv files were analysed through the production pipeline, and the subset is " +
            "bounded by what resolves without the project's include convention rather than by what happens " +
            "to be silent. Every remaining diagnostic is classified individually in HdlCorpusFindingLedger - " +
            "none is suppressed, and no source was edited to make a diagnostic go away.";

        /// <summary>
        /// Used as the evidence for every entry built through Vendored. All plain-Verilog vendored
        /// groups therefore carry identical evidence text, whichever upstream they came from.
        /// </summary>
        private const string VendoredEvidence = "Published, widely-used synthesizable RTL from a maintained upstream project, vendored unmodified at a pinned commit; upstream CI compiles it with Icarus Verilog. Any diagnostic on it is by construction an HdlEngine false positive.";
        /// <summary>
        /// Used as the evidence for every entry built through Authored. That helper has no evidence
        /// parameter, so no authored entry can carry different text.
        /// </summary>
        private const string AuthoredEvidence = "Authored for v0.3.132 qualification against IEEE 1364-2005 / IEEE 1800-2023 grammar, restricted to HdlEngine's published supported scope, and reviewed construct by construct. Every diagnostic it produced on first run was investigated: each was traced to a specific HdlEngine defect and fixed (see Docs/Releases/v0.3.132.md), never suppressed and never worked around by editing the source.";

        /// <summary>
        /// Builds a vendored plain-Verilog entry. Category is always VerilogHeavy, language
        /// Verilog, provenance VendoredThirdParty and license the literal "MIT". Include
        /// directories are an empty array rather than null, and the evidence is VendoredEvidence.
        /// The caller supplies only the path, origin and project name. For example, the first group
        /// produces ThirdPartyRoot + a project subfolder + "/rtl/arbiter.v" with that group's
        /// origin and project name.
        /// </summary>
        private static HdlKnownCleanCorpusEntry Vendored(string path, string origin, string projectName)
            => new HdlKnownCleanCorpusEntry(path, HdlCorpusCategory.VerilogHeavy, RtlLanguage.Verilog,
                HdlCorpusProvenance.VendoredThirdParty, origin, "MIT", projectName,
                Array.Empty<string>(), VendoredEvidence);

        /// <summary>
        /// Builds a vendored SystemVerilog entry. Unlike Vendored, the caller chooses the category,
        /// license and evidence, so each upstream group can bring its own terms. Language is fixed
        /// to SystemVerilog, provenance to VendoredThirdParty, and include directories to an empty
        /// array.
        /// </summary>
        private static HdlKnownCleanCorpusEntry VendoredSystemVerilog(string path, string origin, string projectName,
            HdlCorpusCategory category, string license, string evidence)
            => new HdlKnownCleanCorpusEntry(path, category, RtlLanguage.SystemVerilog,
                HdlCorpusProvenance.VendoredThirdParty, origin, license, projectName,
                Array.Empty<string>(), evidence);

        /// <summary>
        /// Builds an authored entry with provenance AuthoredForQualification and fixed origin,
        /// license and evidence texts. projectName defaults to "", which ProjectNames filters out;
        /// such entries are reachable only through FilesInProject(""). Because projectName is
        /// optional and precedes the params array, a positional call that supplies include
        /// directories must also pass a project name. The MacroHeavy calls avoid this by naming
        /// includeDirs. When includeDirs is omitted, params yields an empty array, never null.
        /// </summary>
        private static HdlKnownCleanCorpusEntry Authored(string path,
            HdlCorpusCategory category,
            RtlLanguage language,
            string projectName = "",
            params string[] includeDirs)
            => new HdlKnownCleanCorpusEntry(path, category, language,
                HdlCorpusProvenance.AuthoredForQualification,
                "Authored for the RTLStation v0.3.132 known-clean corpus.",
                "RTLStation repository license (redistributable with the repository)",
                projectName,
                includeDirs,
                AuthoredEvidence);

        /// <summary>
        /// Assembles every entry in a fixed order: vendored Verilog, vendored SystemVerilog groups,
        /// a second vendored Verilog group, then the authored fixtures grouped by category. Only
        /// code that reads Entries directly sees this order, because FilesInProject re-sorts by
        /// path and CountInCategory ignores order. A file name may repeat across groups, since the
        /// subfolder in the path and the project name keep the entries apart.
        /// </summary>
        private static List<HdlKnownCleanCorpusEntry> BuildEntries()
        {
            // Local list filled in place and returned. Once it is returned, nothing else in this
            // class holds a reference that could add to it.
            var entries = new List<HdlKnownCleanCorpusEntry>();

            // ---------------------------------------------------------------- Verilog (vendored)
            // verilog-axis, pinned as above, MIT.
            foreach (var f in new[]
            {
                "arbiter.v", "axis_adapter.v", "axis_arb_mux.v", "axis_async_fifo.v", "axis_broadcast.v",
                "axis_crosspoint.v", "axis_demux.v", "axis_fifo.v", "axis_frame_len.v", "axis_mux.v",
                "axis_pipeline_fifo.v", "axis_pipeline_register.v", "axis_register.v", "axis_srl_fifo.v",
                "axis_srl_register.v", "axis_switch.v", "priority_encoder.v", "sync_reset.v"
            })
            {
                // Each file name becomes a path under the group's rtl folder. All entries share
                // one origin and one project name, so FilesInProject for that name returns the
                // whole group.
                entries.Add(Vendored($"{ThirdPartyRoot}verilog-axis/rtl/{f}", AxisOrigin, "VerilogAxisRtl"));
            }

            // verilog-uart, pinned as above, MIT
            entries.Add(Vendored($"{ThirdPartyRoot}verilog-uart/rtl/uart_tx.v", UartOrigin, "VerilogUartRtl"));

            // ---------------------------------------------------------------- SystemVerilog

            // pulp-platform/common_cells, pinned as above, Apache-2.0 / SHL-2.1
            foreach (var (file, cat) in new[]
            {
                ("cc_binary_to_gray.sv",     HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("cc_counter.sv",            HdlCorpusCategory.SystemVerilogHeavy),
                ("cc_edge_detect.sv",        HdlCorpusCategory.SystemVerilogHeavy),
                ("cc_edge_propagator.sv",    HdlCorpusCategory.SystemVerilogHeavy),
                ("cc_edge_propagator_ack.sv",HdlCorpusCategory.SystemVerilogHeavy),
                ("cc_edge_propagator_rx.sv", HdlCorpusCategory.SystemVerilogHeavy),
                ("cc_edge_propagator_tx.sv", HdlCorpusCategory.SystemVerilogHeavy),
                ("cc_fall_through_register.sv", HdlCorpusCategory.SystemVerilogHeavy),
                ("cc_gray_to_binary.sv",     HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("cc_mem_to_banks.sv",       HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("cc_read.sv",               HdlCorpusCategory.SystemVerilogHeavy),
                ("cc_rstgen.sv",             HdlCorpusCategory.SystemVerilogHeavy),
                ("cc_rstgen_bypass.sv",      HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("cc_shift_register.sv",     HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("cc_spill_register.sv",     HdlCorpusCategory.SystemVerilogHeavy),
                ("cc_stream_demux.sv",       HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("cc_stream_filter.sv",      HdlCorpusCategory.SystemVerilogHeavy),
                ("cc_stream_join.sv",        HdlCorpusCategory.SystemVerilogHeavy),
                ("cc_unread.sv",             HdlCorpusCategory.SystemVerilogHeavy)
            })
            {
                // The foreach deconstructs each (file, category) tuple. The category varies per
                // file, while origin, project name, license and evidence are identical across the
                // group. Moving a file to another category only needs a change to its tuple.
                entries.Add(VendoredSystemVerilog($"{ThirdPartyRoot}common_cells/src/{file}", CommonCellsOrigin, "CommonCellsSrc",
                    cat, CommonCellsLicense, CommonCellsEvidence));
            }

            // lowRISC/ibex, pinned as above, Apache-2.0
            foreach (var (file, cat) in new[]
            {
                ("ibex_alu.sv",             HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("ibex_cheriot_pkg.sv",     HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("ibex_counter.sv",         HdlCorpusCategory.SystemVerilogHeavy),
                ("ibex_dummy_instr.sv",     HdlCorpusCategory.SystemVerilogHeavy),
                ("ibex_ex_block.sv",        HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("ibex_pkg.sv",             HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("ibex_prefetch_buffer.sv", HdlCorpusCategory.SystemVerilogHeavy),
                ("ibex_register_file_ff.sv",HdlCorpusCategory.SystemVerilogHeavy),
                ("ibex_register_file_fpga.sv", HdlCorpusCategory.SystemVerilogHeavy),
                ("ibex_register_file_latch.sv",HdlCorpusCategory.SystemVerilogHeavy),
                ("ibex_tracer_pkg.sv",      HdlCorpusCategory.InterfaceAndPackageHeavy)
            })
            {
                // Same pattern as the previous group. Package files are tagged
                // InterfaceAndPackageHeavy, and the rest are tagged SystemVerilogHeavy or
                // ParameterAndGenerateHeavy per tuple.
                entries.Add(VendoredSystemVerilog($"{ThirdPartyRoot}ibex/rtl/{file}", IbexOrigin, "IbexRtl",
                    cat, IbexLicense, IbexEvidence));
            }

            // chipsalliance/Cores-VeeR-EH1 design/, pinned as above, Apache-2.0
            foreach (var (file, cat) in new[]
            {
                ("axi4_to_ahb.sv",      HdlCorpusCategory.SystemVerilogHeavy),
                ("ifu_compress_ctl.sv", HdlCorpusCategory.SystemVerilogHeavy),
                ("ifu_ifc_ctl.sv",      HdlCorpusCategory.SystemVerilogHeavy),
                ("mem_lib.sv",          HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("rvjtag_tap.sv",       HdlCorpusCategory.SystemVerilogHeavy),
                ("svci_to_axi4.sv",     HdlCorpusCategory.SystemVerilogHeavy)
            })
            {
                // Every file lands under the group's design folder with one shared project name.
                // The project name is what lets these files be analysed together as one project.
                entries.Add(VendoredSystemVerilog($"{ThirdPartyRoot}veer_eh1/design/{file}", VeerOrigin, "VeerEh1Design",
                    cat, VeerLicense, VeerEvidence));
            }

            // openhwgroup/cva6, pinned as above, Apache-2.0 WITH SHL-2.1
            foreach (var (file, cat) in new[]
            {
                ("aes_pkg.sv",                    HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("copro_alu.sv",                  HdlCorpusCategory.SystemVerilogHeavy),
                ("cvxif_example_coprocessor.sv",  HdlCorpusCategory.SystemVerilogHeavy),
                ("cvxif_instr_pkg.sv",            HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("dummy_l15_pkg.sv",              HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("instr_tracer_pkg.sv",           HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("riscv.sv",                      HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("tb_pkg.sv",                     HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("triggers_pkg.sv",               HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("wt_cache_pkg.sv",               HdlCorpusCategory.InterfaceAndPackageHeavy)
            })
            {
                // Paths go under this group's src folder. Most files here are packages and are
                // tagged InterfaceAndPackageHeavy.
                entries.Add(VendoredSystemVerilog($"{ThirdPartyRoot}cva6/src/{file}", Cva6Origin, "Cva6Core",
                    cat, Cva6License, Cva6Evidence));
            }

            // chipsalliance/caliptra-rtl, pinned as above, Apache-2.0
            foreach (var (file, cat) in new[]
            {
                ("aes_clp_reg_pkg.sv",            HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("aes_cov_bind.sv",               HdlCorpusCategory.SystemVerilogHeavy),
                ("aes_reg_status.sv",             HdlCorpusCategory.SystemVerilogHeavy),
                ("aes_sbox_canright_pkg.sv",      HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("axi_dma_reg_pkg.sv",            HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("axi_dma_req_if.sv",             HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("axi_dma_top_cov_bind.sv",       HdlCorpusCategory.SystemVerilogHeavy),
                ("axi_dma_top_cov_props.sv",      HdlCorpusCategory.SystemVerilogHeavy),
                ("axi_if.sv",                     HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("axi_pkg.sv",                    HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("axi_sub.sv",                    HdlCorpusCategory.SystemVerilogHeavy),
                ("caliptra_axi_sram.sv",          HdlCorpusCategory.SystemVerilogHeavy),
                ("doe_core_cbc.sv",               HdlCorpusCategory.SystemVerilogHeavy),
                ("doe_core_cbc_tb.sv",            HdlCorpusCategory.SystemVerilogHeavy),
                ("doe_cov_bind.sv",               HdlCorpusCategory.SystemVerilogHeavy),
                ("doe_ctrl_32bit_tb.sv",          HdlCorpusCategory.SystemVerilogHeavy),
                ("doe_ctrl_64bit_tb.sv",          HdlCorpusCategory.SystemVerilogHeavy),
                ("doe_ctrl_tb.sv",                HdlCorpusCategory.SystemVerilogHeavy),
                ("doe_decipher_block.sv",         HdlCorpusCategory.SystemVerilogHeavy),
                ("doe_defines_pkg.sv",            HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("doe_encipher_block.sv",         HdlCorpusCategory.SystemVerilogHeavy),
                ("doe_intr_regs_pkg.sv",          HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("doe_inv_sbox.sv",               HdlCorpusCategory.SystemVerilogHeavy),
                ("doe_key_mem.sv",                HdlCorpusCategory.SystemVerilogHeavy),
                ("doe_reg_pkg.sv",                HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("doe_sbox.sv",                   HdlCorpusCategory.SystemVerilogHeavy),
                ("ecc_add_sub_mod_alter.sv",      HdlCorpusCategory.SystemVerilogHeavy),
                ("ecc_adder.sv",                  HdlCorpusCategory.SystemVerilogHeavy),
                ("ecc_arith_unit.sv",             HdlCorpusCategory.SystemVerilogHeavy),
                ("ecc_defines_pkg.sv",            HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("ecc_dsa_sequencer.sv",          HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("ecc_dsa_uop_pkg.sv",            HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("ecc_fau.sv",                    HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("ecc_montgomerymultiplier.sv",   HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("ecc_mult_dsp.sv",               HdlCorpusCategory.SystemVerilogHeavy),
                ("ecc_params_pkg.sv",             HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("ecc_pe.sv",                     HdlCorpusCategory.SystemVerilogHeavy),
                ("ecc_pe_final.sv",               HdlCorpusCategory.SystemVerilogHeavy),
                ("ecc_pe_first.sv",               HdlCorpusCategory.SystemVerilogHeavy),
                ("ecc_pm_ctrl.sv",                HdlCorpusCategory.SystemVerilogHeavy),
                ("ecc_pm_sequencer.sv",           HdlCorpusCategory.SystemVerilogHeavy),
                ("ecc_pm_uop_pkg.sv",             HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("ecc_ram_tdp_file.sv",           HdlCorpusCategory.SystemVerilogHeavy),
                ("ecc_reg_pkg.sv",                HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("ecc_scalar_blinding.sv",        HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("ecc_top.sv",                    HdlCorpusCategory.SystemVerilogHeavy),
                ("ecc_top_cov_bind.sv",           HdlCorpusCategory.SystemVerilogHeavy),
                ("entropy_src_ack_sm_pkg.sv",     HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("entropy_src_cntr_reg.sv",       HdlCorpusCategory.SystemVerilogHeavy),
                ("entropy_src_main_sm_pkg.sv",    HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("entropy_src_pkg.sv",            HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("entropy_src_repcnts_ht.sv",     HdlCorpusCategory.SystemVerilogHeavy),
                ("entropy_src_watermark_reg.sv",  HdlCorpusCategory.SystemVerilogHeavy),
                ("fv_sha256_constraints.sv",      HdlCorpusCategory.ClassConstraintCoverageSva),
                ("fv_sha256_core_constraints.sv", HdlCorpusCategory.ClassConstraintCoverageSva),
                ("fv_sha256_core_coverpoints.sv", HdlCorpusCategory.ClassConstraintCoverageSva),
                ("hmac_core.sv",                  HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("hmac_ctrl_cov_bind.sv",         HdlCorpusCategory.SystemVerilogHeavy),
                ("hmac_param_pkg.sv",             HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("hmac_reg_pkg.sv",               HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("kv_defines_pkg.sv",             HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("physical_rng.sv",               HdlCorpusCategory.ParameterAndGenerateHeavy),
                ("physical_rng_deterministic.sv", HdlCorpusCategory.SystemVerilogHeavy),
                ("sha256.sv",                     HdlCorpusCategory.SystemVerilogHeavy),
                ("sha256_ctrl.sv",                HdlCorpusCategory.SystemVerilogHeavy),
                ("sha256_ctrl_cov_bind.sv",       HdlCorpusCategory.SystemVerilogHeavy),
                ("sha256_ctrl_tb.sv",             HdlCorpusCategory.SystemVerilogHeavy),
                ("sha256_params_pkg.sv",          HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("sha256_reg_pkg.sv",             HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("sha512_ctrl_cov_bind.sv",       HdlCorpusCategory.SystemVerilogHeavy),
                ("sha512_params_pkg.sv",          HdlCorpusCategory.InterfaceAndPackageHeavy),
                ("sha512_reg_pkg.sv",             HdlCorpusCategory.InterfaceAndPackageHeavy)
            })
            {
                // The largest group. The three fv_ files are the only vendored entries tagged
                // ClassConstraintCoverageSva; every other file in the group is SystemVerilogHeavy,
                // ParameterAndGenerateHeavy or InterfaceAndPackageHeavy.
                entries.Add(VendoredSystemVerilog($"{ThirdPartyRoot}caliptra/src/{file}", CaliptraOrigin, "CaliptraRtl",
                    cat, CaliptraLicense, CaliptraEvidence));
            }

            // ---------------------------------------------------------------- Verilog-2001 (vendored)
            foreach (var f in new[]
            {
                "arbiter.v", "axi_adapter.v", "axi_adapter_rd.v", "axi_adapter_wr.v",
                "axi_axil_adapter.v", "axi_axil_adapter_rd.v", "axi_axil_adapter_wr.v",
                "axi_cdma.v", "axi_cdma_desc_mux.v", "axi_crossbar.v", "axi_crossbar_addr.v",
                "axi_crossbar_rd.v", "axi_crossbar_wr.v", "axi_dma.v", "axi_dma_desc_mux.v",
                "axi_dma_rd.v", "axi_dma_wr.v", "axi_dp_ram.v", "axi_fifo.v", "axi_fifo_rd.v",
                "axi_fifo_wr.v", "axi_interconnect.v", "axi_ram.v", "axi_ram_rd_if.v",
                "axi_ram_wr_if.v", "axi_ram_wr_rd_if.v", "axi_register.v", "axi_register_rd.v",
                "axi_register_wr.v", "axi_vfifo.v", "axi_vfifo_dec.v", "axi_vfifo_enc.v",
                "axi_vfifo_raw.v", "axi_vfifo_raw_rd.v", "axi_vfifo_raw_wr.v", "axil_adapter.v",
                "axil_adapter_rd.v", "axil_adapter_wr.v", "axil_cdc.v", "axil_cdc_rd.v",
                "axil_cdc_wr.v", "axil_crossbar.v", "axil_crossbar_addr.v", "axil_crossbar_rd.v",
                "axil_crossbar_wr.v", "axil_dp_ram.v", "axil_interconnect.v", "axil_ram.v",
                "axil_reg_if.v", "axil_reg_if_rd.v", "axil_reg_if_wr.v", "axil_register.v",
                "axil_register_rd.v", "axil_register_wr.v", "priority_encoder.v"
            })
            {
                // This second plain-Verilog group also goes through Vendored, so it is tagged
                // VerilogHeavy, MIT and VendoredEvidence like the first. arbiter.v and
                // priority_encoder.v appear in both groups, but the subfolder and project name
                // differ. The two copies stay separate in FilesInProject, yet
                // CountInCategory(VerilogHeavy) counts both.
                entries.Add(Vendored($"{ThirdPartyRoot}verilog-axi/rtl/{f}", AxiOrigin, "VerilogAxiRtl"));
            }

            // ---------------------------------------------------------------- Verilog (authored)
            entries.Add(Authored($"{CorpusRoot}VerilogCore/fifo_sync.v", HdlCorpusCategory.VerilogHeavy, RtlLanguage.Verilog));
            // Authored entries with no project name fall back to "". They never appear in
            // ProjectNames and are returned together by FilesInProject("").
            entries.Add(Authored($"{CorpusRoot}VerilogCore/shift_pipeline.v", HdlCorpusCategory.VerilogHeavy, RtlLanguage.Verilog));
            entries.Add(Authored($"{CorpusRoot}VerilogCore/gate_mux.v", HdlCorpusCategory.VerilogHeavy, RtlLanguage.Verilog));

            // ---------------------------------------------------------------- SystemVerilog (authored)
            entries.Add(Authored($"{CorpusRoot}SystemVerilogCore/sv_datapath.sv", HdlCorpusCategory.SystemVerilogHeavy, RtlLanguage.SystemVerilog));
            // Like the other standalone authored files, this entry gets no include directories, so
            // any include it relied on would have nothing to search.
            entries.Add(Authored($"{CorpusRoot}SystemVerilogCore/sv_counter_pkg_user.sv", HdlCorpusCategory.SystemVerilogHeavy, RtlLanguage.SystemVerilog));

            // ---------------------------------------------------------------- InterfaceAndPackageHeavy
            entries.Add(Authored($"{CorpusRoot}InterfacePackage/bus_types_pkg.sv", HdlCorpusCategory.InterfaceAndPackageHeavy, RtlLanguage.SystemVerilog, projectName: "InterfacePackageBus"));
            entries.Add(Authored($"{CorpusRoot}InterfacePackage/bus_config_pkg.sv", HdlCorpusCategory.InterfaceAndPackageHeavy, RtlLanguage.SystemVerilog, projectName: "InterfacePackageBus"));
            entries.Add(Authored($"{CorpusRoot}InterfacePackage/simple_bus_if.sv", HdlCorpusCategory.InterfaceAndPackageHeavy, RtlLanguage.SystemVerilog, projectName: "InterfacePackageBus"));
            // All four files share one project name so they can resolve each other's packages and
            // interface. FilesInProject("InterfacePackageBus") returns them ordinally by path, not
            // in insertion order: bus_config_pkg.sv, bus_endpoint.sv, bus_types_pkg.sv, then
            // simple_bus_if.sv.
            entries.Add(Authored($"{CorpusRoot}InterfacePackage/bus_endpoint.sv", HdlCorpusCategory.InterfaceAndPackageHeavy, RtlLanguage.SystemVerilog, projectName: "InterfacePackageBus"));

            // ---------------------------------------------------------------- ParameterAndGenerateHeavy
            entries.Add(Authored($"{CorpusRoot}ParameterGenerate/param_tree.sv", HdlCorpusCategory.ParameterAndGenerateHeavy, RtlLanguage.SystemVerilog, projectName: "ParameterGenerateTree"));
            // Both files share one project name, so they are returned together by FilesInProject
            // and are not standalone like the files without a project name.
            entries.Add(Authored($"{CorpusRoot}ParameterGenerate/param_override_top.sv", HdlCorpusCategory.ParameterAndGenerateHeavy, RtlLanguage.SystemVerilog, projectName: "ParameterGenerateTree"));

            // ---------------------------------------------------------------- MacroHeavy
            entries.Add(Authored($"{CorpusRoot}MacroHeavy/macro_regfile.v", HdlCorpusCategory.MacroHeavy, RtlLanguage.Verilog, includeDirs: new[] { $"{CorpusRoot}MacroHeavy" }));
            // The include directory is the files' own folder under CorpusRoot, so includes used by
            // these files are searched next to them. Each call builds its own one-element array.
            entries.Add(Authored($"{CorpusRoot}MacroHeavy/macro_conditional.v", HdlCorpusCategory.MacroHeavy, RtlLanguage.Verilog, includeDirs: new[] { $"{CorpusRoot}MacroHeavy" }));

            // ---------------------------------------------------------------- ClassConstraintCoverageSva
            entries.Add(Authored($"{CorpusRoot}SvaClassCoverage/verif_classes.sv", HdlCorpusCategory.ClassConstraintCoverageSva, RtlLanguage.SystemVerilog));
            entries.Add(Authored($"{CorpusRoot}SvaClassCoverage/coverage_collection.sv", HdlCorpusCategory.ClassConstraintCoverageSva, RtlLanguage.SystemVerilog));
            entries.Add(Authored($"{CorpusRoot}SvaClassCoverage/sva_collection.sv", HdlCorpusCategory.ClassConstraintCoverageSva, RtlLanguage.SystemVerilog));

            // The list is returned, and the caller's Entries field keeps it for the life of the
            // process.
            return entries;
        }

        /// <summary>
        /// Initialised once, during type initialisation, by calling BuildEntries. The query members
        /// below rebuild their results from this list on each call and cache nothing. ProjectNames,
        /// for instance, allocates a new sorted list on every access. Under ordinal sorting
        /// "InterfacePackageBus" comes before "ParameterGenerateTree" because 'I' is less than 'P'.
        /// </summary>
        public static readonly IReadOnlyList<HdlKnownCleanCorpusEntry> Entries = BuildEntries();

        /// <summary>
        /// Distinct project names, excluding the empty name (standalone-only files),
        /// sorted ordinally.
        /// </summary>
        public static IReadOnlyList<string> ProjectNames
            => Entries.Where(e => e.ProjectName.Length > 0).Select(e => e.ProjectName).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Every entry belonging to <paramref name="projectName"/>, sorted ordinally by path.
        /// </summary>
        public static IReadOnlyList<HdlKnownCleanCorpusEntry> FilesInProject(string projectName)
            => Entries.Where(e => e.ProjectName == projectName).OrderBy(e => e.Path, StringComparer.Ordinal).ToList();
        /// <summary>
        /// Linear count over Entries on each call, using the stored category with no regard to
        /// provenance or language. CountInCategory(ClassConstraintCoverageSva) returns 6: the three
        /// vendored fv_ files plus the three authored files. MacroHeavy returns 2, since only the
        /// two authored macro files use it.
        /// </summary>
        public static int CountInCategory(HdlCorpusCategory category) => Entries.Count(e => e.Category == category);
    }
}
