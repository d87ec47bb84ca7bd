/*
 * Maps a rule pack's JSON root to properties bound to camelCase keys. The Safe accessors, marked
 * JsonIgnore, give the registry non-null values without changing what was deserialized.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>
    /// Root rule pack loaded from JSON — metadata + rules[].
    /// </summary>
    internal sealed class HdlRuleSet
    {
        [JsonPropertyName("rulesetId")]
        public string? RulesetId { get; set; }

        [JsonPropertyName("rulesetName")]
        public string? RulesetName { get; set; }

        [JsonPropertyName("language")]
        public string? Language { get; set; }

        [JsonPropertyName("standard")]
        public string? Standard { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("targetPath")]
        public string? TargetPath { get; set; }

        [JsonPropertyName("rules")]
        public List<HdlRule>? Rules { get; set; }

        [JsonIgnore]
        public string SafeRulesetId => RulesetId ?? "";
        [JsonIgnore]
        public string SafeRulesetName => RulesetName ?? "";
        [JsonIgnore]
        public string SafeLanguage => Language ?? "";
        [JsonIgnore]
        public string SafeStandard => Standard ?? "";
        /// <summary>
        /// When Rules is null this returns a new empty list on each access, so anything added to it
        /// is lost.
        /// </summary>
        [JsonIgnore]
        public List<HdlRule> SafeRules => Rules ?? new List<HdlRule>();
    }
}
