using System.Windows;
using TalnoLor.Analysis;

namespace TalnoLor
{
    public partial class MainWindow
    {
        // The analysis commands (F7, Shift+F7, the Analysis menu, the sidebar and progress-strip
        // buttons) and the state that enables them.

        /// <summary>The active document's edit count: a file check computed for another count is stale.</summary>
        internal long CurrentDocumentRevision => _activeTab?.DocumentChangeCounter ?? -1;

        /// <summary>Counts the changes of the project's sources: a project check computed for another count is stale.</summary>
        internal long CurrentProjectRevision => _projectSourceRevision;

        private void BumpProjectSourceRevision() => _projectSourceRevision++;

        /// <summary>The running file check of the tab in the editor, the one its progress strip shows.</summary>
        private AnalysisSession? VisibleFileSession =>
            _analysisCoordinator.CurrentFileSession is { IsRunning: true } session
            && _activeTab != null && session.TargetId == _activeTab.DocumentId ? session : null;

        /// <summary>The running check of the open project.</summary>
        private AnalysisSession? VisibleProjectSession =>
            ProjectService.IsProjectOpen && _analysisCoordinator.CurrentProjectSession is { IsRunning: true } session
            && session.ProjectId == CurrentProjectId ? session : null;

        private bool CanCheckActiveFile =>
            _activeTab is { IsTextDocument: true } tab
            && EffectiveHdlLanguage(tab.FilePath) is { } language && IsLanguageCheckSupported(language)
            && _analysisCoordinator.CanStartManual(AnalysisScope.CurrentFile, tab.DocumentId);

        private bool CanCheckActiveProject =>
            ProjectService.IsProjectOpen && ProjectService.ProjectDirectory != null
            && _analysisCoordinator.CanStartManual(AnalysisScope.ActiveProject, Guid.Empty);

        private bool CanCancelFileAnalysis => VisibleFileSession is { CancellationRequested: false };

        private bool CanCancelProjectAnalysis => VisibleProjectSession is { CancellationRequested: false };

        private bool CanRerunLastCheck => _analysisCoordinator.LastManualRequest is { } last
            && (last.Scope == AnalysisScope.CurrentFile
                ? CanCheckActiveFile && _activeTab!.DocumentId == last.TargetId
                : CanCheckActiveProject);

        /// <summary>Why Check File is disabled, for its tooltip.</summary>
        private string DescribeWhyFileCheckUnavailable()
        {
            if (_activeTab == null || _activeTab.IsWelcomeTab) return "Open an HDL file to check it.";
            if (!_activeTab.IsTextDocument) return "Binary files are not checked.";
            if (EffectiveHdlLanguage(_activeTab.FilePath) is not { } language || !IsLanguageCheckSupported(language))
                return "This file type is not checked. Choose its language or open a Verilog, SystemVerilog, VHDL or constraint file.";
            return "The check of this file is running.";
        }

        /// <summary>Why Check Project is disabled, for its tooltip.</summary>
        private string DescribeWhyProjectCheckUnavailable()
        {
            if (!ProjectService.IsProjectOpen) return "Open or create a project to check it.";
            if (ProjectService.ProjectDirectory == null) return "Save the project first: its files are found from its folder.";
            return "The project check is running.";
        }

        /// <summary>Keeps the analysis controls, strips and status following the coordinator's sessions.</summary>
        private void InitAnalysisSurface()
        {
            _analysisCoordinator.SessionsChanged += () => Dispatcher.BeginInvoke(new Action(RefreshAnalysisSurface));
            RefreshAnalysisSurface();
        }

        private void ShowProjectAnalysisRunning() => RefreshAnalysisSurface();

        private void HideProjectAnalysisBar() => RefreshAnalysisSurface();

        /// <summary>Moves the running project check's session to the stage, file and counts the pipeline reported.</summary>
        private void ReportProjectAnalysisProgress(AnalysisProgress progress) =>
            _analysisCoordinator.UpdateSession(progress.RequestId, session => session with
            {
                Stage = AnalysisSession.MapPipelineStage(progress.Stage, session.Stage),
                CurrentFile = progress.CurrentFile ?? session.CurrentFile,
                CurrentItem = progress.CurrentItem ?? session.CurrentItem,
                TotalItems = progress.TotalItems ?? session.TotalItems,
                DiagnosticsSoFar = progress.DiagnosticsSoFar ?? session.DiagnosticsSoFar,
            });

        internal void CheckFileCommand() => _ = CheckSyntaxForActiveFileAsync();

        internal void CheckProjectCommand() => _ = RunProjectCheck(focusProblemsOnFailure: true);

        /// <summary>Requests cancellation of the shown file check; its strip shows the request until the check ends.</summary>
        internal void CancelFileAnalysisCommand()
        {
            if (VisibleFileSession is not { } session) return;
            _analysisCoordinator.MarkCancellationRequested(AnalysisScope.CurrentFile);
            _analysisCoordinator.CancelActiveFileRequest(session.TargetId);
        }

        /// <summary>Requests cancellation of the running project check; its strip shows the request until the check ends.</summary>
        internal void CancelProjectAnalysisCommand()
        {
            _analysisCoordinator.MarkCancellationRequested(AnalysisScope.ActiveProject);
            _analysisCoordinator.CancelProjectRequest();
        }

        private void CheckProjectSyntaxSidebarBtn_Click(object sender, RoutedEventArgs e) => CheckProjectCommand();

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
            else CheckProjectCommand();
        }
    }
}
