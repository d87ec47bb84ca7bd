/*
 * Collects HDLW0045 warnings for one parsed file. Each module that is not in blackBoxModules is
 * analyzed, and only its proven-undriven outputs become diagnostics, placed at the module's start
 * line when the port has no line. Cancellation is checked before each module.
 */
using System.Threading;
using TalnoLor.HdlEngine.Ast;

namespace TalnoLor.HdlEngine.Analysis;

internal static class HdlOutputDriveDiagnostics
{
    internal static List<HdlSyntaxError> Analyze(
        HdlAstResult ast,
        HdlModulePortIndex modulePorts,
        string filePath,
        RtlLanguage language,
        CancellationToken cancellationToken = default,
        IReadOnlySet<string>? blackBoxModules = null)
    {
        var diagnostics = new List<HdlSyntaxError>();
        foreach (var module in HdlAstQuery.FindModules(ast))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Black-box membership uses the set's own comparer; a null set excludes nothing.
            if (blackBoxModules is not null && blackBoxModules.Contains(module.Name))
                continue;
            foreach (var fact in HdlOutputDriveAnalyzer.FindOutputDriveFacts(module, modulePorts))
            {
                // Incomplete or Unknown evidence produces no warning.
                if (!fact.IsProvenUndriven)
                    continue;
                diagnostics.Add(HdlOutputDriveAnalyzer.BuildDiagnostic(
                    fact, filePath, language, module.Span.StartLine, HdlDiagnosticSourceStage.SemanticAnalyzer));
            }
        }
        return diagnostics;
    }
}
