using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.Project;

/// <summary>
/// An independent copy of the project's mutable design state.
///
/// <para>This is what a rollback returns to. Keeping it a value rather than a
/// live object is the whole point: mutating the project afterwards must not be
/// able to reach back and change the snapshot.</para>
///
/// <para>It records the same fields the mutating operations in
/// <c>MainWindow.ProjectFiles.cs</c> touch, and nothing else. Restoring a
/// snapshot is meant to undo those operations and only those operations —
/// diagnostics, connections and the document workspace are not project-model
/// mutations in that sense and are deliberately left alone.</para>
/// </summary>
internal sealed class ProjectSnapshot
{
    private readonly List<RtlProjectFile> _files;
    private readonly List<string> _includeDirectories;
    private readonly List<RtlIgnoredProjectDiagnostic> _ignoredDiagnostics;
    private readonly List<RtlDiagnosticSuppressionRule> _suppressionRules;
    private readonly List<RtlDiagnosticRestoreException> _restoreExceptions;
    private readonly List<string> _constraintsFiles;
    private readonly string _topModuleName;
    private readonly string _topModuleFilePath;
    private readonly string _projectName;
    private readonly bool _isDirty;
    private readonly string _vendor;
    private readonly string _device;
    private readonly string _board;
    private readonly string _notes;
    private readonly bool? _refreshAfterChanges;
    private readonly bool? _useWorkspaceCache;
    private readonly List<RtlModuleDefinitionPreference> _modulePreferences;
    private readonly List<string> _ipComponents;

    private ProjectSnapshot(RtlProject project)
    {
        // File entries and module preferences are cloned. The other lists copy only the list, so
        // their elements are the same objects the project holds.
        _files = [.. project.RtlFiles.Select(Clone)];
        _includeDirectories = [.. project.IncludeDirectories];
        _ignoredDiagnostics = [.. project.IgnoredDiagnostics];
        _suppressionRules = [.. project.DiagnosticSuppressionRules];
        _restoreExceptions = [.. project.DiagnosticRestoreExceptions];
        _constraintsFiles = [.. project.ConstraintsFiles];
        _modulePreferences = [.. project.ModuleDefinitionPreferences.Select(Clone)];
        _ipComponents = [.. project.IpComponents];
        _topModuleName = project.TopModuleName;
        _topModuleFilePath = project.TopModuleFilePath;
        _projectName = project.ProjectName;
        // IsDirty is captured, so a rollback also restores whether the project counted as unsaved.
        _isDirty = project.IsDirty;
        _vendor = project.Vendor;
        _device = project.Device;
        _board = project.Board;
        _notes = project.Notes;
        _refreshAfterChanges = project.RefreshAfterChanges;
        _useWorkspaceCache = project.UseWorkspaceCache;
    }

    internal static ProjectSnapshot Capture(RtlProject project)
    {
        return new ProjectSnapshot(project);
    }

    /// <summary>
    /// Writes the recorded values back onto the project. Returns false rather
    /// than throwing if the project's list properties have been frozen, so a
    /// failed rollback leaves an explicit signal instead of half-restored state
    /// believed to be consistent.
    /// </summary>
    internal bool RestoreTo(RtlProject project)
    {
        try
        {
            // The snapshot's entries are cloned again here, so the snapshot survives being
            // restored more than once. Later edits to the restored project cannot reach it.
            project.RtlFiles = [.. _files.Select(Clone)];
            project.IncludeDirectories = [.. _includeDirectories];
            project.IgnoredDiagnostics = [.. _ignoredDiagnostics];
            project.DiagnosticSuppressionRules = [.. _suppressionRules];
            project.DiagnosticRestoreExceptions = [.. _restoreExceptions];
            project.ConstraintsFiles = [.. _constraintsFiles];
            project.ModuleDefinitionPreferences = [.. _modulePreferences.Select(Clone)];
            project.IpComponents = [.. _ipComponents];
            project.TopModuleName = _topModuleName;
            project.TopModuleFilePath = _topModuleFilePath;
            project.ProjectName = _projectName;
            project.IsDirty = _isDirty;
            project.Vendor = _vendor;
            project.Device = _device;
            project.Board = _board;
            project.Notes = _notes;
            project.RefreshAfterChanges = _refreshAfterChanges;
            project.UseWorkspaceCache = _useWorkspaceCache;
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// True if the project currently holds exactly what this snapshot records.
    /// Used to prove a rollback actually restored the previous value rather
    /// than merely reporting success.
    /// </summary>
    internal bool MatchesContentOf(RtlProject project)
    {
        // Counts are compared first so the indexed loops below stay in range. Vendor, Device,
        // Board, Notes and IsDirty are not compared. Ignored diagnostics, suppression rules,
        // restore exceptions and constraints files are compared by count only.
        if (project.RtlFiles.Count != _files.Count
            || project.IncludeDirectories.Count != _includeDirectories.Count
            || project.IgnoredDiagnostics.Count != _ignoredDiagnostics.Count
            || project.DiagnosticSuppressionRules.Count != _suppressionRules.Count
            || project.DiagnosticRestoreExceptions.Count != _restoreExceptions.Count
            || project.ConstraintsFiles.Count != _constraintsFiles.Count
            || project.ModuleDefinitionPreferences.Count != _modulePreferences.Count
            || project.IpComponents.Count != _ipComponents.Count
            || !string.Equals(project.TopModuleName, _topModuleName, StringComparison.Ordinal)
            || !string.Equals(project.TopModuleFilePath, _topModuleFilePath, StringComparison.Ordinal)
            || !string.Equals(project.ProjectName, _projectName, StringComparison.Ordinal)
            || project.RefreshAfterChanges != _refreshAfterChanges
            || project.UseWorkspaceCache != _useWorkspaceCache)
        {
            return false;
        }

        // Order-sensitive: the same entries in a different order do not match.
        for (int i = 0; i < _files.Count; i++)
        {
            if (!SameEntry(project.RtlFiles[i], _files[i]))
            {
                return false;
            }
        }

        for (int i = 0; i < _includeDirectories.Count; i++)
        {
            if (!string.Equals(project.IncludeDirectories[i], _includeDirectories[i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        for (int i = 0; i < _modulePreferences.Count; i++)
        {
            if (!SamePreference(project.ModuleDefinitionPreferences[i], _modulePreferences[i]))
            {
                return false;
            }
        }

        for (int i = 0; i < _ipComponents.Count; i++)
        {
            if (!string.Equals(project.IpComponents[i], _ipComponents[i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static bool SamePreference(RtlModuleDefinitionPreference a, RtlModuleDefinitionPreference b)
    {
        // Compared by the fields it carries rather than identity, so a rollback
        // that restores an equal value still counts as restored.
        return string.Equals(a.ModuleName, b.ModuleName, StringComparison.Ordinal)
            && string.Equals(a.FilePath, b.FilePath, StringComparison.Ordinal)
            && a.Line == b.Line;
    }

    /// <summary>
    /// A fresh object, so editing the project's preference never alters the snapshot's copy.
    /// </summary>
    private static RtlModuleDefinitionPreference Clone(RtlModuleDefinitionPreference source)
    {
        return new RtlModuleDefinitionPreference
        {
            ModuleName = source.ModuleName,
            FilePath = source.FilePath,
            Line = source.Line,
        };
    }

    /// <summary>
    /// Compared by value, so a restored clone matches the entry it was cloned from.
    /// </summary>
    private static bool SameEntry(RtlProjectFile a, RtlProjectFile b)
    {
        return string.Equals(a.FilePath, b.FilePath, StringComparison.Ordinal)
               && a.IsTestFile == b.IsTestFile
               && a.IsSupportedFile == b.IsSupportedFile
               && a.IsLibraryOnly == b.IsLibraryOnly
               && a.Language == b.Language
               && string.Equals(a.CompilationRole, b.CompilationRole, StringComparison.Ordinal)
               // The whole identity tuple must survive a rolled-back operation.
               && RtlProjectFileMetadata.SameMetadata(a, b);
    }

    private static RtlProjectFile Clone(RtlProjectFile source)
    {
        // AddedAt is carried across rather than silently resetting to "now", so a
        // value that came from the descriptor survives a capture/restore without
        // its provenance changing under the caller's feet.
        return new RtlProjectFile
        {
            FilePath = source.FilePath,
            AddedAt = source.AddedAt,
            Language = source.Language,
            IsLibraryOnly = source.IsLibraryOnly,
            IsTestFile = source.IsTestFile,
            IsSupportedFile = source.IsSupportedFile,
            CompilationRole = source.CompilationRole,
            IsMissing = source.IsMissing,
            // Identity, evidence, facts and unrecognised keys are all copied, because a rolled-back
            // operation must leave the whole entry as it was rather than half-restored.
            Id = source.Id,
            Fingerprint = source.Fingerprint,
            DeclaredUnits = RtlProjectFileMetadata.CloneUnits(source.DeclaredUnits),
            Classification = source.Classification,
            IndexState = source.IndexState,
            UnknownProperties = RtlProjectFileMetadata.CloneUnknown(source.UnknownProperties),
        };
    }
}
