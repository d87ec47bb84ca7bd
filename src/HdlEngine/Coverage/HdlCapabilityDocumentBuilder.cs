/*
 * Produces the Markdown capability summary and the JSON capability index as strings; nothing is
 * written to disk here. Build first calls ComputeMetrics, which initializes the rule registry if
 * needed. ComputeMetrics then counts features by dialect and by bucket, and reads the rule,
 * diagnostic and parser-recovery counts. Build then sorts the feature catalog by id and hands the
 * same metrics and list to both writers. Classify alone decides a feature's bucket, and its result
 * feeds the summary counts, the Markdown sections and the JSON classification field. Each writer
 * appends fixed text to a StringBuilder, so identical catalogs give identical output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Grammar.Features;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// Rebuilds the HdlEngine capability documents  -  the Markdown summary and the
/// machine-readable JSON index  -  straight from the engine's own executable
/// metadata: the syntax-feature catalog, the rule registry, the diagnostic
/// catalogs, the preprocessor, and the parser recovery model.
///
/// <para>The published capability numbers are computed from the engine itself,
/// so there is no hand-maintained table that silently goes stale.</para>
///
/// <para>The files hold no wall-clock timestamp or host-specific content, so
/// repeated rebuilds always agree.</para>
/// </summary>
internal static class HdlCapabilityDocumentBuilder
{
    /// <summary>
    /// Output file names for the two artifacts; Build returns only their contents, so whoever
    /// writes the files supplies these names.
    /// </summary>
    public const string MarkdownFileName = "HdlEngineCapability.md";
    public const string JsonFileName     = "HdlEngineCapability.json";

    /// <summary>The five-way capability bucket a feature falls into.</summary>
    internal enum Bucket
    {
        /// <summary>
        /// Declaration order here matches the section order that BuildMarkdown lists explicitly.
        /// The member names are also what the JSON classification field contains.
        /// </summary>
        FullySupported,
        PartiallySupported,
        RecognizedButLimited,
        ExplicitlyUnsupported,
        NotApplicable
    }

    /// <summary>
    /// Classify a feature into its capability bucket from its declared
    /// Syntax/Semantic support levels. Precedence: runtime-only → not
    /// applicable, an entirely unsupported syntax construct → explicitly
    /// unsupported, a limited (<c>Partial</c>) syntax level → recognized but
    /// limited, otherwise the semantic level decides supported / partial /
    /// limited.
    /// </summary>
    internal static Bucket Classify(HdlSyntaxFeature f)
    {
        // Only the two overall levels are read; any finer-grained support detail on the feature
        // plays no part in the bucket.
        var syntax   = f.Support.SyntaxOverall;
        var semantic = f.Support.SemanticOverall;

        // The syntax level is tested before the semantic level, so the order of these checks is
        // the precedence. For example, syntax Partial with semantic Supported returns
        // RecognizedButLimited at the third check and never reaches the switch.
        if (syntax == HdlFeatureSupport.NotApplicable)
            return Bucket.NotApplicable;
        if (syntax == HdlFeatureSupport.Unsupported)
            return Bucket.ExplicitlyUnsupported;
        if (syntax == HdlFeatureSupport.Partial)
            return Bucket.RecognizedButLimited;

        // Only reached when the syntax level is Supported or some other value. Any semantic value
        // not named in the arms, such as NotApplicable, falls to the default arm and counts as
        // FullySupported.
        return semantic switch
        {
            HdlFeatureSupport.Supported   => Bucket.FullySupported,
            HdlFeatureSupport.Partial     => Bucket.PartiallySupported,
            HdlFeatureSupport.Unsupported => Bucket.RecognizedButLimited,
            _                             => Bucket.FullySupported
        };
    }

    /// <summary>
    /// Compute the capability metrics from the engine's executable catalogs.
    /// </summary>
    internal static CapabilityMetrics ComputeMetrics()
    {
        // CapabilityReport is read below, so the registry must be initialized first. The guard
        // avoids initializing it a second time when it is already set up.
        if (!HdlRuleRegistry.IsInitialized)
            HdlRuleRegistry.Initialize();

        var features = HdlSyntaxFeatureCatalog.Features;
        var capability = HdlRuleRegistry.CapabilityReport;

        // Public, literal string constants on the preprocessor's
        // diagnostic-id class. Reflection over the static class reads the
        // engine's own catalog, so a newly added diagnostic id can never be
        // silently missed by a hand-kept number.
        var preprocessorDiagnostics = typeof(HdlPreprocessorDiagnosticId)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(fi => fi.IsLiteral && fi.FieldType == typeof(string))
            .Count();

        // Classify returns exactly one bucket per feature, so the five bucket counts always add up
        // to TotalFeatures. The two dialect counts cover only Verilog and SystemVerilog.
        return new CapabilityMetrics(
                EngineVersion:              "1.0.74",
                VerilogFeatures:            features.Count(f => f.Dialect == HdlFeatureDialect.Verilog),
                SystemVerilogFeatures:      features.Count(f => f.Dialect == HdlFeatureDialect.SystemVerilog),
                FullySupported:             features.Count(f => Classify(f) == Bucket.FullySupported),
                PartiallySupported:         features.Count(f => Classify(f) == Bucket.PartiallySupported),
                RecognizedButLimited:       features.Count(f => Classify(f) == Bucket.RecognizedButLimited),
                ExplicitlyUnsupported:      features.Count(f => Classify(f) == Bucket.ExplicitlyUnsupported),
                NotApplicable:              features.Count(f => Classify(f) == Bucket.NotApplicable),
                FeaturesWithCompleteFixtureSet: features.Count(f => f.HasCompleteFixtureSet),
                TotalFeatures:              features.Count,
                TotalRules:                 capability.TotalRuleCount,
                ImplementedRules:           capability.ImplementedCount,
                PartialRules:               capability.PartiallyImplementedCount,
                ProjectDiagnostics:         HdlProjectDiagnosticCatalog.Entries.Count,
                PreprocessorDiagnostics:    preprocessorDiagnostics,
                ParserRecoveryFamilies:     Enum.GetValues(typeof(RecoveryBoundary)).Length);
    }

    /// <summary>
    /// Build the two document artifacts from the live engine catalogs.
    /// </summary>
    public static (string Markdown, string Json) Build()
    {
        // Metrics and the sorted list are computed once and passed to both writers, so the
        // Markdown and JSON report the same numbers.
        var m        = ComputeMetrics();
        // Ordinal comparison gives a culture-independent order, so the same catalog always yields
        // rows and array entries in the same sequence.
        var features = HdlSyntaxFeatureCatalog.Features
            .OrderBy(f => f.FeatureId, StringComparer.Ordinal)
            .ToList();
        return (BuildMarkdown(m, features), BuildJson(m, features));
    }

    // -------------------------------------------------------------------
    //  Markdown
    // -------------------------------------------------------------------

    private static string BuildMarkdown(CapabilityMetrics m, IReadOnlyList<HdlSyntaxFeature> features)
    {
        var sb = new System.Text.StringBuilder();

        sb.Append("# RTLStation HdlEngine Capability\n\n");
        // The two trailing spaces before the newline force a Markdown line break after the version
        // line.
        sb.Append($"**HdlEngine / RTLStation version:** {m.EngineVersion}  \n");
        sb.Append("**Purpose:** design-time syntax and semantic checking for Verilog (IEEE 1364-2005) and ");
        sb.Append("SystemVerilog (IEEE 1800-2023). RTLStation is **not** a simulator, synthesizer, or ");
        sb.Append("timing/waveform tool - those runtime capabilities are out of scope by design.\n\n");
        sb.Append("This document is generated from executable metadata (the syntax-feature catalog, the ");
        sb.Append("rule registry, and the diagnostic catalogs). Its numbers cannot drift from the engine: a ");
        sb.Append("CI consistency test fails if they do.\n\n");

        sb.Append("## Summary\n\n");
        // The ---: separator right-aligns the Count column.
        sb.Append("| Metric | Count |\n| --- | ---: |\n");
        sb.Append($"| Tracked syntax features | {m.TotalFeatures} |\n");
        sb.Append($"| - Verilog | {m.VerilogFeatures} |\n");
        sb.Append($"| - SystemVerilog | {m.SystemVerilogFeatures} |\n");
        sb.Append($"| Fully supported | {m.FullySupported} |\n");
        sb.Append($"| Partially supported | {m.PartiallySupported} |\n");
        sb.Append($"| Recognized but limited | {m.RecognizedButLimited} |\n");
        sb.Append($"| Explicitly unsupported | {m.ExplicitlyUnsupported} |\n");
        sb.Append($"| Not applicable (runtime-only) | {m.NotApplicable} |\n");
        sb.Append($"| Features with a complete fixture set | {m.FeaturesWithCompleteFixtureSet} |\n");
        sb.Append($"| Diagnostic rules (catalog) | {m.TotalRules} |\n");
        sb.Append($"| - Implemented | {m.ImplementedRules} |\n");
        sb.Append($"| - Partial | {m.PartialRules} |\n");
        sb.Append($"| Project (cross-file) diagnostics | {m.ProjectDiagnostics} |\n");
        sb.Append($"| Preprocessor diagnostics | {m.PreprocessorDiagnostics} |\n");
        sb.Append($"| Parser recovery families | {m.ParserRecoveryFamilies} |\n\n");

        sb.Append("## Classification\n\n");
        sb.Append("* **Fully supported** - lexed, parsed, represented, and reasoned about (name/type/");
        sb.Append("elaboration) for the construct's normal forms.\n");
        sb.Append("* **Partially supported** - parsed and represented; some downstream semantic reasoning ");
        sb.Append("is simplified (see each feature's limitations).\n");
        sb.Append("* **Recognized but limited** - the construct is recognized but shallowly represented ");
        sb.Append("or only partially parsed; a documented limitation or diagnostic applies.\n");
        sb.Append("* **Explicitly unsupported** - not handled at the syntax level; a stable diagnostic or ");
        sb.Append("documented limitation is produced rather than silent acceptance.\n");
        sb.Append("* **Not applicable** - simulation/runtime behavior; out of scope for a design-time ");
        sb.Append("checker.\n\n");
        sb.Append("**VHDL:** limited structural checking only (entity/architecture matching); no VHDL ");
        sb.Append("semantic analysis.\n\n");

        // Fixed section order. Every bucket gets a heading even when it has no features.
        Bucket[] order =
        {
            Bucket.FullySupported,
            Bucket.PartiallySupported,
            Bucket.RecognizedButLimited,
            Bucket.ExplicitlyUnsupported,
            Bucket.NotApplicable
        };

        foreach (var bucket in order)
        {
            // Where keeps the FeatureId order from Build, so rows within each section stay sorted.
            var group = features.Where(f => Classify(f) == bucket).ToList();
            sb.Append($"## {Title(bucket)} ({group.Count})\n\n");
            if (group.Count == 0)
            {
                // An empty bucket still prints its heading with a zero count, followed by a
                // placeholder line instead of an empty table.
                sb.Append("_None._\n\n");
                continue;
            }
            sb.Append("| Feature | Dialect | Standard / LRM | Limitations |\n");
            sb.Append("| --- | --- | --- | --- |\n");
            foreach (var f in group)
            {
                // When there is no LRM section, only the standard is shown; otherwise the section
                // follows after a space, for example a standard of "IEEE 1800-2023" and a section
                // of "7.2" give "IEEE 1800-2023 7.2".
                var standard = f.LrmSection is null ? f.Standard : $"{f.Standard} {f.LrmSection}";
                // Fully supported rows show a dash rather than their KnownLimitations text.
                var limits   = bucket == Bucket.FullySupported ? "-" : f.KnownLimitations;
                sb.Append($"| {f.DisplayName} | {f.Dialect} | {standard} | {Escape(limits)} |\n");
            }
            // The blank line ends the table before the next heading.
            sb.Append('\n');
        }

        return sb.ToString();
    }

    // -------------------------------------------------------------------
    //  JSON
    // -------------------------------------------------------------------

    private static string BuildJson(CapabilityMetrics m, IReadOnlyList<HdlSyntaxFeature> features)
    {
        var sb = new System.Text.StringBuilder();
        // The JSON is built by hand with fixed two-space indentation and fixed key order rather
        // than through a serializer, so the text layout is exactly as written here.
        sb.Append("{\n");
        sb.Append($"  \"engineVersion\": \"{m.EngineVersion}\",\n");
        sb.Append("  \"metrics\": {\n");
        sb.Append($"    \"totalFeatures\": {m.TotalFeatures},\n");
        sb.Append($"    \"verilogFeatures\": {m.VerilogFeatures},\n");
        sb.Append($"    \"systemVerilogFeatures\": {m.SystemVerilogFeatures},\n");
        sb.Append($"    \"fullySupported\": {m.FullySupported},\n");
        sb.Append($"    \"partiallySupported\": {m.PartiallySupported},\n");
        sb.Append($"    \"recognizedButLimited\": {m.RecognizedButLimited},\n");
        sb.Append($"    \"explicitlyUnsupported\": {m.ExplicitlyUnsupported},\n");
        sb.Append($"    \"notApplicable\": {m.NotApplicable},\n");
        sb.Append($"    \"featuresWithCompleteFixtureSet\": {m.FeaturesWithCompleteFixtureSet},\n");
        sb.Append($"    \"totalRules\": {m.TotalRules},\n");
        sb.Append($"    \"implementedRules\": {m.ImplementedRules},\n");
        sb.Append($"    \"partialRules\": {m.PartialRules},\n");
        sb.Append($"    \"projectDiagnostics\": {m.ProjectDiagnostics},\n");
        sb.Append($"    \"preprocessorDiagnostics\": {m.PreprocessorDiagnostics},\n");
        // Last metric, so it has no trailing comma before the closing brace.
        sb.Append($"    \"parserRecoveryFamilies\": {m.ParserRecoveryFamilies}\n");
        sb.Append("  },\n");
        sb.Append("  \"features\": [\n");
        for (int i = 0; i < features.Count; i++)
        {
            var f = features[i];
            // Doubled braces in the interpolated string produce the literal braces of each JSON
            // object. Dialect is written with its enum name.
            sb.Append($"    {{ \"featureId\": \"{f.FeatureId}\", \"dialect\": \"{f.Dialect}\", ");
            // The JSON writes the enum member name, such as "RecognizedButLimited", while the
            // Markdown headings use the readable text from Title.
            sb.Append($"\"classification\": \"{Classify(f)}\", ");
            sb.Append($"\"syntax\": \"{f.Support.SyntaxOverall}\", ");
            sb.Append($"\"semantic\": \"{f.Support.SemanticOverall}\", ");
            // Written as lowercase true or false because bool.ToString would give "True" or
            // "False", which are not JSON literals.
            sb.Append($"\"completeFixtureSet\": {(f.HasCompleteFixtureSet ? "true" : "false")} }}");
            // Every entry but the last is followed by a comma. With no features, the loop runs
            // zero times and the array is just the opening and closing brackets.
            sb.Append(i == features.Count - 1 ? "\n" : ",\n");
        }
        sb.Append("  ]\n");
        sb.Append("}\n");
        return sb.ToString();
    }

    // -------------------------------------------------------------------
    //  Helpers
    // -------------------------------------------------------------------

    private static string Title(Bucket b) => b switch
    {
        Bucket.FullySupported        => "Fully supported",
        Bucket.PartiallySupported    => "Partially supported",
        Bucket.RecognizedButLimited  => "Recognized but limited",
        Bucket.ExplicitlyUnsupported => "Explicitly unsupported",
        Bucket.NotApplicable         => "Not applicable",
        _                            => b.ToString()
    };

    /// <summary>
    /// A pipe would otherwise split the Markdown table cell, and a newline would break the row.
    /// Each pipe becomes a backslash-pipe and each newline a space, then outer whitespace is
    /// trimmed.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("|", "\\|").Replace("\n", " ").Trim();

    /// <summary>Aggregate counts for the capability document.</summary>
    internal sealed record CapabilityMetrics(
        string EngineVersion,
        int VerilogFeatures,
        int SystemVerilogFeatures,
        int FullySupported,
        int PartiallySupported,
        int RecognizedButLimited,
        int ExplicitlyUnsupported,
        int NotApplicable,
        int FeaturesWithCompleteFixtureSet,
        int TotalFeatures,
        int TotalRules,
        int ImplementedRules,
        int PartialRules,
        int ProjectDiagnostics,
        int PreprocessorDiagnostics,
        int ParserRecoveryFamilies);
}
