namespace TalnoLor.Analysis;

/// <summary>Reads the analysis policy a check runs under from the application settings.</summary>
internal static class AnalysisPolicyFactory
{
    internal static AnalysisPolicy Create(AppSettings settings) =>
        new(settings.EnableVhdlStructuralCheck, settings.AnalyzeFilesOutsideActiveDesign, settings.IgnoreIpComponentDiagnostics);
}
