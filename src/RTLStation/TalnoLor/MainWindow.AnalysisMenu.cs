using System.Windows;
using TalnoLor.Analysis;

namespace TalnoLor
{
    public partial class MainWindow
    {
        // The Analysis menu's items and the project check's sidebar and progress-strip buttons.

        private void CheckProjectSyntaxSidebarBtn_Click(object sender, RoutedEventArgs e) => _ = RunProjectCheck(focusProblemsOnFailure: true);

        private void CancelProjectAnalysisButton_Click(object sender, RoutedEventArgs e) => CancelProjectAnalysisCommand();

        private void AnalysisCancelItem_Click(object sender, RoutedEventArgs e)
        {
            if (CanCancelFileAnalysis) CancelFileAnalysisCommand();
            if (CanCancelProjectAnalysis) CancelProjectAnalysisCommand();
        }

        private void AnalysisRerunItem_Click(object sender, RoutedEventArgs e)
        {
            if (_analysisCoordinator.LastManualRequest is not { } last) return;
            if (last.Scope == AnalysisScope.CurrentFile) CheckFileCommand();
            else _ = RunProjectCheck(focusProblemsOnFailure: true);
        }

        /// <summary>Requests cancellation of the running project check; its session shows the request until it ends.</summary>
        private void CancelProjectAnalysisCommand()
        {
            _analysisCoordinator.MarkCancellationRequested(AnalysisScope.ActiveProject);
            _analysisCoordinator.CancelProjectRequest();
        }
    }
}
