namespace TalnoLor;

/// <summary>The built-in documents the application can show.</summary>
internal enum AppDocumentKind
{
    /// <summary>
    /// Members take implicit values in declaration order, so reordering changes their numbers.
    /// </summary>
    License,
    Shortcuts,
    GettingStarted,
}
