using TalnoLor.Diagnostics;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor;

/// <summary>One diagnostic reported on an HDL source file: where, how severe, which rule, what it says.</summary>
internal sealed class HdlSyntaxError
{
    public HdlSyntaxError(string filePath, RtlLanguage language, int line, int column, string message, HdlDiagnosticSeverity severity)
    {
        FilePath = filePath ?? "";
        Language = language;
        Line = line;
        Column = column;
        Message = message ?? "";
        Severity = severity;
    }

    public string FilePath { get; set; }
    public RtlLanguage Language { get; set; }
    public int Line { get; set; }
    public int Column { get; set; }
    public string Message { get; set; }
    public HdlDiagnosticSeverity Severity { get; set; }

    /// <summary>Length of the marked text on the start line; null when unknown.</summary>
    public int? Length { get; set; }
    public int? EndLine { get; set; }
    public int? EndColumn { get; set; }

    /// <summary>The engine's own id (HDLP0001, HDLW0045...), also written in brackets in the message.</summary>
    public string? InternalId { get; set; }

    /// <summary>The standard rule the diagnostic maps to (V1364_..., SV1800_..., PROJ...); null when unmapped.</summary>
    public string? RuleId { get; set; }
    public string? RuleTitle { get; set; }
    public string? RuleSuggestion { get; set; }
    public string? RuleCategory { get; set; }
    public string? RuleStandard { get; set; }
    public string? DisplayTitle { get; set; }
    public string? Details { get; set; }
    public string? ModuleName { get; set; }
    public HdlDiagnosticSourceStage SourceStage { get; set; }
    public HdlDiagnosticOrigin Origin { get; set; }

    /// <summary>True for a diagnostic that follows from an earlier one (a cascade), shown below its primary.</summary>
    public bool IsSecondary { get; set; }

    /// <summary>Groups the diagnostics of one parser recovery; empty outside recovery.</summary>
    public string RecoveryEpisodeId { get; set; } = "";

    /// <summary>Caller-supplied arguments that tell apart two diagnostics of one rule at one place (names, in order).</summary>
    public IReadOnlyList<string> StableArguments { get; set; } = [];

    public List<HdlRelatedLocation> RelatedLocations { get; } = [];

    public string DisplayMessage => Message;

    public string FileName => Path.GetFileName(FilePath);

    /// <summary>Short name of the file's language, shown beside the location.</summary>
    public string LangLabel => Language switch
    {
        RtlLanguage.SystemVerilog => "SystemVerilog",
        RtlLanguage.Vhdl => "VHDL",
        RtlLanguage.Constraint => "Constraints",
        _ => "Verilog",
    };

    public bool HasRuleMapping => !string.IsNullOrEmpty(RuleId);

    /// <summary>Detection category: syntax for the front end, semantic, lint, or information.</summary>
    public HdlDiagnosticCategory DiagnosticCategory
    {
        get
        {
            if (Severity == HdlDiagnosticSeverity.Info) return HdlDiagnosticCategory.Information;
            switch (SourceStage)
            {
                case HdlDiagnosticSourceStage.Preprocessor:
                case HdlDiagnosticSourceStage.Lexer:
                case HdlDiagnosticSourceStage.Parser:
                case HdlDiagnosticSourceStage.ConstraintParser:
                case HdlDiagnosticSourceStage.VhdlStructural:
                    return HdlDiagnosticCategory.Syntax;
                case HdlDiagnosticSourceStage.LintAnalyzer:
                    return HdlDiagnosticCategory.Lint;
                case HdlDiagnosticSourceStage.SemanticAnalyzer:
                case HdlDiagnosticSourceStage.ProjectAnalyzer:
                case HdlDiagnosticSourceStage.ConstraintSemantic:
                    return HdlDiagnosticCategory.Semantic;
            }
            string id = InternalId ?? "";
            if (id.StartsWith("HDLL", StringComparison.Ordinal) || id.StartsWith("HDLP", StringComparison.Ordinal)
                || id.StartsWith("HDLX", StringComparison.Ordinal))
                return HdlDiagnosticCategory.Syntax;
            if (id.StartsWith("HDLR", StringComparison.Ordinal)) return HdlDiagnosticCategory.Lint;
            return HdlDiagnosticCategory.Semantic;
        }
    }

    /// <summary>Identity of the diagnostic within its file: rule, position and what tells it apart.</summary>
    public string DiagnosticKey
    {
        get
        {
            string rule = !string.IsNullOrEmpty(RuleId) ? RuleId! : InternalId ?? "";
            string discriminator = StableArguments.Count > 0
                ? "args:" + string.Join(",", StableArguments.Select(a => (a ?? "").Trim()))
                : Message;
            return string.Join("|", rule, Line.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Column.ToString(System.Globalization.CultureInfo.InvariantCulture), discriminator);
        }
    }

    /// <summary>A copy of this diagnostic placed at another file, line and column.</summary>
    public HdlSyntaxError WithLocation(string filePath, int line, int column)
    {
        HdlSyntaxError copy = new(filePath, Language, line, column, Message, Severity)
        {
            Length = Length,
            EndLine = EndLine,
            EndColumn = EndColumn,
            InternalId = InternalId,
            RuleId = RuleId,
            RuleTitle = RuleTitle,
            RuleSuggestion = RuleSuggestion,
            RuleCategory = RuleCategory,
            RuleStandard = RuleStandard,
            DisplayTitle = DisplayTitle,
            Details = Details,
            ModuleName = ModuleName,
            SourceStage = SourceStage,
            Origin = Origin,
            IsSecondary = IsSecondary,
            RecoveryEpisodeId = RecoveryEpisodeId,
            StableArguments = StableArguments,
        };
        copy.RelatedLocations.AddRange(RelatedLocations);
        return copy;
    }
}
