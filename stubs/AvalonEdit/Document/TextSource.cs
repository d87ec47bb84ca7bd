// Stand-in for AvalonEdit's text sources and versions: a snapshot's text, and the change list
// between two versions of one document that carries an offset forward.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>Read-only text.</summary>
public interface ITextSource
{
    string Text { get; }
}

/// <summary>A version of a document's text.</summary>
public interface ITextSourceVersion
{
    bool BelongsToSameDocumentAs(ITextSourceVersion other);
    int MoveOffsetTo(ITextSourceVersion other, int oldOffset, AnchorMovementType movement);
}

internal sealed class StringTextSource(string text, ITextSourceVersion version) : ITextSource
{
    public string Text { get; } = text;
    public ITextSourceVersion Version { get; } = version;
}

internal readonly record struct TextChange(int Offset, int RemovalLength, int InsertionLength);

/// <summary>Where a change of the document happened.</summary>
public sealed class DocumentChangeEventArgs(int offset, int removalLength, int insertionLength) : EventArgs
{
    public int Offset { get; } = offset;
    public int RemovalLength { get; } = removalLength;
    public int InsertionLength { get; } = insertionLength;
}

internal sealed class TextSourceVersion(object owner, int index) : ITextSourceVersion
{
    private TextChange _change;
    private TextSourceVersion? _next;

    internal TextSourceVersion Append(TextChange change)
    {
        _change = change;
        _next = new TextSourceVersion(owner, index + 1);
        return _next;
    }

    public bool BelongsToSameDocumentAs(ITextSourceVersion other) =>
        other is TextSourceVersion v && ReferenceEquals(v.Owner, owner);

    private object Owner => owner;

    public int MoveOffsetTo(ITextSourceVersion other, int oldOffset, AnchorMovementType movement)
    {
        if (other is not TextSourceVersion target || !BelongsToSameDocumentAs(other) || target.Index < index)
            throw new ArgumentException("The version is not a later version of the same document.", nameof(other));
        int offset = oldOffset;
        for (TextSourceVersion v = this; v.Index < target.Index; v = v._next!)
        {
            TextChange c = v._change;
            if (offset < c.Offset) continue;
            if (offset == c.Offset && c.RemovalLength == 0)
            {
                if (movement == AnchorMovementType.AfterInsertion) offset += c.InsertionLength;
                continue;
            }
            offset = offset >= c.Offset + c.RemovalLength
                ? offset - c.RemovalLength + c.InsertionLength
                : c.Offset + (movement == AnchorMovementType.AfterInsertion ? c.InsertionLength : 0);
        }
        return offset;
    }

    private int Index => index;
}
