/*
 * Records every conservative skip in the HDL rule implementations as data rather than prose. The
 * records sit in one static list, built once at type initialisation from calls to the Skip helper.
 * Each record names where the skip lives (component, source path, method, analysis stage, rule
 * ids) and what triggers it. It also gives the evidence that is present and missing, what the code
 * does instead, a classification, both risk directions, the action taken, and optionally the
 * release that removed it and the tests covering it. The query members only read that list: Ids,
 * StillStanding and ResolvedIn build fresh lists sorted ordinally by id, CountWith counts by
 * classification, and Find returns one record by id.
 */
using System.Linq;

namespace TalnoLor.HdlEngine.Coverage
{
    /// <summary>
    /// Every distinct conservative skip in the rule implementations, classified and
    /// made machine-readable instead of living in a comment nobody enforces.
    ///
    /// HONESTY. Classifying a skip as <see cref="HdlConservativeSkipClassification.RemovableNow"/>
    /// adds the claim "its evidence is already transported" - it does NOT implement the
    /// removal in the same release. Removal ships separately, with positive and negative
    /// tests. A skip marked RequiredToAvoidFalsePositive must not be removed, and is not.
    /// </summary>
    internal static class HdlConservativeSkipCatalog
    {
        /// <summary>
        /// Source path passed as the file argument of the driver, slice-overlap and
        /// procedural-semantics records whose component is HdlRtlAnalyzer, nine records in all. It
        /// is a compile-time constant, so every record using it holds the identical string, and a
        /// rename of that source file needs this one value changed. It is data only; nothing in
        /// this class opens or checks the path.
        /// </summary>
        private const string Rtl = "TalnoLor/HdlEngine/Analysis/HdlRtlAnalyzer.cs";
        /// <summary>
        /// Source path for the three records whose component is HdlOutputDriveAnalyzer: the
        /// opaque-generate, gate-primitive and wildcard-on-unresolved-child cases. All three sit in
        /// FindOutputDriveFacts and are absence-based, which is why each one reports Unknown for
        /// the whole module instead of a per-output conclusion.
        /// </summary>
        private const string Drive = "TalnoLor/HdlEngine/Analysis/HdlOutputDriveAnalyzer.cs";
        /// <summary>
        /// Source path for the two records whose component is HdlInstancePortEvidence, both located
        /// in its Resolve method: the unresolved-child connection and the mixed named/positional
        /// connection list. Both are classified RequiredToAvoidFalsePositive, because any direction
        /// or index chosen without the child's declaration would bind connections wrongly.
        /// </summary>
        private const string Ports = "TalnoLor/HdlEngine/Analysis/HdlInstancePortEvidence.cs";
        /// <summary>
        /// Source path for records owned by HdlTypeChecker. They span three analysis stages: width
        /// and sign, assignment compatibility, and package/interface. Keeping one constant per
        /// source file lets stage and file vary independently in each record, so a grouping by
        /// stage never has to follow file boundaries.
        /// </summary>
        private const string TypeC = "TalnoLor/HdlEngine/Analysis/HdlTypeChecker.cs";
        /// <summary>
        /// Source path for records owned by HdlTypeResolver. These all concern width resolution and
        /// cross-file type resolution. Each describes how Unknown width propagates outward when a
        /// bound, identifier, field or imported type cannot be resolved. One of them is classified
        /// as resolved, the function-return-width record.
        /// </summary>
        private const string TypeR = "TalnoLor/HdlEngine/Symbols/HdlTypeResolver.cs";
        /// <summary>
        /// Source path for the assignment-target records whose component is
        /// HdlAssignmentTargetAnalyzer. One of them, the concatenation-target record, carries a
        /// resolved version and a test name. The other two stay silent when the target cannot be
        /// resolved or has no parsed expression node.
        /// </summary>
        private const string Assign = "TalnoLor/HdlEngine/Analysis/HdlAssignmentTargetAnalyzer.cs";
        /// <summary>
        /// Source path for the five sensitivity-list records whose component is
        /// HdlSensitivityListAnalyzer. Two of them are marked resolved: the recursive-call cache
        /// record and the compound-assignment LHS record. The remaining three stay in
        /// StillStanding.
        /// </summary>
        private const string Sens = "TalnoLor/HdlEngine/Analysis/HdlSensitivityListAnalyzer.cs";
        /// <summary>
        /// Source path for the three assertion records whose component is HdlSvaAnalyzer. Two of
        /// these are classified UnsupportedSemantics, because the property tree or its clocking
        /// context is not available. The inactive-generate record is RequiredToAvoidFalsePositive.
        /// </summary>
        private const string Sva = "TalnoLor/HdlEngine/Analysis/HdlSvaAnalyzer.cs";
        /// <summary>
        /// Source path for the two case-coverage records whose component is
        /// HdlCaseCoverageAnalyzer, both in IsFullyCovered. In both, a case statement is not proven
        /// fully covered, so the default arm is still treated as needed.
        /// </summary>
        private const string Case = "TalnoLor/HdlEngine/Analysis/HdlCaseCoverageAnalyzer.cs";
        /// <summary>
        /// Source path for the two combinational-feedback records whose component is
        /// HdlCombinationalFeedbackAnalyzer. Both keep the feedback graph free of edges or hops
        /// that the parsed source does not show, so a cycle is only closed through resolved
        /// signals.
        /// </summary>
        private const string Feed = "TalnoLor/HdlEngine/Analysis/HdlCombinationalFeedbackAnalyzer.cs";
        /// <summary>
        /// Source path for the project-level lint records whose component is
        /// RtlProjectLintAnalyzer. These cover generate-condition reachability, parameter overrides
        /// and top-module selection, across the Elaboration and ProjectChecks stages.
        /// </summary>
        private const string PLint = "TalnoLor/Services/RtlProjectLintAnalyzer.cs";
        /// <summary>
        /// Source path for the project semantic records whose component is
        /// RtlProjectSemanticAnalyzer. These cover port-list completeness, omitted ports,
        /// positional connections and instances with no AST node, all in the ProjectChecks stage.
        /// The two records with other components (HdlSemanticAnalyzer and
        /// HdlUnusedParameterAnalyzer) pass their paths inline instead of through a constant.
        /// </summary>
        private const string PSem = "TalnoLor/Services/RtlProjectSemanticAnalyzer.cs";

        /// <summary>
        /// Short aliases for the classification enum values keep each Skip call compact; enum
        /// values are compile-time constants, so these can be const. RequiredFp marks a skip whose
        /// removal would reinstate reports on correct source.
        /// CountWith(RequiredToAvoidFalsePositive) counts exactly the records passed this alias.
        /// </summary>
        private const HdlConservativeSkipClassification RequiredFp = HdlConservativeSkipClassification.RequiredToAvoidFalsePositive;
        /// <summary>
        /// Removable is the classification given to each record that also carries resolvedIn; the
        /// six records using it (two each for 0.3.188, 0.5.12 and 0.5.13) are exactly the records
        /// ResolvedIn can return. CountWith(RemovableNow) is therefore 6.
        /// </summary>
        private const HdlConservativeSkipClassification Removable = HdlConservativeSkipClassification.RemovableNow;
        /// <summary>
        /// Insufficient marks records where the missing fact is a declaration that single-file
        /// analysis may not see, such as a cross-file signal, struct field type, modport or package
        /// typedef. Eight records use it, so CountWith(InsufficientInformation) is 8.
        /// </summary>
        private const HdlConservativeSkipClassification Insufficient = HdlConservativeSkipClassification.InsufficientInformation;
        /// <summary>
        /// Unsupported marks records where the engine lacks a model of the construct rather than a
        /// declaration. Only the two assertion records use it: the unstructured SVA property and
        /// the missing clocking context. CountWith(UnsupportedSemantics) is 2.
        /// </summary>
        private const HdlConservativeSkipClassification Unsupported = HdlConservativeSkipClassification.UnsupportedSemantics;
        private const HdlConservativeSkipClassification Debt = HdlConservativeSkipClassification.ImplementationDebt;

        /// <summary>
        /// Factory that lets each record be written as one positional call. Eleven of its
        /// parameters are strings, and classification sits between behavior and fpRisk. Arguments
        /// swapped between two string slots still compile, so each call must keep the order:
        /// trigger, available evidence, missing evidence, behavior, then fpRisk, fnRisk, action.
        /// resolvedIn and tests are optional and are passed by name in the calls that set them.
        /// Records without them get the empty-string default and no test names.
        /// </summary>
        private static HdlConservativeSkip Skip(string id, string component, string file, string method,
            HdlAnalysisStage stage, string[] rules, HdlRuleEvidenceRequirement requirement,
            string trigger, string available, string missing, string behavior,
            HdlConservativeSkipClassification classification, string fpRisk, string fnRisk, string action,
            string resolvedIn = "", string[] tests = null)
        {
            // Passes every argument through in order. The one change is tests: a null tests
            // argument becomes an empty array, so a record built here never hands a null test list
            // to the HdlConservativeSkip constructor. rules is not substituted. Records with no
            // rule ids therefore pass System.Array.Empty<string>() themselves, as the
            // NoRangeExpressionMeansScalar and InactiveGenerateBranchSkipped records do, rather
            // than null.
            return new HdlConservativeSkip(id, component, file, method, stage, rules, requirement,
                trigger, available, missing, behavior, classification, fpRisk, fnRisk, action,
                resolvedIn, tests ?? System.Array.Empty<string>());
        }

        /// <summary>
        /// Every distinct conservative skip.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<HdlConservativeSkip> Entries
            = new System.Collections.Generic.List<HdlConservativeSkip>
        {
            Skip("DriverAnalysis.GenerateRegionNotDescended", "HdlRtlAnalyzer", Rtl,
                "CheckMultipleDrivers", HdlAnalysisStage.DriverAnalysis,
                new[] { "V1364_0104", "SV1800_0115" }, HdlRuleEvidenceRequirement.PresenceBased,
                "Instantiations inside a generate region were not enumerated at all.",
                "The generate body is fully parsed, and HdlScope.IsInactiveGenerateBranch already says which branches elaborate - HdlSvaAnalyzer has used it for the same purpose since v0.3.33.",
                "Nothing. The facts were present and unused.",
                "Two instances inside one unconditional generate region, both driving one net, produced no multiple-driver diagnostic.",
                Removable,
                "Counting BOTH arms of a generate-if would report a conflict that cannot exist, since only one arm elaborates. That is why the original blanket skip was written, and it is why the replacement consults branch activity rather than descending blindly.",
                "A real net conflict inside a generate region is invisible - and generate regions are exactly where replicated drivers are written.",
                "REMOVED in v0.3.188: descend into generate bodies, skipping inactive branches.",
                resolvedIn: "0.3.188",
                tests: new[] { "FalseNegativeRemovalRegressionTests" }),

            Skip("DriverAnalysis.OpaqueGenerateWholeModuleUnknown", "HdlOutputDriveAnalyzer", Drive,
                "FindOutputDriveFacts", HdlAnalysisStage.DriverAnalysis,
                new[] { "V1364_0110", "SV1800_0122" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "A generate block whose body produced no AST children.",
                "That a generate region exists.", "What the region contains, and therefore whether it drives any output.",
                "Every output of the module is reported Unknown, which suppresses the diagnostic while recording WHY - the v0.3.182 improvement over skipping the module silently.",
                RequiredFp,
                "An unparsed generate body could drive every output in the module. Treating absence of visible drivers as proof of no driver would report 'never driven' on correct RTL.",
                "A genuinely undriven output inside a module that also has an opaque generate is missed.",
                "RETAINED. Evidence is already explicit (Unknown, not silence).",
                tests: new[] { "RetainedSkipFalsePositiveTests" }),

            Skip("DriverAnalysis.GatePrimitiveWholeModuleUnknown", "HdlOutputDriveAnalyzer", Drive,
                "FindOutputDriveFacts", HdlAnalysisStage.DriverAnalysis,
                new[] { "V1364_0110", "SV1800_0122" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "The module instantiates gate/switch primitives.",
                "That primitives are present.", "Which nets each primitive drives - primitives carry no port-direction AST.",
                "Uniform Unknown facts for the module.",
                RequiredFp,
                "v0.3.132 measured this: the known-clean corpus reported EVERY output of a gate-level module as 'never driven'. Removing the skip reinstates that false positive exactly.",
                "An undriven output in a gate-level module is missed.",
                "RETAINED. Closing it means modelling primitive port directions, not deleting a guard.",
                tests: new[] { "RetainedSkipFalsePositiveTests" }),

            Skip("DriverAnalysis.UnresolvedChildConnectionUnknown", "HdlInstancePortEvidence", Ports,
                "Resolve", HdlAnalysisStage.DriverAnalysis,
                new[] { "V1364_0110", "SV1800_0122" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "The instantiated module type does not resolve, or two definitions claim the name.",
                "The connection expression and the formal name as written.",
                "The child's declared port directions - the only admissible source of direction.",
                "HdlDriverEvidence.Unknown, which consumers must treat as uncertainty, never absence.",
                RequiredFp,
                "Direction guessed from the parent side or from a port's name would misclassify connections on every partially-vendored design.",
                "A second driver arriving through an unresolved child is not counted.",
                "RETAINED in single-file analysis. Project analysis resolves the child and the evidence becomes Proven - see DriverEvidenceProjectDepthTests.",
                tests: new[] { "DriverEvidenceProjectDepthTests", "DriverEvidenceTests" }),

            Skip("DriverAnalysis.WildcardOnUnresolvedChild", "HdlOutputDriveAnalyzer", Drive,
                "FindOutputDriveFacts", HdlAnalysisStage.DriverAnalysis,
                new[] { "V1364_0110", "SV1800_0122" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "'.*' on an instance whose child does not resolve or is ambiguous.",
                "That a wildcard exists.", "The formal list the wildcard expands to.",
                "Uniform Unknown for the module - nothing is claimed about any output.",
                RequiredFp,
                "A wildcard could supply a driver for any output; assuming it supplies none reproduces the v0.3.129 false positive where adding '.*' made every driven output 'never driven'.",
                "Undriven outputs in modules using '.*' with an unresolved child are missed.",
                "RETAINED.",
                tests: new[] { "RetainedSkipFalsePositiveTests" }),

            Skip("DriverAnalysis.MixedConnectionListNotIndexed", "HdlInstancePortEvidence", Ports,
                "Resolve", HdlAnalysisStage.DriverAnalysis,
                new[] { "V1364_0110", "SV1800_0122" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "One connection list mixes named and positional entries, which no supported standard permits.",
                "Both sets of entries.",
                "The index a positional entry would occupy - it depends on how named entries are counted, and there is no correct answer.",
                "Positional entries in such a list resolve to Unknown.",
                RequiredFp,
                "Any index choice is arbitrary and would bind connections to the wrong formals.",
                "Drivers in malformed connection lists are not counted - but such source is already reported by its own diagnostic.",
                "RETAINED."),

            Skip("DriverAnalysis.UnknownSliceNeverConflicts", "HdlRtlAnalyzer", Rtl,
                "SlicesOverlap", HdlAnalysisStage.DriverAnalysis,
                new[] { "V1364_0104", "SV1800_0115" }, HdlRuleEvidenceRequirement.PresenceBased,
                "Either driven slice has DrivenSliceKind.Unknown (a dynamic or unevaluable index).",
                "That both drivers exist and target the same base name.", "Which bits each touches.",
                "The pair is treated as non-overlapping, so no conflict is reported.",
                RequiredFp,
                "Two drivers on disjoint slices of one vector are completely legal and extremely common; treating unknown slices as overlapping would false-fire on ordinary vector RTL.",
                "A genuine whole-signal conflict expressed through a dynamic index is missed.",
                "RETAINED. Closing it needs range analysis, not a guard change.",
                tests: new[] { "RetainedSkipFalsePositiveTests" }),

            Skip("WidthAnalysis.UnknownOperandWidth", "HdlTypeChecker", TypeC,
                "CheckAssignmentWidth", HdlAnalysisStage.WidthAndSign,
                new[] { "V1364_0047", "V1364_0116", "SV1800_0130" }, HdlRuleEvidenceRequirement.NotApplicable,
                "Either side's width is not IsKnown.", "The expression tree.", "A reliable width for at least one side.",
                "The check is skipped.", RequiredFp,
                "A width comparison against a guessed width is a fabricated diagnostic. The brief's own rule: do not report width violations from guessed widths.",
                "Real truncation through an unresolvable subexpression is missed.", "RETAINED - this is the rule's logical precondition, not timidity."),

            Skip("WidthAnalysis.UnresolvedIdentifierWidth", "HdlTypeResolver", TypeR,
                "ResolveExpressionType", HdlAnalysisStage.WidthAndSign,
                new[] { "V1364_0047", "SV1800_0130" }, HdlRuleEvidenceRequirement.NotApplicable,
                "An identifier does not resolve to a symbol in the available scope.",
                "The name.", "The declaration - which in single-file analysis may be in another file.",
                "HdlWidthInfo.Unknown propagates outward.",
                Insufficient,
                "Assuming a default width would mis-size every cross-file signal.",
                "Width defects on cross-file signals are missed in single-file analysis.",
                "RETAINED for single-file. Project analysis resolves the declaration."),

            Skip("WidthAnalysis.UnknownPackedDimension", "HdlTypeResolver", TypeR,
                "ResolvePackedWidth", HdlAnalysisStage.WidthAndSign,
                new[] { "V1364_0047", "SV1800_0130" }, HdlRuleEvidenceRequirement.NotApplicable,
                "Any packed dimension bound is not constant-evaluable.",
                "The dimension expressions.", "A constant value for at least one bound.",
                "Unknown width for the whole type.",
                RequiredFp,
                "A guessed dimension produces a guessed width and therefore a fabricated finding.",
                "Width defects on parameterised types with unevaluable bounds are missed.",
                "RETAINED."),

            Skip("WidthAnalysis.NoRangeExpressionMeansScalar", "HdlTypeResolver", TypeR,
                "ResolveOwnPackedDimensions", HdlAnalysisStage.WidthAndSign,
                System.Array.Empty<string>(), HdlRuleEvidenceRequirement.NotApplicable,
                "A symbol carries no range expression.", "The declaration.", "Nothing - a declaration with no range IS scalar.",
                "An empty dimension list is returned, which downstream reads as 1 bit.",
                RequiredFp,
                "None. This is a correct answer, not a bailout, and is catalogued so a future reader does not mistake the empty return for a skip.",
                "None.", "RETAINED - correct by construction."),

            Skip("WidthAnalysis.UnresolvedStructFieldWidth", "HdlTypeResolver", TypeR,
                "ResolveFieldWidth", HdlAnalysisStage.WidthAndSign,
                new[] { "SV1800_0130" }, HdlRuleEvidenceRequirement.NotApplicable,
                "A struct field's type does not resolve, or the field has no packed dimensions.",
                "The field name and the struct symbol.", "The field's resolved type, often declared in an imported package.",
                "Unknown width.",
                Insufficient,
                "Guessing a field width would misreport every packed-struct assignment.",
                "Width defects on struct members typed in another file are missed.",
                "RETAINED for single-file."),

            Skip("WidthAnalysis.FunctionReturnWidthNotModelled", "HdlTypeResolver", TypeR,
                "ResolveExpressionType / ResolveFunctionReturnDimensions", HdlAnalysisStage.WidthAndSign,
                new[] { "V1364_0047", "SV1800_0130" }, HdlRuleEvidenceRequirement.NotApplicable,
                "The expression is a call to a user-defined function.",
                "The function declaration and its declared return type, in the same file.",
                "An implemented mapping from a call expression to the callee's return width.",
                "Resolved: the call resolves to the callee's declared return type, and the existing width rules compare it like any other operand.",
                Removable,
                "Low. The declared return type is a declaration like any other; reading it is not a guess.",
                "Every width defect on an assignment from a function call is missed - a common shape in real RTL.",
                "REMOVED in v0.5.12: the parser records the return type it used to discard (TaskOrFunctionSyntax.ReturnTypeText), the symbol table types the function symbol with it, and ResolveExpressionType resolves the callee through the same ResolveTypeName every identifier uses. The width comes from the ordinary declaration machinery, so a parameterized or typedef return resolves exactly as the same type does on a signal. What the declaration does NOT prove is still Unknown: a bare built-in integral return (this engine models no built-in integral bit widths anywhere - see ResolveFunctionReturnDimensions), a void/string/chandle/event or real return, an unresolvable range bound or type name, an unresolved callee, a task, and a let.",
                resolvedIn: "0.5.12", tests: new[] { "FunctionReturnWidthTests" }),

            Skip("WidthAnalysis.MixedSignednessRequiresBothKnown", "HdlTypeChecker", TypeC,
                "CheckSignedUnsignedComparison", HdlAnalysisStage.WidthAndSign,
                new[] { "V1364_0048" }, HdlRuleEvidenceRequirement.NotApplicable,
                "Either operand's signedness is unestablished.",
                "Both operand expressions.", "Signedness for at least one operand.",
                "Silent.",
                RequiredFp,
                "Signedness defaults differ by declaration form; assuming one would misreport ordinary arithmetic.",
                "Mixed-sign defects involving an unresolvable operand are missed.",
                "RETAINED."),

            Skip("WidthAnalysis.CompoundAssignmentSourceIncomplete", "HdlTypeChecker", TypeC,
                "WalkStatementForWidthChecks", HdlAnalysisStage.WidthAndSign,
                new[] { "V1364_0047", "V1364_0116", "SV1800_0130" }, HdlRuleEvidenceRequirement.NotApplicable,
                "The statement is a compound assignment ('c += a').",
                "The target and the parsed right-hand side.",
                "The COMPLETE source expression. The value stored by 'c += a' is 'c + a', but only 'a' is represented in the tree - the implied operand and operator are not a node anywhere.",
                "The width comparison is skipped; invalid bit/part-selects on either side are still checked.",
                RequiredFp,
                "Comparing the target against the parsed RHS alone reports conversions the real source does not have: for 'logic [7:0] c; logic [3:0] a; c += a;' the stored value is 8 bits and exact, but the parsed RHS is 4 bits, which would raise a false HDLW0008 on every accumulator narrower than its target.",
                "A genuine width defect written as a compound assignment is missed.",
                "RETAINED. Closing it means representing the implied binary expression, not reading the existing RHS more aggressively. Width behaviour for this shape is unchanged from before v0.5.13, when the null LHS produced the same silence for a weaker reason.",
                tests: new[] { "CompoundAssignmentTargetTests" }),

            Skip("WidthAnalysis.ConcatenationWidthNotSummed", "HdlTypeResolver", TypeR,
                "ResolveExpressionType", HdlAnalysisStage.WidthAndSign,
                new[] { "V1364_0047", "SV1800_0130" }, HdlRuleEvidenceRequirement.NotApplicable,
                "A concatenation contains any operand of unknown width.",
                "Every operand expression.", "One operand's width; the sum is then unknown.",
                "Unknown width for the concatenation.",
                RequiredFp,
                "A partial sum is not a width - reporting against it would be arithmetic on a guess.",
                "Truncation into or out of a concatenation is missed whenever one element is unresolvable.",
                "RETAINED."),

            Skip("AssignmentCompat.UnresolvedTargetSymbol", "HdlAssignmentTargetAnalyzer", Assign,
                "CheckContinuousAssignment / CheckProceduralAssignment", HdlAnalysisStage.AssignmentCompatibility,
                new[] { "V1364_0050", "V1364_0052", "SV1800_0067" }, HdlRuleEvidenceRequirement.NotApplicable,
                "The assignment target's base name does not resolve to a symbol.",
                "The target expression text.", "The declaration, and therefore whether the target is a net or a variable.",
                "Silent.",
                Insufficient,
                "Net-versus-variable legality depends entirely on the declaration. Guessing would report legal assignments as illegal.",
                "Illegal assignment forms to cross-file signals are missed.",
                "RETAINED for single-file."),

            Skip("AssignmentCompat.ConcatenationTargetSkipped", "HdlAssignmentTargetAnalyzer", Assign,
                "CheckContinuousTargetKind / CheckProceduralTargetKind / AssignmentTargets", HdlAnalysisStage.AssignmentCompatibility,
                new[] { "V1364_0050", "V1364_0052" }, HdlRuleEvidenceRequirement.NotApplicable,
                "The target is a concatenation, so there is no single base name.",
                "The full target expression, including every element.",
                "An implemented per-element walk; each element is individually resolvable.",
                "Resolved: every element is checked as its own assignment target.",
                Removable,
                "Low, if each element is checked on its own terms.",
                "An illegal element inside an otherwise legal concatenation target is missed.",
                "REMOVED in v0.5.12: AssignmentTargets flattens the lvalue - recursively, so a nested concatenation is reached, matching what IsAssignableShape has always done - and each element goes through the SAME per-target kind check a simple lvalue does, keeping every existing guard (the member-access/clocking-drive skip, the input-port HDLW0004 hand-off, the unresolved-symbol skip) per element. One object named twice in a concatenation is reported once. Element WIDTH was never part of this skip: ResolveExpressionType has summed concatenation widths since v0.2.37 - see WidthAnalysis.ConcatenationWidthNotSummed, which stays retained.",
                resolvedIn: "0.5.12", tests: new[] { "ConcatenationAssignmentTargetTests" }),

            Skip("AssignmentCompat.UnparsedLhsSkipped", "HdlAssignmentTargetAnalyzer", Assign,
                "CheckContinuousAssignment / CheckProceduralAssignment", HdlAnalysisStage.AssignmentCompatibility,
                new[] { "V1364_0050", "V1364_0052" }, HdlRuleEvidenceRequirement.NotApplicable,
                "The left-hand side has no expression node (parser recovery produced none).",
                "The raw text.", "A structured target.",
                "Silent.",
                RequiredFp,
                "Semantic conclusions drawn from recovery-derived text would be conclusions about a guess at what the user wrote.",
                "Assignment defects in files that already failed to parse are missed - but those files already carry a parse diagnostic.",
                "RETAINED - Part 18: recovery-derived structure must not feed semantic rules."),

            Skip("AssignmentCompat.NonStructTargetSkipped", "HdlTypeChecker", TypeC,
                "CheckAssignmentPattern", HdlAnalysisStage.AssignmentCompatibility,
                new[] { "SV1800_0055" }, HdlRuleEvidenceRequirement.NotApplicable,
                "The assignment-pattern target does not resolve to a struct symbol in this file.",
                "The pattern's entry count.", "The struct's declared field count, when the type is declared elsewhere.",
                "Silent - already recorded as a NARROWED scope on SV1800_0055.",
                Insufficient,
                "Comparing an entry count against an unknown field count is a guess.",
                "Field-count mismatches against cross-file struct types are missed.",
                "RETAINED; already documented in HdlRuleDispositionCatalog.NarrowedRules."),

            Skip("AssignmentCompat.NoUnpackedDimensionsSkipped", "HdlTypeChecker", TypeC,
                "CheckArrayAssignmentShape", HdlAnalysisStage.AssignmentCompatibility,
                new[] { "SV1800_0130" }, HdlRuleEvidenceRequirement.NotApplicable,
                "The target declares no unpacked dimensions.",
                "The declaration.", "Nothing - there is no unpacked array to check.",
                "Returns early.",
                RequiredFp,
                "None; catalogued so the early return is not mistaken for a bailout.",
                "None.", "RETAINED - correct by construction."),

            Skip("ProceduralSemantics.UnparsedBlockBodySkipped", "HdlRtlAnalyzer", Rtl,
                "CheckMultipleDrivers / CheckLatch / CheckReadBeforeWrite", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0103", "V1364_0104", "SV1800_0120" }, HdlRuleEvidenceRequirement.NotApplicable,
                "A procedural block has no parsed body.",
                "The block header.", "Any statement structure at all.",
                "The block is skipped by every procedural check.",
                RequiredFp,
                "There is nothing to analyse; anything reported would be invented.",
                "Defects inside unparsed blocks are missed - but such source already carries a parse error.",
                "RETAINED."),

            Skip("ProceduralSemantics.NestedIndexBaseNameNull", "HdlRtlAnalyzer", Rtl,
                "ResolveChain / ExtractDrivenTarget", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0104", "SV1800_0115" }, HdlRuleEvidenceRequirement.PresenceBased,
                "The driven target's base is a nested index (a[i][j]) rather than a plain or dotted chain.",
                "The full target expression.", "An implemented recursive base-name walk through index expressions.",
                "Resolved: the base name is recorded with DrivenSlice.Unknown, so the driver counts and can conflict with a whole-signal driver.",
                Removable,
                "Moderate: the base name of a nested index is well defined, but the SLICE is not, so the driver must be recorded as DrivenSlice.Unknown to avoid inventing an overlap.",
                "A second driver written as a nested index is invisible to multiple-driver detection.",
                "REMOVED in v0.5.13: ResolveChain walks through bit-selects, part-selects, indexed part-selects, member accesses and parentheses to the base name, reporting whether it crossed a select - the same shapes ConcatElementBaseName has walked since v0.3.106. Crossing one forces DrivenSlice.Unknown REGARDLESS of the outermost bounds, because a bit range of the base cannot describe a write inside one element: data[2][3] is not bit 3 of data, and Range(3,3) would falsely overlap data[0][3]. Since SlicesOverlap treats Unknown as overlapping nothing but Whole, this is a pure false-negative reduction - the driver can only conflict with a driver of the whole signal, which is a real conflict by construction. An unnameable base is still dropped.",
                resolvedIn: "0.5.13", tests: new[] { "NestedIndexDriverTests" }),

            Skip("ProceduralSemantics.InitialBlockNotADriver", "HdlRtlAnalyzer", Rtl,
                "CheckMultipleDrivers", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0104", "SV1800_0115" }, HdlRuleEvidenceRequirement.PresenceBased,
                "The procedural block is an 'initial' block.",
                "The block kind and its assignments.", "Nothing.",
                "Initial blocks are excluded from driver counting.",
                RequiredFp,
                "Initialisation and steady-state drive are routinely written together in testbenches and in FPGA RTL; counting both would report a conflict on standard practice.",
                "A genuine conflict between an initial block and a continuous assign is not reported.",
                "RETAINED - deliberate, matching common synthesis semantics."),

            Skip("ProceduralSemantics.FunctionArgumentNeverFlagged", "HdlRtlAnalyzer", Rtl,
                "CheckReadBeforeWrite", HdlAnalysisStage.ProceduralSemantics,
                new[] { "SV1800_0120" }, HdlRuleEvidenceRequirement.NotApplicable,
                "The read appears inside a function or system-task argument list.",
                "The call expression.", "Whether the callee reads the argument before the block writes it - needs interprocedural ordering the checker does not compute.",
                "Reads in argument lists are never flagged.",
                RequiredFp,
                "An output argument is written, not read; flagging it would invert the finding.",
                "A genuine read-before-write through a function argument is missed.",
                "RETAINED."),

            Skip("ProceduralSemantics.StructFieldPartialDrive", "HdlRtlAnalyzer", Rtl,
                "CheckPossibleLatches", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0103" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "A struct-typed signal is assigned field by field.",
                "Each field assignment.", "Whether the assigned fields together cover the whole struct.",
                "No latch is inferred for partially assigned structs.",
                RequiredFp,
                "Without field-coverage analysis, a fully assigned struct would be reported as an inferred latch - a false positive on correct RTL.",
                "A genuine latch on a partially assigned struct is missed.",
                "RETAINED. Closing it needs struct field-coverage analysis."),

            Skip("ProceduralSemantics.UnresolvedNameNotSafeTemporary", "HdlRtlAnalyzer", Rtl,
                "CheckPossibleLatches", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0103" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "A name in a combinational block does not resolve.",
                "The name and its use sites.", "Its declaration.",
                "It is NOT treated as a safe temporary, so the latch warning still fires.",
                RequiredFp,
                "None - this skip errs toward REPORTING, matching the engine's 'never guess towards silence' precedent. It is catalogued because it is a conservative decision, not because it hides findings.",
                "None; the direction of this skip creates false positives rather than negatives, and is accepted deliberately for this rule.",
                "RETAINED."),

            Skip("ProceduralSemantics.EmptyBodyLatchDetection", "HdlRtlAnalyzer", Rtl,
                "CheckPossibleLatches", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0103" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "An if/case arm has an empty body.",
                "The AST shape.", "Nothing - an empty arm is exactly the latch condition.",
                "Reported (AST-only detection).",
                RequiredFp,
                "None; catalogued for completeness of the procedural audit.",
                "None.", "RETAINED."),

            Skip("SensitivityAnalysis.RecursiveCallDropsReads", "HdlSensitivityListAnalyzer", Sens,
                "CheckSensitivityList", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0112", "SV1800_0125" }, HdlRuleEvidenceRequirement.PresenceBased,
                "Mutual recursion f -> g -> f: walking g hits f already on the stack, so g's walk is cut.",
                "Every read collected in each frame before the cycle was cut.",
                "Nothing. The cut itself is correct - what was wrong was CACHING its result.",
                "The cut produced a partial read set for the inner callee, and that partial set was cached unconditionally. A later block calling that callee DIRECTLY was then handed the incomplete set.",
                Removable,
                "None, because the fix does not add a single read. Merging partial sets WOULD have over-collected reads and reported sensitivity entries as missing that are not - a false positive, and strictly worse. Declining to cache cannot over-report.",
                "A sensitivity entry missing only because of a read reachable through the other half of a mutually recursive pair is never reported, for every direct caller of the inner function.",
                "REMOVED in v0.3.188: cache only results computed without cutting a cycle. Costs one re-walk in the mutually recursive case; changes no result.",
                resolvedIn: "0.3.188",
                tests: new[] { "FalseNegativeRemovalRegressionTests" }),

            Skip("SensitivityAnalysis.NoEventControlSkipped", "HdlSensitivityListAnalyzer", Sens,
                "CheckSensitivityList", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0112", "SV1800_0125" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "The block has no parsed sensitivity entries.",
                "The block body.", "The intended sensitivity list.",
                "Silent.",
                RequiredFp,
                "A block with '@*' or an unparseable list has no declared list to be incomplete against; reporting one would be a finding about nothing.",
                "A genuinely incomplete list that failed to parse is missed.",
                "RETAINED."),

            Skip("SensitivityAnalysis.UnresolvedReadSkipped", "HdlSensitivityListAnalyzer", Sens,
                "CheckSensitivityList", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0112", "SV1800_0125" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "A read reference does not resolve to a symbol.",
                "The identifier text.", "The declaration - it may be a cross-file constant, a package member, or a typo.",
                "The read is not counted toward the required sensitivity set.",
                Insufficient,
                "An unresolved name may be a package constant, which does NOT belong in a sensitivity list. Requiring it would report a false incompleteness on correct code.",
                "A missing sensitivity entry for a cross-file signal is not reported.",
                "RETAINED for single-file; the cascade policy that governs it is engine-wide."),

            Skip("SensitivityAnalysis.UnresolvedCalleeSkipped", "HdlSensitivityListAnalyzer", Sens,
                "CheckSensitivityList", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0112", "SV1800_0125" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "A called function/task does not resolve in this file.",
                "The call site.", "The callee body, often in a package or another file.",
                "The call contributes no reads.",
                Insufficient,
                "Assuming a callee reads nothing is already the silent direction; assuming it reads everything would report every block incomplete.",
                "Reads performed by cross-file functions are missing from the required set.",
                "RETAINED for single-file."),

            Skip("SensitivityAnalysis.CompoundAssignmentLhsSkipped", "HdlSensitivityListAnalyzer", Sens,
                "ComputeLocallyExcludedSymbols / WalkReachable", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0112", "SV1800_0125" }, HdlRuleEvidenceRequirement.NotApplicable,
                "A compound assignment ('x += 1') whose left side has no expression node.",
                "The raw assignment text.", "A structured target.",
                "Resolved: the LHS is a real expression node, and the shared reference walk records both the read and the write.",
                Removable,
                "Low - a compound assignment both reads and writes its target, and both are derivable from the same text the analyzer already matches.",
                "A compound-assignment target is treated as neither read nor written, which can hide a missing sensitivity entry.",
                "REMOVED in v0.5.13: the lexer still never merges '+' and '=' (its v0.2.30 note), so the LHS slice still ends in the operator's first half - but TryParseLhsExpression now STRIPS that token and parses the remainder, which is exactly the target, instead of abandoning the slice. The operator is recorded on ProceduralAssignmentSyntax.CompoundOperatorText, so no consumer re-derives it from text; HdlReferenceGraphBuilder.WalkStatement records the read and the write together; and this analyzer's text-matching helpers are gone. Fixed two live false positives on the way (HDLW0003 unused, HDLW0045 undriven). Two conservative decisions had to be STATED rather than inherited from the null LHS - see WidthAnalysis.CompoundAssignmentSourceIncomplete and the explicit compound rejection in HdlConstFunctionExecutor, which both preserve their prior behaviour exactly.",
                resolvedIn: "0.5.13", tests: new[] { "CompoundAssignmentTargetTests" }),

            Skip("Elaboration.UnknownGenerateCondition", "RtlProjectLintAnalyzer", PLint,
                "CheckUnreachableIf", HdlAnalysisStage.Elaboration,
                new[] { "PROJ0028" }, HdlRuleEvidenceRequirement.NotApplicable,
                "The generate condition does not constant-evaluate.",
                "The condition expression and the project parameter bindings.", "A constant value - typically because the condition depends on an unresolved parameter.",
                "No unreachable-branch claim is made.",
                RequiredFp,
                "Claiming a branch unreachable from a guessed condition would report correct code as dead.",
                "A genuinely dead generate branch is not reported.",
                "RETAINED."),

            Skip("Elaboration.NoElseNothingUnreachable", "RtlProjectLintAnalyzer", PLint,
                "CheckUnreachableIf", HdlAnalysisStage.Elaboration,
                new[] { "PROJ0028" }, HdlRuleEvidenceRequirement.NotApplicable,
                "A generate-if has no else branch.",
                "The full construct.", "Nothing - with no else, there is no branch that can be unreachable.",
                "Returns early.",
                RequiredFp,
                "None; catalogued so the early return is not read as a bailout.",
                "None.", "RETAINED - correct by construction."),

            Skip("Elaboration.UnknownParameterOverrideSkipped", "RtlProjectLintAnalyzer", PLint,
                "CollectIdentifierNames", HdlAnalysisStage.Elaboration,
                new[] { "PROJ0055", "V1364_0037" }, HdlRuleEvidenceRequirement.NotApplicable,
                "An instance parameter override names something not found on the target.",
                "The override name and the target's parameter list.", "Nothing - this case is separately reported as PROJ0055.",
                "The override is skipped for elaboration purposes.",
                RequiredFp,
                "None; the condition already has its own diagnostic.",
                "None.", "RETAINED."),

            Skip("Elaboration.InactiveGenerateBranchSkipped", "HdlSemanticAnalyzer",
                "TalnoLor/HdlEngine/Analysis/HdlSemanticAnalyzer.cs",
                "CheckUndeclaredSignals", HdlAnalysisStage.Elaboration,
                System.Array.Empty<string>(), HdlRuleEvidenceRequirement.NotApplicable,
                "A construct sits in a generate branch that does not elaborate.",
                "The branch condition and its evaluated result.", "Nothing.",
                "Semantic checks skip the branch entirely.",
                RequiredFp,
                "None - an unelaborated branch produces no hardware, so reporting it would be a finding about code that does not exist. This is the capability v0.3.188 reuses to make DriverAnalysis.GenerateRegionNotDescended safe to remove.",
                "None.", "RETAINED - correct, and load-bearing for this release's driver fix."),

            Skip("PackageInterface.UnresolvedModportSkipped", "HdlTypeChecker", TypeC,
                "CheckUnknownInterfaceMember", HdlAnalysisStage.PackageAndInterface,
                new[] { "SV1800_0139" }, HdlRuleEvidenceRequirement.NotApplicable,
                "The modport, or the interface declaring it, does not resolve.",
                "The access expression.", "The interface declaration, usually in another file.",
                "Silent.",
                Insufficient,
                "Guessing modport membership would report legal accesses as illegal.",
                "Illegal modport accesses across files are missed in single-file analysis.",
                "RETAINED for single-file."),

            Skip("PackageInterface.NonInterfaceTargetSkipped", "HdlTypeChecker", TypeC,
                "CheckUnknownInterfaceMember", HdlAnalysisStage.PackageAndInterface,
                new[] { "SV1800_0139" }, HdlRuleEvidenceRequirement.NotApplicable,
                "The access target is not interface-typed at all.",
                "The target's resolved type.", "Nothing - a non-interface target has no modport rules to break.",
                "Silent.",
                RequiredFp,
                "None; catalogued for completeness.",
                "None.", "RETAINED - correct by construction."),

            Skip("PackageInterface.CrossFileTypeNotResolved", "HdlTypeResolver", TypeR,
                "ResolveExpressionType", HdlAnalysisStage.PackageAndInterface,
                new[] { "SV1800_0130", "SV1800_0055" }, HdlRuleEvidenceRequirement.NotApplicable,
                "A typedef imported from a package is used in single-file analysis.",
                "The type name and the import statement.", "The package body.",
                "The type stays unresolved and every width/compatibility check on it is skipped.",
                Insufficient,
                "Guessing an imported type's shape would misreport correct code.",
                "Type and width defects on package-typed signals are missed without project context.",
                "RETAINED for single-file; project analysis resolves the package."),

            Skip("AssertionSemantics.UnstructuredSvaSkipped", "HdlSvaAnalyzer", Sva,
                "CheckClockingConsistency", HdlAnalysisStage.AssertionSemantics,
                new[] { "SV1800_0093" }, HdlRuleEvidenceRequirement.NotApplicable,
                "The assertion's property expression did not parse into a structured SVA node.",
                "The assertion's source text.", "A structured property tree - the SVA grammar subset is deliberately partial.",
                "The assertion is skipped by semantic checks.",
                Unsupported,
                "Semantic conclusions from an unstructured property would be conclusions about text.",
                "Clocking and property defects in assertions outside the supported SVA subset are not judged.",
                "RETAINED. Closing it means extending the SVA grammar, explicitly out of scope here."),

            Skip("AssertionSemantics.NoClockingEventSkipped", "HdlSvaAnalyzer", Sva,
                "CheckClockingConsistency", HdlAnalysisStage.AssertionSemantics,
                new[] { "SV1800_0093" }, HdlRuleEvidenceRequirement.NotApplicable,
                "A structured property carries no clocking event.",
                "The property tree.", "The inherited clocking context - default clocking blocks and inferred clocks are not propagated into property analysis.",
                "The consistency check is skipped.",
                Unsupported,
                "Comparing against an unknown inherited clock would misreport correct assertions.",
                "Clock-inconsistency defects in assertions relying on default clocking are missed.",
                "RETAINED. Needs clocking-context propagation."),

            Skip("AssertionSemantics.InactiveGenerateAssertionSkipped", "HdlSvaAnalyzer", Sva,
                "WalkGenerateRegionForSva", HdlAnalysisStage.AssertionSemantics,
                new[] { "SV1800_0093" }, HdlRuleEvidenceRequirement.NotApplicable,
                "An assertion sits in a generate branch that does not elaborate.",
                "Branch activity from HdlScope.", "Nothing.",
                "Skipped entirely.",
                RequiredFp,
                "None - an assertion in an unelaborated branch does not exist in the design.",
                "None.", "RETAINED - correct, and the precedent this release reuses for driver analysis."),

            Skip("ProjectChecks.IncompletePortListSkipped", "RtlProjectSemanticAnalyzer", PSem,
                "CheckNamedPortsExist / CheckEmptyInputConnection / CheckOmittedPorts", HdlAnalysisStage.ProjectChecks,
                new[] { "V1364_0077", "V1364_0119", "SV1800_0227", "V1364_0122", "SV1800_0231" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "The resolved child's port list is not complete (recovery dropped a header port).",
                "The connections as written and a partial formal list.",
                "Certainty that the formal list is the whole list.",
                "Unknown-port, empty-input and omitted-port checks are suppressed for that target only; direction and ordered-count checks stay active.",
                RequiredFp,
                "A header port dropped during recovery would make every legitimate connection to it look like a connection to an undeclared port.",
                "A genuine unknown-port typo on a child whose header failed to parse is missed.",
                "RETAINED, and already narrow - it suppresses two checks, not the whole instance.",
                tests: new[] { "RuleProjectFixtureTraceabilityTests" }),

            Skip("ProjectChecks.OmittedPortUnprovable", "RtlProjectSemanticAnalyzer", PSem,
                "CheckOmittedPorts", HdlAnalysisStage.ProjectChecks,
                new[] { "V1364_0122", "SV1800_0231" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "The instance's connection list did not close cleanly, uses '.*', mixes named and ordered connections, names an unknown formal, or is positional against a non-ANSI module; or the module name has several definitions that disagree about their ports.",
                "The connections as written and the resolved formal list.",
                "Certainty that the written list is the whole list and binds to the formals it appears to.",
                "No omitted-port report for that instance; every other connection check still runs.",
                RequiredFp,
                "Code being typed, a '.*' visibility hole or a non-ANSI port order would report connected ports as omitted.",
                "A genuinely omitted port on such an instance is not reported.",
                "RETAINED - each skip names a missing proof, not a convenience.",
                tests: new[] { "MissingPortConnectionTests" }),

            Skip("ProjectChecks.PositionalNotNameChecked", "RtlProjectSemanticAnalyzer", PSem,
                "CheckNamedPortsExist", HdlAnalysisStage.ProjectChecks,
                new[] { "V1364_0077" }, HdlRuleEvidenceRequirement.NotApplicable,
                "A connection is positional, so it names no formal.",
                "The connection index and the child's port list.", "Nothing - a positional connection cannot name a wrong port.",
                "Skipped by the named-port check; the ordered-count check covers this shape instead.",
                RequiredFp,
                "None; the sibling rule V1364_0078 owns positional lists.",
                "None - covered by another rule, proven in v0.3.187.",
                "RETAINED - correct division of labour.",
                tests: new[] { "RuleProjectFixtureTraceabilityTests" }),

            Skip("ProjectChecks.NoTopModuleSelected", "RtlProjectLintAnalyzer", PLint,
                "CheckUnusedModules", HdlAnalysisStage.ProjectChecks,
                new[] { "PROJ0006", "PROJ0027" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "The project selects no top module, or the selected top does not resolve.",
                "The file set.", "The design root, without which reachability is undefined.",
                "Hierarchy-dependent checks do not run.",
                RequiredFp,
                "Without a root, every module looks disconnected; reporting that would fire on every library-style project - which is what the vendored corpus is.",
                "Genuinely disconnected modules are not reported until a top is chosen.",
                "RETAINED."),

            Skip("ProjectChecks.UnresolvedInstanceNodeSkipped", "RtlProjectSemanticAnalyzer", PSem,
                "Analyze", HdlAnalysisStage.ProjectChecks,
                new[] { "PROJ0003" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "An instance reference has no AST node in the project index.",
                "The instance name and type.", "The instantiating module's parsed body.",
                "Per-instance checks are skipped; a genuinely unresolved type is still reported as PROJ0003, and a type the project designates as an IP component is intentionally reported by nothing.",
                RequiredFp,
                "None. A genuinely unresolved instance has its own diagnostic; a declared IP component has no local implementation to check a connection against, so there is nothing to lose (v1.0.19).",
                "Per-connection defects on an unresolvable instance are missed.",
                "RETAINED."),

            Skip("CaseCoverage.WidthTooLargeToEnumerate", "HdlCaseCoverageAnalyzer", Case,
                "IsFullyCovered", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0059", "SV1800_0124" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "The selector width exceeds MaxSafeWidth, so the value space cannot be enumerated.",
                "The selector width and every case pattern.", "A tractable enumeration - the space is exponential in the width.",
                "No full-coverage claim is made, so no 'missing default' finding is suppressed or raised on that basis.",
                RequiredFp,
                "None in the reporting direction; the bound exists to keep analysis terminating, and removing it would hang the analyzer rather than misreport.",
                "A case statement over a wide selector is never proven fully covered, so its default arm is always considered necessary.",
                "RETAINED - a termination bound, not an evidence gap."),

            Skip("CaseCoverage.NoPatternsSkipped", "HdlCaseCoverageAnalyzer", Case,
                "IsFullyCovered", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0059" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "The case statement has no parsed patterns.",
                "The statement shape.", "The patterns.",
                "Not treated as fully covered.",
                RequiredFp,
                "None; erring toward 'not covered' keeps the default-arm advice.",
                "None.", "RETAINED."),

            Skip("CombFeedback.UnparsedRhsSkipped", "HdlCombinationalFeedbackAnalyzer", Feed,
                "CollectReadIdentifiers", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0105" }, HdlRuleEvidenceRequirement.PresenceBased,
                "A continuous assignment has no parsed right-hand side.",
                "The target.", "The read set that would form the edge.",
                "No edge is added for that assignment.",
                RequiredFp,
                "An edge invented from unparsed text could close a cycle that does not exist, reporting combinational feedback on correct RTL.",
                "A real feedback loop passing through an unparsed assignment is missed.",
                "RETAINED."),

            Skip("CombFeedback.UnresolvedPathSkipped", "HdlCombinationalFeedbackAnalyzer", Feed,
                "FindCycle", HdlAnalysisStage.ProceduralSemantics,
                new[] { "V1364_0105" }, HdlRuleEvidenceRequirement.PresenceBased,
                "A path segment does not resolve to a known signal.",
                "The partial path already walked.", "The next hop.",
                "That path is abandoned; other paths continue.",
                RequiredFp,
                "Closing a cycle through an unresolved hop would assert a loop the engine cannot see.",
                "A feedback loop passing through a cross-file signal is missed.",
                "RETAINED."),

            Skip("UnusedDeclaration.NoScopeSkipped", "HdlUnusedParameterAnalyzer",
                "TalnoLor/HdlEngine/Analysis/HdlUnusedParameterAnalyzer.cs",
                "CheckUnusedParameters", HdlAnalysisStage.ReferenceResolution,
                new[] { "V1364_0115", "SV1800_0128" }, HdlRuleEvidenceRequirement.AbsenceBased,
                "The module has no built scope.",
                "The declaration list.", "The reference set, without which 'unused' cannot be established.",
                "Silent.",
                RequiredFp,
                "Unused-declaration is absence-based: with no reference information every declaration looks unused, and the finding would fire on all of them.",
                "Unused parameters in modules whose scope failed to build are missed.",
                "RETAINED - a textbook absence-based evidence requirement."),
        };

        /// <summary>Distinct skip identifiers, ordinally ordered - so equality tests diff cleanly.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Ids
        {
            // Recomputed on each access: every read of Ids enumerates Entries again and allocates
            // a new list. Callers therefore get their own copy, and adding a record to the Entries
            // initialiser changes the result without any other edit.
            get
            {
                // Projects each record to its Id and sorts with StringComparer.Ordinal, so the
                // order is by character code and does not depend on the current culture. Traced on
                // the records above, ordinal order places AssertionSemantics before
                // AssignmentCompat ('e' < 'i') and ProceduralSemantics before ProjectChecks ('c' <
                // 'j'). The first id is AssertionSemantics.InactiveGenerateAssertionSkipped and
                // the last is WidthAnalysis.UnresolvedStructFieldWidth. There is no de-duplication
                // step, so the result holds one id per record.
                return Entries.Select(e => e.Id)
                             .OrderBy(id => id, System.StringComparer.Ordinal)
                             .ToList();
            }
        }

        /// <summary>Number of entries carrying a given classification.</summary>
        public static int CountWith(HdlConservativeSkipClassification classification)
        {
            // Scans every record and counts those whose Classification equals the argument. The
            // result is computed from the current list on each call, not stored. Worked from the
            // records above: RemovableNow gives 6, InsufficientInformation gives 8 and
            // UnsupportedSemantics gives 2. A value no record uses gives 0 rather than an error.
            return Entries.Count(e => e.Classification == classification);
        }

        /// <summary>
        /// Entries removed in a given release - removed entries have
        /// <see cref="HdlConservativeSkip.ResolvedInVersion"/> set, so this is
        /// the catalogue's own answer to "what did that release change".
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<HdlConservativeSkip> ResolvedIn(string version)
        {
            // Exact ordinal match on ResolvedInVersion, so the argument must be written as the
            // records write it: "0.5.12" matches, while "v0.5.12" or a trailing space matches
            // nothing and returns an empty list. Example: ResolvedIn("0.5.12") returns the
            // AssignmentCompat.ConcatenationTargetSkipped record, then
            // WidthAnalysis.FunctionReturnWidthNotModelled, in ordinal id order.
            // ResolvedIn("0.3.188") returns DriverAnalysis.GenerateRegionNotDescended, then
            // SensitivityAnalysis.RecursiveCallDropsReads.
            return Entries.Where(e => string.Equals(e.ResolvedInVersion, version, System.StringComparison.Ordinal))
                          .OrderBy(e => e.Id, System.StringComparer.Ordinal)
                          .ToList();
        }

        /// <summary>
        /// Skips that still stand after the cumulative narrowing - i.e. every entry
        /// not yet removed.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<HdlConservativeSkip> StillStanding
        {
            // Recomputed on each access, like Ids, so it always reflects the records in the
            // Entries initialiser. Every record is either returned here or carries a resolved
            // version. A record moves out of this list only when its Skip call is given a
            // resolvedIn argument.
            get
            {
                // Keeps records whose ResolvedInVersion has length zero, the state Skip's default
                // resolvedIn argument produces. The filter calls Length directly, so it relies on
                // every record carrying a non-null version string. Ordering then uses the same
                // ordinal id sort as Ids and ResolvedIn. Traced on the records above, the six
                // Removable records are excluded and the rest are returned. The first returned is
                // AssertionSemantics.InactiveGenerateAssertionSkipped and the last is
                // WidthAnalysis.UnresolvedStructFieldWidth.
                return Entries.Where(e => e.ResolvedInVersion.Length == 0)
                              .OrderBy(e => e.Id, System.StringComparer.Ordinal)
                              .ToList();
            }
        }

        /// <summary>
        /// Looks up one record by its full dotted id, for example
        /// "ProceduralSemantics.NestedIndexBaseNameNull". Prefixes or the bare suffix after the dot
        /// do not match.
        /// </summary>
        public static HdlConservativeSkip Find(string id)
        {
            // Linear scan in declaration order with an ordinal, case-sensitive comparison, so
            // "driveranalysis.unknownsliceneverconflicts" finds nothing. FirstOrDefault returns
            // null when no record matches, and callers must handle that. If two records ever
            // shared an id, the one declared earlier in Entries would be returned.
            return Entries.FirstOrDefault(e => string.Equals(e.Id, id, System.StringComparison.Ordinal));
        }
    }
}
