namespace TalnoLor.Accessibility;

/// <summary>
/// How urgently a screen reader should speak an announcement.
/// </summary>
internal enum AnnouncementUrgency
{
    /// <summary>
    /// Polite is the default urgency when a caller of Announce passes none.
    /// </summary>
    Polite,
    Assertive
}
