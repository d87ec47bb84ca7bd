/*
 * Loads two rule packs, Verilog then SystemVerilog, either from embedded resources or from JSON
 * text supplied by tests. It then classifies every rule, records duplicate IDs, indexes rules by
 * language and by checker name, and validates the whole catalog before marking itself initialized.
 * Initialization uses double-checked locking on one lock object; a failure clears the collected
 * state, keeps the exception, and makes every later initialization call throw until ResetForTests
 * runs. Query methods and counters read the shared collections directly and never initialize on
 * their own, so before initialization they see empty data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>
    /// Process-lifetime singleton that loads embedded rule JSON files once and
    /// exposes query methods over the loaded rules.
    /// </summary>
    internal static class HdlRuleRegistry
    {
        // ── state ─────────────────────────────────────────────────────────────

        private static readonly List<HdlRuleSet>            _allRuleSets    = new();
        /// <summary>
        /// Keys compare case-insensitively, and LoadRuleSet also lowercases the language before
        /// storing, so packs declaring "Verilog" and "verilog" share one list.
        /// </summary>
        private static readonly Dictionary<string, List<HdlRule>> _rulesByLanguage  = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// LoadRuleSet records a failed pack here instead of throwing, so the next pack still gets
        /// loaded.
        /// </summary>
        private static readonly List<string>                _loadErrors     = new();
        private static readonly List<string>                _loadWarnings   = new();
        /// <summary>
        /// Case-insensitive keys; rules whose checker name is empty are left out of this index.
        /// </summary>
        private static readonly Dictionary<string, List<HdlRule>> _rulesByCheckerName = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds each ID once, even if it repeats in both languages.
        /// </summary>
        private static readonly List<string>                _duplicateRuleIds = new();
        private static readonly List<HdlRuleIssue>          _invalidRuleDefinitions = new();
        /// <summary>
        /// Read outside the lock as a fast path, so it is set true only after loading and
        /// validation have all succeeded.
        /// </summary>
        private static bool    _initialized;
        private static HdlCapabilityReport? _capabilityReport;
        /// <summary>
        /// While set, InitializeCore refuses to retry and wraps this exception instead.
        /// </summary>
        private static Exception? _initializationException;
        private static readonly object _initLock = new();

        // ── embedded resource names ───────────────────────────────────────────

        private const string VerilogResource       = "TalnoLor.HdlEngine.Rules.verilog_1364_2005_rules_v2.json";
        /// <summary>
        /// Both resource names are still passed to the loader when override JSON is given, and
        /// appear in the fallback load error message.
        /// </summary>
        private const string SystemVerilogResource  = "TalnoLor.HdlEngine.Rules.systemverilog_1800_2023_rules_v2.json";

        // ── public properties ─────────────────────────────────────────────────

        public static bool IsInitialized => _initialized;

        /// <summary>
        /// Exposes the internal list itself, so its contents change on initialization and on reset.
        /// </summary>
        public static IReadOnlyList<HdlRuleSet> AllRuleSets => _allRuleSets;

        /// <summary>Non-empty when one or more rule files could not be loaded.</summary>
        public static IReadOnlyList<string> LoadErrors => _loadErrors;

        /// <summary>Non-fatal load warnings.</summary>
        public static IReadOnlyList<string> LoadWarnings => _loadWarnings;

        // ── initialization ────────────────────────────────────────────────────

        /// <summary>
        /// Load embedded rule files into memory. Safe to call multiple times
        /// (subsequent calls are no-ops).
        /// </summary>
        public static void Initialize()
        {
            InitializeCore();
        }

        /// <summary>
        /// A null argument makes that pack load from its embedded resource. Because of the
        /// initialized guard, overrides only take effect on the first call or after ResetForTests.
        /// </summary>
        internal static void InitializeForTests(string? verilogJson = null, string? systemVerilogJson = null)
        {
            InitializeCore(verilogJson, systemVerilogJson);
        }

        /// <summary>
        /// Also clears the stored failure, so the next initialization starts again from scratch.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (_initLock)
            {
                _allRuleSets.Clear();
                _rulesByLanguage.Clear();
                _loadErrors.Clear();
                _loadWarnings.Clear();
                _rulesByCheckerName.Clear();
                _duplicateRuleIds.Clear();
                _invalidRuleDefinitions.Clear();
                _capabilityReport = null;
                _initializationException = null;
                _initialized = false;
            }
        }

        private static void InitializeCore(string? verilogJsonOverride = null, string? systemVerilogJsonOverride = null)
        {
            // Fast path that skips the lock once initialization has completed.
            if (_initialized) return;

            lock (_initLock)
            {
                // Checked again under the lock so a thread that waited does not load the packs a
                // second time and append duplicate rules.
                if (_initialized) return;

                if (_initializationException != null)
                    throw new HdlRegistryInitializationException(
                        "Rule registry initialization previously failed.", _initializationException);

                try
                {
                    // Load order fixes the order of _allRuleSets, and therefore of the lines in
                    // the startup summary.
                    LoadRuleSet(VerilogResource, verilogJsonOverride);
                    LoadRuleSet(SystemVerilogResource, systemVerilogJsonOverride);

                    // Classify all rules structurally (after deserialization)
                    var allRules = _allRuleSets
                        .SelectMany(rs => rs.SafeRules)
                        .ToList();
                    // Rules from both packs are gathered into one list, so classification and the
                    // checker-name index cover both languages in a single pass.
                    HdlRuleClassifier.ApplyClassification(allRules);

                    // Detect duplicate IDs
                    DetectDuplicateRuleIds();

                    // Build checker name → rules index
                    BuildCheckerNameIndex(allRules);

                    // Validate catalog integrity
                    var validationErrors = HdlRuleCatalogValidator.Validate(_allRuleSets);
                    // Throwing here lands in the catch below, so a validation failure resets state
                    // exactly like a load exception.
                    if (validationErrors.Count > 0)
                        throw new HdlCatalogValidationException(
                            $"Rule catalog validation failed with {validationErrors.Count} error(s).",
                            validationErrors);

                    // Set last so the unlocked fast path never sees a half-built registry.
                    _initialized = true;
                }
                catch (Exception ex)
                {
                    // Errors and warnings are cleared along with the rules, so after a failure
                    // only the stored exception remains.
                    _allRuleSets.Clear();
                    _rulesByLanguage.Clear();
                    _rulesByCheckerName.Clear();
                    _loadErrors.Clear();
                    _loadWarnings.Clear();
                    _duplicateRuleIds.Clear();
                    _invalidRuleDefinitions.Clear();
                    _capabilityReport = null;
                    _initializationException = ex;
                    // Rethrows the original exception with its stack; only later calls see the
                    // wrapped form.
                    throw;
                }
            }
        }

        private static void LoadRuleSet(string resourceName, string? jsonOverride = null)
        {
            // Only null falls back to the embedded resource; an empty override string is still
            // handed to the loader as JSON text.
            var result = jsonOverride != null
                ? HdlRuleLoader.LoadFromJsonText(jsonOverride, resourceName)
                : HdlRuleLoader.LoadFromEmbeddedResource(resourceName);

            // Warnings and invalid definitions are kept even when the load itself fails.
            _loadWarnings.AddRange(result.Warnings);
            _invalidRuleDefinitions.AddRange(result.InvalidRuleDefinitions);

            if (!result.Success || result.RuleSet == null)
            {
                _loadErrors.Add(result.ErrorMessage ?? "Unknown error loading rule file: " + resourceName);
                return;
            }

            var ruleSet = result.RuleSet;
            _allRuleSets.Add(ruleSet);

            // Index by language
            var lang = ruleSet.SafeLanguage.ToLowerInvariant();
            // A pack with no language is indexed under the empty key. For example, language
            // "SystemVerilog" becomes "systemverilog", which matches the literal used in
            // BuildCapabilityReport.
            if (!_rulesByLanguage.TryGetValue(lang, out var list))
            {
                list = new List<HdlRule>();
                _rulesByLanguage[lang] = list;
            }
            // A second pack with the same language appends to the existing list.
            list.AddRange(ruleSet.SafeRules);
        }

        private static void DetectDuplicateRuleIds()
        {
            // Duplicates are sought within one language only, so the same ID in the Verilog and
            // SystemVerilog packs does not count.
            foreach (var (_, rules) in _rulesByLanguage)
            {
                // Rules with a null or empty Id are skipped, and grouping is case-sensitive. For
                // example, IDs R1, R2, R1, r1 yield only R1.
                var dups = rules
                    .Where(r => !string.IsNullOrEmpty(r.Id))
                    .GroupBy(r => r.SafeId, StringComparer.Ordinal)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key);

                // The Contains check keeps the list unique across languages.
                foreach (var id in dups)
                    if (!_duplicateRuleIds.Contains(id))
                        _duplicateRuleIds.Add(id);
            }
        }

        /// <summary>
        /// Each list keeps load order, with Verilog rules before SystemVerilog ones.
        /// </summary>
        private static void BuildCheckerNameIndex(IEnumerable<HdlRule> allRules)
        {
            foreach (var rule in allRules)
            {
                var checkerName = rule.SafeCheckerName;
                if (checkerName.Length == 0) continue;
                if (!_rulesByCheckerName.TryGetValue(checkerName, out var list))
                {
                    list = new List<HdlRule>();
                    _rulesByCheckerName[checkerName] = list;
                }
                list.Add(rule);
            }
        }

        // ── query methods ──────────────────────────────────────────────────────

        public static IReadOnlyList<HdlRule> GetRulesForLanguage(string language)
        {
            // Returns the internal list, or an empty array (never null) for an unknown language. A
            // null language throws on ToLowerInvariant.
            return _rulesByLanguage.TryGetValue(language.ToLowerInvariant(), out var list)
                ? list
                : Array.Empty<HdlRule>();
        }

        /// <summary>
        /// Keeps enabled rules in any execution status except Disabled, Pending included.
        /// </summary>
        public static IReadOnlyList<HdlRule> GetEnabledRulesForLanguage(string language)
        {
            return GetRulesForLanguage(language)
                .Where(r => r.IsEnabled && r.ExecutionStatus != HdlRuleExecutionStatus.Disabled)
                .ToList();
        }

        public static IReadOnlyList<HdlRule> GetExecutableRulesForLanguage(string language)
        {
            return GetRulesForLanguage(language)
                .Where(r => r.IsEnabled && r.ExecutionStatus == HdlRuleExecutionStatus.Executable)
                .ToList();
        }

        public static IReadOnlyList<HdlRule> GetPendingRulesForLanguage(string language)
        {
            return GetRulesForLanguage(language)
                .Where(r => r.IsEnabled && r.ExecutionStatus == HdlRuleExecutionStatus.Pending)
                .ToList();
        }

        /// <summary>
        /// Linear scan: when an ID is duplicated, the first rule loaded wins.
        /// </summary>
        public static HdlRule? GetRuleById(string ruleId, string language)
        {
            return GetRulesForLanguage(language)
                .FirstOrDefault(r => string.Equals(r.SafeId, ruleId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Like the counters below, this enumerates every rule on each access, and covers packs of
        /// every language.
        /// </summary>
        public static int TotalRuleCount
            => _allRuleSets.Sum(rs => rs.SafeRules.Count);

        public static int EnabledRuleCount
            => _allRuleSets.SelectMany(rs => rs.SafeRules).Count(r => r.IsEnabled);

        public static int ExecutableRuleCount
            => _allRuleSets.SelectMany(rs => rs.SafeRules)
                          .Count(r => r.IsEnabled && r.ExecutionStatus == HdlRuleExecutionStatus.Executable);

        public static int PendingRuleCount
            => _allRuleSets.SelectMany(rs => rs.SafeRules)
                          .Count(r => r.IsEnabled && r.ExecutionStatus == HdlRuleExecutionStatus.Pending);

        /// <summary>
        /// Ignores IsEnabled: a rule flagged disabled whose status is Executable is not counted
        /// here.
        /// </summary>
        public static int DisabledRuleCount
            => _allRuleSets.SelectMany(rs => rs.SafeRules)
                          .Count(r => r.ExecutionStatus == HdlRuleExecutionStatus.Disabled);

        /// <summary>
        /// Severities other than error or warning fall into neither count.
        /// </summary>
        public static int ErrorRuleCount
            => _allRuleSets.SelectMany(rs => rs.SafeRules)
                          .Count(r => string.Equals(r.SafeSeverity, "error",   StringComparison.OrdinalIgnoreCase));

        public static int WarningRuleCount
            => _allRuleSets.SelectMany(rs => rs.SafeRules)
                          .Count(r => string.Equals(r.SafeSeverity, "warning", StringComparison.OrdinalIgnoreCase));

        /// <summary>Returns (total, executable, pending) counts for a given language.</summary>
        public static (int Total, int Executable, int Pending) GetLanguageStats(string language)
        {
            // Total includes every rule, while the other two counts require IsEnabled.
            var rules = GetRulesForLanguage(language);
            return (rules.Count,
                    rules.Count(r => r.IsEnabled && r.ExecutionStatus == HdlRuleExecutionStatus.Executable),
                    rules.Count(r => r.IsEnabled && r.ExecutionStatus == HdlRuleExecutionStatus.Pending));
        }

        // ── checker, check-type and stage queries ─────────────────────────────

        public static IReadOnlyList<HdlRule> GetRulesByCheckerName(string checkerName)
        {
            return _rulesByCheckerName.TryGetValue(checkerName, out var list)
                ? list : Array.Empty<HdlRule>();
        }

        /// <summary>
        /// Builds a new dictionary on every call. Check types differing only in case share a group
        /// keyed by the first rule's spelling.
        /// </summary>
        public static IReadOnlyDictionary<string, List<HdlRule>> GetRulesByCheckType(string language)
        {
            return GetRulesForLanguage(language)
                .GroupBy(r => r.SafeCheckType, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only stages that have at least one rule appear as keys.
        /// </summary>
        public static IReadOnlyDictionary<HdlRuleStage, List<HdlRule>> GetRulesByStage(string language)
        {
            return GetRulesForLanguage(language)
                .GroupBy(r => r.Stage)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        public static IReadOnlyList<string> DuplicateRuleIds => _duplicateRuleIds;

        public static IReadOnlyList<HdlRuleIssue> InvalidRuleDefinitions => _invalidRuleDefinitions;

        /// <summary>
        /// Comes from the pipeline's built-in checker list, not from the loaded rules.
        /// </summary>
        public static IReadOnlyList<IHdlRuleChecker> RegisteredCheckers
            => HdlPipelineStageChecker.BuiltInPipelineCheckers;

        public static HdlCapabilityReport CapabilityReport
        {
            get
            {
                // Unlocked fast path; inside the lock, ??= builds the report at most once until it
                // is reset.
                if (_capabilityReport != null) return _capabilityReport;
                lock (_initLock)
                    return _capabilityReport ??= BuildCapabilityReport();
            }
        }

        private static HdlCapabilityReport BuildCapabilityReport()
        {
            var allRules = _allRuleSets.SelectMany(rs => rs.SafeRules).ToList();

            // Drops rules with empty IDs, so for example ImplementedCount can exceed
            // ImplementedRuleIds.Count.
            List<string> ByStatus(HdlRuleImplementationStatus status)
                => allRules.Where(r => r.ImplementationStatus == status).Select(r => r.SafeId).Where(id => id.Length > 0).ToList();

            var checkerClasses = RegisteredCheckers.Select(c => c.CheckerName).ToList();
            // Checkers that declare no supported rule IDs.
            var notReferenced  = RegisteredCheckers.Where(c => c.SupportedRuleIds.Count == 0).Select(c => c.CheckerName).ToList();
            // De-duplicated case-insensitively and sorted, so each missing checker name is listed
            // once.
            var missingCheckerNames = allRules
                .Where(r => r.ImplementationStatus == HdlRuleImplementationStatus.MissingChecker)
                .Select(r => r.SafeCheckerName)
                .Where(n => n.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // DuplicateRuleIds and InvalidRuleDefinitions receive the registry's own lists, which
            // later clearing empties.
            return new HdlCapabilityReport
            {
                TotalRuleCount             = allRules.Count,
                VerilogRuleCount           = GetRulesForLanguage("verilog").Count,
                SystemVerilogRuleCount     = GetRulesForLanguage("systemverilog").Count,
                EnabledCount               = allRules.Count(r => r.IsEnabled),
                DisabledCount              = allRules.Count(r => r.ImplementationStatus == HdlRuleImplementationStatus.Disabled),
                ImplementedCount           = allRules.Count(r => r.ImplementationStatus == HdlRuleImplementationStatus.Implemented),
                PartiallyImplementedCount  = allRules.Count(r => r.ImplementationStatus == HdlRuleImplementationStatus.PartiallyImplemented),
                MetadataOnlyCount          = allRules.Count(r => r.ImplementationStatus == HdlRuleImplementationStatus.MetadataOnly),
                MissingCheckerCount        = allRules.Count(r => r.ImplementationStatus == HdlRuleImplementationStatus.MissingChecker),
                ExcludedCount              = allRules.Count(r => r.ImplementationStatus == HdlRuleImplementationStatus.Excluded),
                UnsupportedCount           = allRules.Count(r => r.ImplementationStatus == HdlRuleImplementationStatus.Unsupported),
                ImplementedRuleIds         = ByStatus(HdlRuleImplementationStatus.Implemented),
                PartiallyImplementedRuleIds= ByStatus(HdlRuleImplementationStatus.PartiallyImplemented),
                MetadataOnlyRuleIds        = ByStatus(HdlRuleImplementationStatus.MetadataOnly),
                ExcludedRuleIds            = ByStatus(HdlRuleImplementationStatus.Excluded),
                UnsupportedRuleIds         = ByStatus(HdlRuleImplementationStatus.Unsupported),
                MissingCheckerNames        = missingCheckerNames,
                DuplicateRuleIds           = _duplicateRuleIds,
                CheckerClassesFound        = checkerClasses,
                CheckerClassesNotReferenced = notReferenced,
                InvalidRuleDefinitions     = _invalidRuleDefinitions
            };
        }

        public static string GetStartupSummary()
        {
            var sb = new StringBuilder();
            sb.AppendLine("HDLEngine rules loaded:");
            // Shown only when nothing loaded and at least one error exists; with no packs and no
            // errors, just the Total line appears.
            if (_allRuleSets.Count == 0 && _loadErrors.Count > 0)
            {
                sb.AppendLine("  No rule sets loaded - check load errors below.");
            }
            else
            {
                foreach (var rs in _allRuleSets)
                {
                    var rules = rs.SafeRules;
                    int exec = rules.Count(r => r.IsEnabled && r.ExecutionStatus == HdlRuleExecutionStatus.Executable);
                    int pend = rules.Count(r => r.IsEnabled && r.ExecutionStatus == HdlRuleExecutionStatus.Pending);
                    sb.AppendLine($"  {rs.SafeRulesetName} ({rs.SafeStandard}): {rules.Count} rules  [{exec} executable, {pend} pending checker support]");
                }
                sb.AppendLine($"  Total: {TotalRuleCount} rules  [{ExecutableRuleCount} executable, {PendingRuleCount} pending checker support]");
            }
            if (_loadErrors.Count > 0)
            {
                sb.AppendLine("  Rule load errors:");
                foreach (var err in _loadErrors)
                    sb.AppendLine($"    ! {err}");
            }
            // TrimEnd drops the newline that the last AppendLine left behind.
            return sb.ToString().TrimEnd();
        }
    }
}
