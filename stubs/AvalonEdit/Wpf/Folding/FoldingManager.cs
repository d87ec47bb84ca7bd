// Stand-in for AvalonEdit's FoldingManager (no registry here serves AvalonEdit): the stand-in's editor
// shows every line, so the manager only ties itself to a document.
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding;

/// <summary>The folds of one document.</summary>
public class FoldingManager
{
    public FoldingManager(TextDocument document) => Document = document;

    public TextDocument Document { get; }

    public static FoldingManager Install(TextArea textArea) => new(textArea.Document!);

    public static void Uninstall(FoldingManager manager)
    {
    }
}
