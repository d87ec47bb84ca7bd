namespace TalnoLor.Editor;

/// <summary>The indentation style detected in a document: its kind and, for spaces, the indent width.</summary>
internal readonly record struct IndentationInfo(IndentationKind Kind, int Width)
{
    /// <summary>Not enough indented text to tell.</summary>
    public static IndentationInfo Unknown => new(IndentationKind.Unknown, 0);

    /// <summary>The status bar text.</summary>
    public string DisplayName => Kind switch
    {
        IndentationKind.Tabs => "Tabs",
        IndentationKind.Spaces => Width > 0 ? $"Spaces: {Width}" : "Spaces",
        IndentationKind.Mixed => "Mixed indentation",
        _ => "Indentation: unknown"
    };
}
