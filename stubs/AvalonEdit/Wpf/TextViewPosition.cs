// Stand-in for AvalonEdit's TextViewPosition (no registry here serves AvalonEdit): a line and column in the view.
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit;

/// <summary>A position in the text view: 1-based line and column.</summary>
public struct TextViewPosition
{
    public TextViewPosition(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public TextViewPosition(TextLocation location) : this(location.Line, location.Column) { }

    public int Line { get; set; }

    public int Column { get; set; }

    public TextLocation Location
    {
        get => new(Line, Column);
        set
        {
            Line = value.Line;
            Column = value.Column;
        }
    }
}
