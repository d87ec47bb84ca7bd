namespace TalnoLor.Accessibility;

/// <summary>
/// Sends announcements to assistive technology.
/// </summary>
internal interface IAccessibilityAnnouncer
{
    /// <summary>
    /// A caller that omits urgency gets Polite, the first member of AnnouncementUrgency.
    /// </summary>
    void Announce(string message, AnnouncementUrgency urgency = AnnouncementUrgency.Polite);
}
