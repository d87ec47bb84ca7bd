/*
 * Turns each announcement into a UI Automation notification raised from one element's automation
 * peer, with assertive urgency given priority processing.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace TalnoLor.Accessibility;

/// <summary>Raises announcements as UI Automation notifications on the peer of one element.</summary>
internal sealed class AutomationAnnouncer : IAccessibilityAnnouncer
{
    private readonly UIElement _element;

    public AutomationAnnouncer(UIElement element) => _element = element;

    public void Announce(string message, AnnouncementUrgency urgency = AnnouncementUrgency.Polite)
    {
        // Uses the element's existing peer and creates one otherwise; if neither gives a peer, the
        // announcement is dropped without error.
        AutomationPeer? peer = UIElementAutomationPeer.FromElement(_element)
            ?? UIElementAutomationPeer.CreatePeerForElement(_element);
        // Assertive maps to ImportantMostRecent and polite to MostRecent; every notification
        // carries the same activity id.
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.Other,
            urgency == AnnouncementUrgency.Assertive
                ? AutomationNotificationProcessing.ImportantMostRecent
                : AutomationNotificationProcessing.MostRecent,
            message,
            "TalnoLor.Announcement");
    }
}
