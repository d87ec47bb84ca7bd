/*
 * The interface through which file operations ask the user what to do. It covers failed saves,
 * conflicts with changes on disk, unsaved content, paths for Save As and export, a summary after
 * Save All, and a warning when persistence at shutdown fails. Most methods return the user's
 * choice as an enum, a bool or a path.
 */
using System.Collections.Generic;

namespace TalnoLor.Files;

/// <summary>Asks the user how to proceed with file operations.</summary>
internal interface IUserDecisionService
{
    SaveFailureChoice AskSaveFailureAction(string displayName, SaveFailureInfo failure);
    ConflictChoice AskConflictResolution(string displayName, SaveFailureInfo conflict);
    void ReviewConflict(string displayName, string inMemoryText, string onDiskText, string filePath);
    bool ConfirmOverwriteExternalChange(string displayName);
    UnsavedChoice AskUnsavedChanges(string title, IReadOnlyList<string> displayNames);
    bool ConfirmDiscardAfterFailedSave(IReadOnlyList<string> stillDirtyDescriptions);
    string AskSaveAsPath(string displayName, string initialDirectory);
    string AskExportPath(string suggestedFileName, string filter, string initialDirectory);
    void ShowSaveAllSummary(SaveAllResult result);
    void WarnShutdownPersistenceFailed(string summary);
}
