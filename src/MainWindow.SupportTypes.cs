using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Search;
using TalnoLor.Analysis;
using TalnoLor.Diagnostics;
using TalnoLor.Editor;
using TalnoLor.Logging;
using TalnoLor.Project;

namespace TalnoLor
{
#if DECOMPILED_REPEAT // repeat of RunSyntaxCheckAsync (src/MainWindow.SymbolHover.cs): the compiler-generated state machine of that method, decompiled; the method is written from it
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private partial struct sg : IAsyncStateMachine
        {
            void IAsyncStateMachine.MoveNext()
            {
                int state = gxt;
                MainWindow mainWindow = gxv;
                try
                {
                    bool skipped = false;
                    if (state != 0)
                    {
                        gxw = new mq();
                        gxw.gio = gxv;
                        if (mainWindow._errorMarkerRenderer == null)
                        {
                            skipped = true;
                        }
                        else
                        {
                            gxy = tab.FilePath;
                            string content = ((tab == mainWindow._activeTab) ? mainWindow.Editor.Text : tab.Content);
                            gxz = content;
                            gya = mainWindow.EffectiveHdlLanguage(gxy);
                            bool isCheckSupported = gya.HasValue && MainWindow.IsLanguageCheckSupported(gya.Value);
                            IReadOnlyList<IncludeContextHost> includeContextHosts = (RtlProjectFilePolicy.IsIncludeOnlyFragment(gxy) || mainWindow.IsIncludeFragment(gxy)) ? mainWindow.CaptureIncludeFragmentHosts(gxy) : null;
                            gyb = tab.DocumentChangeCounter;
                            global::ICSharpCode.AvalonEdit.Document.ITextSourceVersion version = tab.Document.Version;
                            gyc = version;
                            long semanticVersion = mainWindow.NextSemanticAnalysisVersion();
                            AnalysisPolicy analysisPolicy = AnalysisPolicyFactory.Create(mainWindow._appSettings);
                            mq closure = gxw;
                            AnalysisKind analysisKind = default;
                            string filePath = gxy;
                            string content2 = gxz;
                            RtlLanguage? language = gya;
                            bool supported = isCheckSupported;
                            string projectDirectory = mainWindow.ProjectService.ProjectDirectory;
                            List<string> includeDirectories = mainWindow.ProjectService.Project?.IncludeDirectories;
                            string currentProjectId = mainWindow.CurrentProjectId;
                            long documentRevision = gyb;
                            long analysisVersion = semanticVersion;
                            Guid documentId = tab.DocumentId;
                            global::TalnoLor.Constraints.ConstraintDesignIndex constraints = mainWindow.CurrentHierarchy.Constraints;
                            bool vhdlStructuralCheckEnabled = analysisPolicy.VhdlStructuralCheckEnabled;
                            string projectPath = mainWindow.ProjectService.ProjectDirectory;
                            RtlProject project = mainWindow.ProjectService.Project;
                            IEnumerable<string> enumerable;
                            if (project == null)
                            {
                                enumerable = null;
                            }
                            else
                            {
                                IReadOnlyList<RtlProjectFile> rtlFiles = project.RtlFiles;
                                enumerable = Enumerable.Select(rtlFiles, (RtlProjectFile f) => f.FilePath);
                            }
                            closure.input = new ActiveFileCheckInput(analysisKind, filePath, content2, language, supported, projectDirectory, includeDirectories, currentProjectId, documentRevision, analysisVersion, documentId, constraints, vhdlStructuralCheckEnabled, ProjectSourceAccess.BuildMemberIncludeRoots(projectPath, enumerable), includeContextHosts);
                            gxw.request = mainWindow._analysisCoordinator.BeginActiveFileRequest(tab.DocumentId);
                            gxw.session = new AnalysisSession
                            {
                                SessionId = gxw.request.RequestId,
                                Scope = AnalysisScope.CurrentFile,
                                Trigger = ((!useConsoleRunSession) ? AnalysisTrigger.Automatic : AnalysisTrigger.Manual),
                                TargetId = tab.DocumentId,
                                TargetDisplayName = tab.DisplayName,
                                TargetPath = gxy,
                                ProjectId = mainWindow.CurrentProjectId,
                                DocumentRevision = gyb,
                                StartedUtc = DateTimeOffset.UtcNow,
                                Stage = AnalysisStage.Preparing
                            };
                            mainWindow._analysisCoordinator.BeginSession(gxw.session);
                            gyd = (useConsoleRunSession ? mainWindow.BeginConsoleRun(gxw.request.RequestId, "Check Syntax for Active File", "File: " + Path.GetFileName(gxy ?? "Untitled")) : null);
                        }
                    }

                    if (!skipped)
                    {
                        try
                        {
                            try
                            {
                                TaskAwaiter<ActiveFileCheckOutcome> awaiter;
                                if (state != 0)
                                {
                                    gxx = new mr();
                                    awaiter = Task.Run<ActiveFileCheckOutcome>(gxw.giq, gxw.request.CancellationToken).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        state = 0;
                                        gxt = 0;
                                        gyf = awaiter;
                                        gxu.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        return;
                                    }
                                }
                                else
                                {
                                    awaiter = gyf;
                                    gyf = default(TaskAwaiter<ActiveFileCheckOutcome>);
                                    state = -1;
                                    gxt = -1;
                                }

                                ActiveFileCheckOutcome result = awaiter.GetResult();
                                bool isCurrent = mainWindow._analysisCoordinator.IsActiveFileRequestCurrent(tab.DocumentId, gxw.request.RequestId);
                                CancellationToken token = gxw.request.CancellationToken;
                                if (DiagnosticPublicationModel.ResolveActiveFilePublication(isCurrent, token.IsCancellationRequested) != 0)
                                {
                                    mainWindow._analysisCoordinator.EndSession(gxw.session.SessionId, AnalysisOutcome.Cancelled, 0, 0);
                                    mainWindow.CancelConsoleRun(gyd, 0, 0, 0);
                                }
                                else
                                {
                                    result.Baseline = DiagnosticBaseline.Of(gyc, gxz);
                                    mainWindow.ApplyActiveFileCheckResult(tab, result, gyb);
                                    if (useConsoleRunSession && !result.Disabled)
                                    {
                                        mainWindow.MaybeStartAutomaticProjectRefresh(tab, gya);
                                    }

                                    if (gyd != null)
                                    {
                                        gye = result.Capability;
                                        global::TalnoLor.HdlEngine.Diagnostics.HdlAnalysisCapability hdlAnalysisCapability = gye;
                                        if (hdlAnalysisCapability != null)
                                        {
                                            global::TalnoLor.HdlEngine.Diagnostics.HdlAnalysisLevel level = hdlAnalysisCapability.Level;
                                            if (level == global::TalnoLor.HdlEngine.Diagnostics.HdlAnalysisLevel.SyntaxOnly || level == global::TalnoLor.HdlEngine.Diagnostics.HdlAnalysisLevel.Limited)
                                            {
                                                mainWindow.WriteConsoleRunLine(gyd, gye.StatusText, ConsoleMessageType.Warning);
                                            }
                                        }
                                    }

                                    if (gyd != null)
                                    {
                                        string notice = result.Notice;
                                        if (notice != null && notice.Length > 0)
                                        {
                                            mainWindow.WriteConsoleRunLine(gyd, notice, ConsoleMessageType.Info);
                                        }
                                    }

                                    gxx.suppression = mainWindow.BuildSuppressionIndexForTab(tab);
                                    List<HdlSyntaxError> list = tab.SyntaxErrors.Where(gxx.gir).ToList();
                                    int errorCount = list.Count((HdlSyntaxError d) => d.Severity == HdlDiagnosticSeverity.Error);
                                    int warningCount = list.Count((HdlSyntaxError d) => d.Severity == HdlDiagnosticSeverity.Warning);
                                    int infoCount = list.Count((HdlSyntaxError d) => d.Severity == HdlDiagnosticSeverity.Info);
                                    mainWindow._analysisCoordinator.EndSession(gxw.session.SessionId, AnalysisOutcome.Completed, errorCount, warningCount);
                                    mainWindow.CompleteConsoleRun(gyd, errorCount, warningCount, infoCount);
                                    gxx = null;
                                    gye = null;
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                tab.AnalysisCancelled = true;
                                mainWindow._analysisCoordinator.EndSession(gxw.session.SessionId, AnalysisOutcome.Cancelled, 0, 0);
                                if (tab == mainWindow._activeTab)
                                {
                                    mainWindow.UpdateStatusBar();
                                }

                                mainWindow.CancelConsoleRun(gyd, 0, 0, 0);
                            }
                            catch (Exception ex)
                            {
                                string text = gxy ?? "(untitled)";
                                AppLog.Logger.Error("Analysis", $"Syntax check failed for '{text}' ({gya}).", ex);
                                if (gyd != null)
                                {
                                    mainWindow.WriteConsoleRunLine(gyd, ex.Message, ConsoleMessageType.Error);
                                }

                                if (mainWindow._analysisCoordinator.IsActiveFileRequestCurrent(tab.DocumentId, gxw.request.RequestId))
                                {
                                    tab.SyntaxErrors.Clear();
                                    tab.LastRuleStats = null;
                                    tab.AnalysisEverRan = true;
                                    tab.AnalysisFailed = true;
                                    if (tab == mainWindow._activeTab)
                                    {
                                        mainWindow._diagnosticSession = DiagnosticSessionKind.ActiveFile;
                                        mainWindow.ApplyErrorMarkersForActiveTab();
                                        mainWindow.UpdateProblemsPanel();
                                        mainWindow.UpdateStatusBar();
                                    }
                                }

                                mainWindow._analysisCoordinator.EndSession(gxw.session.SessionId, AnalysisOutcome.Failed, 0, 0);
                                mainWindow.FailConsoleRun(gyd, 1, 0, 0);
                            }
                        }
                        finally
                        {
                            if (state < 0)
                            {
                                mainWindow._analysisCoordinator.CompleteActiveFileRequest(tab.DocumentId, gxw.request.RequestId);
                                gxw.request.Dispose();
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    gxt = -2;
                    gxw = null;
                    gxy = null;
                    gxz = null;
                    gyc = null;
                    gyd = null;
                    gxu.SetException(exception);
                    return;
                }

                gxt = -2;
                gxw = null;
                gxy = null;
                gxz = null;
                gyc = null;
                gyd = null;
                gxu.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                gxu.SetStateMachine(stateMachine);
            }
        }
    }
#endif

    internal readonly record struct EditorDeclarationTarget(string FilePath, int Line, int Column, string Description);

    internal readonly record struct HexViewState(long TopOffset, TalnoLor.Files.Binary.HexSelection Selection)
    {
        public static readonly HexViewState Start
            = new(0, TalnoLor.Files.Binary.HexSelection.None);
    }

    internal sealed record HexFileFingerprint(long Length, DateTime LastWriteUtc)
    {
        public static HexFileFingerprint TryRead(string path)
        {
            try
            {
                var info = new FileInfo(path);
                return info.Exists
                    ? new HexFileFingerprint(info.Length, info.LastWriteTimeUtc)
                    : null;
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException
                   or ArgumentException or NotSupportedException)
            {
                return null;
            }
        }
    }

    internal sealed record HexChecksumState(
        HexFileFingerprint Fingerprint,
        TalnoLor.Files.Binary.FileChecksums Checksums);

    internal sealed class WpfProjectConflictPrompt : IProjectConflictPrompt
    {
        private readonly Window _owner;
        private readonly Action<string> _log;
        private bool _prompting;

        internal WpfProjectConflictPrompt(Window owner, Action<string> log)
        {
            _owner = owner;
            _log = log;
        }

        public ProjectConflictChoice Ask(
            string projectPath,
            ProjectFileChange change,
            IReadOnlyList<ProjectDifference> differences)
        {
            if (_prompting)
            {
                _log($"A second conflict prompt for '{projectPath}' was suppressed.");
                return ProjectConflictChoice.Cancel;
            }
            _prompting = true;
            try
            {
                return AskCore(projectPath, change, differences);
            }
            finally
            {
                _prompting = false;
            }
        }

        private ProjectConflictChoice AskCore(
            string projectPath,
            ProjectFileChange change,
            IReadOnlyList<ProjectDifference> differences)
        {
            string fileName = Path.GetFileName(projectPath);
            string why = change switch
            {
                ProjectFileChange.ModifiedExternally =>
                    $"'{fileName}' has been changed outside RTLStation since it was opened.",
                ProjectFileChange.AppearedExternally =>
                    $"'{fileName}' already exists.",
                ProjectFileChange.Unreadable =>
                    $"'{fileName}' cannot be read, so RTLStation cannot tell whether it changed.",
                _ =>
                    $"'{fileName}' is no longer in the state RTLStation last saw.",
            };
            var body = new StringBuilder();
            body.AppendLine(why).AppendLine();
            if (differences.Count > 0)
            {
                body.AppendLine(ProjectComparison.Summarize(differences)).AppendLine();
                foreach (ProjectDifference d in differences.Take(8))
                    body.AppendLine($"  {d.Field}\n      RTLStation: {d.Mine}\n      On disk:   {d.Theirs}");
                if (differences.Count > 8)
                    body.AppendLine($"  ...and {differences.Count - 8} more.");
                body.AppendLine();
            }
            body.AppendLine("Overwrite the file on disk with the version in RTLStation?").AppendLine()
                .AppendLine("Yes    - overwrite the file on disk")
                .AppendLine("No     - discard your change and reload the file from disk")
                .AppendLine("Cancel - change nothing, and leave the project as it is");

            MessageBoxResult answer = RtlMessageBox.Show(
                _owner, body.ToString(), "Project File Changed",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            _log($"Conflict on '{fileName}' ({change}): user chose {answer}.");
            return answer switch
            {
                MessageBoxResult.Yes => ProjectConflictChoice.Overwrite,
                MessageBoxResult.No => ProjectConflictChoice.Reload,
                _ => ProjectConflictChoice.Cancel,
            };
        }
    }

    /// <summary>Hover card border that exposes an AutomationPeer so UI
    /// automation can discover it as a tooltip control.</summary>
    internal sealed class SymbolHoverCardBorder : Border
    {
        sealed class SymbolHoverCardPeer : FrameworkElementAutomationPeer
        {
            public SymbolHoverCardPeer(SymbolHoverCardBorder owner) : base(owner) { }
            protected override string GetClassNameCore() => nameof(SymbolHoverCardBorder);
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ToolTip;
            protected override bool IsControlElementCore() => true;
        }
        protected override AutomationPeer OnCreateAutomationPeer()
            => new SymbolHoverCardPeer(this);
    }

    internal readonly struct HdlHighlightPalette
    {
        internal readonly SolidColorBrush Keyword, Comment, String, Number, Preprocessor;

        internal HdlHighlightPalette(Color keyword, Color comment, Color @string,
            Color number, Color preprocessor)
        {
            Keyword = Frozen(keyword);
            Comment = Frozen(comment);
            String = Frozen(@string);
            Number = Frozen(number);
            Preprocessor = Frozen(preprocessor);
        }

        internal static SolidColorBrush Frozen(Color c)
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }
    }
}
