// Stand-in for AvalonEdit's ICompletionData (no registry here serves AvalonEdit): one entry of the completion list.
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

/// <summary>An entry of the completion list.</summary>
public interface ICompletionData
{
    /// <summary>The text the list is matched and sorted by.</summary>
    string Text { get; }

    /// <summary>What the list shows for the entry.</summary>
    object Content { get; }

    /// <summary>The tooltip of the entry.</summary>
    object? Description { get; }

    double Priority { get; }

    /// <summary>Replaces <paramref name="completionSegment"/> with the entry.</summary>
    void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
}
