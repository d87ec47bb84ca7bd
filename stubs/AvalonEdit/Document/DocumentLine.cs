// Stand-in for AvalonEdit's DocumentLine: one line of a TextDocument at the time it was read.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A text segment.</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

/// <summary>One line of a document: its number, start, length and line delimiter.</summary>
public sealed class DocumentLine : ISegment
{
    internal DocumentLine(int lineNumber, int offset, int length, int delimiterLength)
    {
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
        DelimiterLength = delimiterLength;
    }

    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
    public int EndOffset => Offset + Length;
    public int DelimiterLength { get; }
    public int TotalLength => Length + DelimiterLength;
}

/// <summary>A 1-based line and column.</summary>
public readonly record struct TextLocation(int Line, int Column);

/// <summary>Where an offset moves when text is inserted at it.</summary>
public enum AnchorMovementType
{
    Default,
    BeforeInsertion,
    AfterInsertion,
}
