/*
 * Captures source documents for renaming and supplies the MainWindow-backed environment that
 * rename code runs against. The environment resolves open documents by normalized path and checks
 * whether files can be written. It brackets each disk write with calls that tell the folder and
 * file watchers the change is the window's own, and it marks inactive tabs whose documents were
 * edited in memory. The remaining value types carry conflict choices, the hierarchy snapshot
 * behind symbol information, and the inputs for checking the active file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using TalnoLor.Analysis;
using TalnoLor.Diagnostics;
using TalnoLor.Editor;
using TalnoLor.Files;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.Project;
using TalnoLor.Refactoring;
using TalnoLor.Constraints;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using Key = System.Windows.Input.Key;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using DragEventArgs = System.Windows.DragEventArgs;
using DataObject = System.Windows.DataObject;
using Cursors = System.Windows.Input.Cursors;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TalnoLor.HdlEngine;
using System.Windows.Threading;

namespace TalnoLor
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>改名のために捕捉した原本文書のスナップショット（パス、本文、文書ID、版、エンコーディング、記号情報索引）。</summary>
        private sealed record CapturedSource(
            string Path,
            bool IsSystemVerilog,
            string? BufferText,
            Guid? DocumentId,
            long Revision,
            SourceTextEncoding Encoding,
            HdlSymbolInfoIndex? TabIndex);

        /// <summary>改名検査と改名作業者へ一度に渡す原本文書の集合。</summary>
        private sealed record CapturedRenameSources(
            List<CapturedSource> Sources,
            RenameScope Scope);

        /// <summary>IRenameEnvironment の本番実体。ファイルシステム操作を実ファイルI/Oへ、
        /// 自己書込みの申告をフォルダ監視とファイル監視へ橋渡しする。</summary>
        private sealed class RenameEnvironment : IRenameEnvironment
        {
            /// <summary>
            /// One static file system instance is shared by every RenameEnvironment, and FileSystem
            /// always returns it.
            /// </summary>
            private static readonly RealEditorFileSystem Disk = new();
            private readonly MainWindow _owner;

            public RenameEnvironment(MainWindow owner) => _owner = owner;

            public IEditorFileSystem FileSystem => Disk;

            /// <summary>
            /// The writer is read from the owner on each access rather than captured when the
            /// environment is built.
            /// </summary>
            public ISourceFileWriter Writer => _owner._sourceFileWriter;

            public RenameOpenDocument? FindOpenDocument(string normalizedPath)
            {
                // Only text-document tabs are considered, and the first match in _openTabs order
                // is used; with no match the method returns null.
                var tab = _owner._openTabs.Find(t => t.IsTextDocument && t.MatchesPath(normalizedPath));
                return tab is null
                    ? null
                    : new RenameOpenDocument(tab.Document, tab.DocumentId, tab.DocumentChangeCounter, tab.IsExternallyModified);
            }

            /// <summary>読み取り専用属性と、書込みアクセスで開けるか（権限ACLなど属性と無関係な拒否）の
            /// 双方を調べ、書込み不能ならその理由を返す。</summary>
            public string? ProbeWritable(string normalizedPath)
            {
                try
                {
                    // The attribute test gives a fixed reason for read-only files. Opening with
                    // FileMode.Open, FileAccess.Write and FileShare.None then catches ACL denial
                    // and files another handle holds open. A missing file throws
                    // FileNotFoundException, an IOException, so its message is returned instead of
                    // creating the file. The stream is disposed at once, and nothing is written.
                    if (File.GetAttributes(normalizedPath).HasFlag(FileAttributes.ReadOnly))
                        return "is read-only";
                    using var _ = new FileStream(
                        normalizedPath, FileMode.Open, FileAccess.Write, FileShare.None);
                    return null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return ex.Message;
                }
            }

            /// <summary>
            /// Runs before the write so that folder-watcher events caused by it can be recognised
            /// as the window's own.
            /// </summary>
            public void BeforeDiskWrite(string normalizedPath)
                => _owner.NotifyFolderWatcherOfSelfWrite(normalizedPath);

            /// <summary>
            /// The stamp's UTC last-write time and length are handed to the file watch manager, so
            /// it can match the change event that follows this write.
            /// </summary>
            public void AfterDiskWrite(string normalizedPath, FileStamp stamp)
                => _owner._fileWatchManager.NotifySelfWrite(
                    normalizedPath, stamp.LastWriteTimeUtc, stamp.Length);

            /// <summary>編集された文書のタブが非アクティブなら、そのタブに変更印を立てる。</summary>
            public void OnOpenDocumentEdited(RenameOpenDocument document)
            {
                // The tab is found by document ID, not by path; if that tab has been closed,
                // nothing happens.
                var tab = _owner._openTabs.Find(t => t.DocumentId == document.DocumentId);
                if (tab is not null && !ReferenceEquals(tab, _owner._activeTab))
                    _owner.MarkProgrammaticEdit(tab);
            }
        }

        /// <summary>競合解決で選ばれた選択肢。</summary>
        private readonly record struct ConflictResolution(ConflictChoice Choice);

        /// <summary>記号情報の解析に用いた階層スナップショットとその版。</summary>
        internal readonly record struct SymbolElaborationContext(
            ProjectHierarchySnapshot? Hierarchy, long HierarchyRevision)
        {
            /// <summary>
            /// True only for an Elaborated snapshot whose revision equals HierarchyRevision and
            /// that has both Elaboration and ModuleIndex. For example, snapshot revision 7 with
            /// HierarchyRevision 6 gives false, and a null Hierarchy falls to the discard arm and
            /// also gives false.
            /// </summary>
            public bool IsAuthoritative => Hierarchy switch
            {
                { State: ProjectHierarchyState.Elaborated, Revision: var rev } => rev == HierarchyRevision
                    && Hierarchy.Elaboration is not null
                    && Hierarchy.ModuleIndex is not null,
                _ => false
            };
        }

        /// <summary>アクティブファイルの検査に渡す入力。</summary>
        private readonly partial record struct ActiveFileCheckInput(
            AnalysisKind Scope,
            string? FilePath,
            string Text,
            RtlLanguage? Language,
            bool LanguageEnabled,
            string? ProjectDirectory,
            IReadOnlyList<string> IncludeDirectories,
            string ProjectId,
            long DocumentRevision,
            long AnalysisVersion,
            Guid DocumentId,
            ConstraintDesignIndex? Constraints = null,
            bool VhdlStructuralCheckEnabled = true,
            IReadOnlyList<string>? ProjectMemberDirectories = null,
            IReadOnlyList<Editor.IncludeContextHost>? IncludeFragmentHosts = null);
    }
}
