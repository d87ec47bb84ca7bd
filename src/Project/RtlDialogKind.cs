namespace TalnoLor;

/// <summary>Kind of a message dialog, deciding its icon and buttons.</summary>
internal enum RtlDialogKind
{
    Information,
    Success,
    Warning,
    Error,
    Question,
    Confirmation,
    /// <summary>
    /// Kept separate from Confirmation so destructive confirmations can be told apart.
    /// </summary>
    DestructiveConfirmation
}
