namespace TalnoLor.CodeActions;

/// <summary>
/// An analysis position carried back onto the document text, or the reason it cannot be:
/// usable only when <see cref="Refusal"/> is <see cref="CodeActionRefusal.None"/>.
/// </summary>
internal readonly record struct MappedPosition(int Line, int Column, CodeActionRefusal Refusal)
{
    public bool IsUsable => Refusal == CodeActionRefusal.None;

    public static MappedPosition Refused(CodeActionRefusal refusal) => new(0, 0, refusal);
}
