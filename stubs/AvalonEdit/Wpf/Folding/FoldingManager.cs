// Stand-in for AvalonEdit's FoldingManager (no registry here serves AvalonEdit): the stand-in's editor
// shows every line, so the manager only ties itself to a document and keeps its list of sections.
using System.Collections.ObjectModel;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding;

/// <summary>The folds of one document.</summary>
public class FoldingManager
{
    private readonly List<FoldingSection> _foldings = new();

    public FoldingManager(TextDocument document) => Document = document;

    public TextDocument Document { get; }

    /// <summary>The sections, ordered by start offset.</summary>
    public IEnumerable<FoldingSection> AllFoldings => _foldings;

    public static FoldingManager Install(TextArea textArea) => new(textArea.Document!);

    public static void Uninstall(FoldingManager manager)
    {
    }

    /// <summary>
    /// Replaces the sections with <paramref name="newFoldings"/>: a section with the same start and end
    /// stays as it is (folded or not); the others are created, folded when <see cref="NewFolding.DefaultClosed"/>.
    /// </summary>
    public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
    {
        var kept = _foldings.ToDictionary(section => (section.StartOffset, section.EndOffset));
        var next = new List<FoldingSection>();
        foreach (var folding in newFoldings)
        {
            if (firstErrorOffset >= 0 && folding.StartOffset >= firstErrorOffset) continue;
            if (!kept.Remove((folding.StartOffset, folding.EndOffset), out var section))
                section = new FoldingSection(folding.StartOffset, folding.EndOffset) { IsFolded = folding.DefaultClosed };
            section.Title = folding.Name;
            next.Add(section);
        }
        next.Sort(static (left, right) => left.StartOffset.CompareTo(right.StartOffset));
        _foldings.Clear();
        _foldings.AddRange(next);
    }

    /// <summary>The sections that contain <paramref name="offset"/>, outermost first.</summary>
    public ReadOnlyCollection<FoldingSection> GetFoldingsContaining(int offset) =>
        _foldings.Where(section => section.StartOffset <= offset && offset <= section.EndOffset).ToList().AsReadOnly();
}
