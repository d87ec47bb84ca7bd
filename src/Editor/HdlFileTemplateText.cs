namespace TalnoLor.Editor
{
    /// <summary>A built starter template: its text and where the editable default name sits in it (offset -1 when absent).</summary>
    internal readonly record struct HdlFileTemplateText(string Text, int NameOffset, int NameLength);
}
