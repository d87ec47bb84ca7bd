namespace TalnoLor.Project;

/// <summary>How a stored project path resolved: its kind, the absolute path when usable, the stored text and why it is not usable.</summary>
internal sealed record ProjectPathResolution(ProjectPathKind Kind, string? Absolute, string Stored, string? Reason)
{
    /// <summary>True when the path resolved to a location that may be used.</summary>
    public bool IsUsable => Kind is ProjectPathKind.ProjectRelative or ProjectPathKind.ExternalAbsolute or ProjectPathKind.ExternalRelative
        && !string.IsNullOrEmpty(Absolute);
}
