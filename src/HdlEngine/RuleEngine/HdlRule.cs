/*
 * Holds one rule as System.Text.Json reads it from a pack, with every JSON field nullable because
 * a pack may omit it, plus members that JsonIgnore keeps out of serialization. The status fields
 * carry defaults until HdlRuleClassifier.ApplyClassification overwrites them, and the Safe
 * accessors give null-free views of the raw fields.
 */
using System.Text.Json.Serialization;

namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>
    /// One rule loaded from a JSON rule pack, plus the stage and status the classifier assigns.
    /// </summary>
    internal sealed class HdlRule
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("language")]
        public string? Language { get; set; }

        [JsonPropertyName("standard")]
        public string? Standard { get; set; }

        [JsonPropertyName("category")]
        public string? Category { get; set; }

        [JsonPropertyName("severity")]
        public string? Severity { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("suggestion")]
        public string? Suggestion { get; set; }

        [JsonPropertyName("checkType")]
        public string? CheckType { get; set; }

        [JsonPropertyName("checkerName")]
        public string? CheckerName { get; set; }

        /// <summary>
        /// A missing "enabled" field stays null here, which is different from an explicit false.
        /// </summary>
        [JsonPropertyName("enabled")]
        public bool? Enabled { get; set; }

        /// <summary>
        /// Only an explicit false disables a rule; both null and true count as enabled.
        /// </summary>
        [JsonIgnore]
        public bool IsEnabled => Enabled ?? true;

        /// <summary>
        /// Unknown, MetadataOnly and Pending are what a rule reports until classification runs;
        /// JsonIgnore means a pack can never set these three fields itself.
        /// </summary>
        [JsonIgnore]
        public HdlRuleStage Stage { get; internal set; } = HdlRuleStage.Unknown;

        [JsonIgnore]
        public HdlRuleImplementationStatus ImplementationStatus { get; internal set; } = HdlRuleImplementationStatus.MetadataOnly;

        [JsonIgnore]
        public HdlRuleExecutionStatus ExecutionStatus { get; internal set; } = HdlRuleExecutionStatus.Pending;

        /// <summary>
        /// Each Safe accessor turns a missing field into an empty string, so callers can test
        /// Length or compare without null checks; a missing field and an empty one then look the
        /// same.
        /// </summary>
        [JsonIgnore]
        public string SafeId => Id ?? "";
        [JsonIgnore]
        public string SafeTitle => Title ?? "";
        [JsonIgnore]
        public string SafeLanguage => Language ?? "";
        [JsonIgnore]
        public string SafeStandard => Standard ?? "";
        [JsonIgnore]
        public string SafeCategory => Category ?? "";
        [JsonIgnore]
        public string SafeSeverity => Severity ?? "";
        [JsonIgnore]
        public string SafeMessage => Message ?? "";
        [JsonIgnore]
        public string SafeSuggestion => Suggestion ?? "";
        [JsonIgnore]
        public string SafeCheckType => CheckType ?? "";
        [JsonIgnore]
        public string SafeCheckerName => CheckerName ?? "";
    }
}
