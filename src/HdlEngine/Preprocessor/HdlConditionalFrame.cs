/*
 * Holds mutable flags, a line number and a file path as plain public fields; the path defaults to
 * an empty string.
 */
namespace TalnoLor.HdlEngine.Preprocessor;

internal sealed class HdlConditionalFrame
{
    public bool ParentActive;
    public bool CurrentBranchActive;
    public bool AnyBranchTakenSoFar;
    public bool SeenElse;
    public int DirectiveLine;
    public string OriginalFilePath = "";
}
