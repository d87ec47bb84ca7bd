namespace TalnoLor.Editor;

/// <summary>One TODO or FIXME found in a comment: the tag, the note after it, its line and the offset of the tag.</summary>
internal sealed record HdlCommentTag(string Tag, string Text, int Line, int Column, int StartOffset);
