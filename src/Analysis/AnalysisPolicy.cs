namespace TalnoLor.Analysis;

/// <summary>The analysis settings a check runs under: VHDL structural checking, files outside the active design, IP components as black boxes.</summary>
internal sealed record AnalysisPolicy(bool VhdlStructuralCheckEnabled, bool AnalyzeFilesOutsideActiveDesign, bool IgnoreIpComponentDiagnostics)
{
    /// <summary>A stable key of the policy, so results computed under another policy are not reused.</summary>
    public string Describe() =>
        $"vhdl={(VhdlStructuralCheckEnabled ? 1 : 0)};outside={(AnalyzeFilesOutsideActiveDesign ? 1 : 0)};ipbb={(IgnoreIpComponentDiagnostics ? 1 : 0)}";
}
