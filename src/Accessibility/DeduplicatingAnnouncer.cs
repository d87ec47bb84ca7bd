namespace TalnoLor.Accessibility;

/// <summary>Passes announcements on, but never the same text twice in a row until <see cref="Reset"/>.</summary>
internal sealed class DeduplicatingAnnouncer : IAccessibilityAnnouncer
{
    private readonly IAccessibilityAnnouncer _inner;
    private string? _last;

    public DeduplicatingAnnouncer(IAccessibilityAnnouncer inner) => _inner = inner;

    public void Announce(string message, AnnouncementUrgency urgency = AnnouncementUrgency.Polite)
    {
        if (string.IsNullOrWhiteSpace(message) || string.Equals(message, _last, StringComparison.Ordinal))
            return;
        _last = message;
        _inner.Announce(message, urgency);
    }

    /// <summary>Forgets the last announcement, so the next one speaks even if it repeats.</summary>
    public void Reset() => _last = null;
}
