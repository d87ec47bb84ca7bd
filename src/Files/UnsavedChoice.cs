using System.Windows;

namespace TalnoLor.Files;

/// <summary>
/// The user's choice when closing an application window with unsaved content.
/// </summary>
internal enum UnsavedChoice
{
    Save,
    Discard,
    /// <summary>
    /// Cancel makes no choice, so nothing is saved or discarded.
    /// </summary>
    Cancel
}
