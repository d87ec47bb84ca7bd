namespace TalnoLor.Files;

internal enum DirtyDeleteDecision
{
    /// <summary>Save the active tab first, then delete only after that save succeeds.</summary>
    SaveAndDelete,

    /// <summary>Abandon unsaved content and delete the file itself.</summary>
    DeleteWithoutSaving,

    /// <summary>
    /// Cancel leaves both the file and its unsaved content untouched.
    /// </summary>
    Cancel
}
