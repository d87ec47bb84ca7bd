/*
 * Maps each diagnostic category to the word shown for it; any value not listed falls through to
 * "Information".
 */
namespace TalnoLor.Diagnostics;

/// <summary>Display words for <see cref="HdlDiagnosticCategory"/>.</summary>
internal static class HdlDiagnosticCategories
{
    public static string Word(HdlDiagnosticCategory category) => category switch
    {
        HdlDiagnosticCategory.Syntax => "Syntax",
        HdlDiagnosticCategory.Semantic => "Semantic",
        HdlDiagnosticCategory.Lint => "Lint",
        HdlDiagnosticCategory.Style => "Style",
        _ => "Information",
    };
}
