namespace TalnoLor.Files;

/// <summary>Whether a proposed file or folder name can be used, and if not, why in words.</summary>
internal sealed record FileNameValidationResult(NameRejection Rejection, string Message)
{
    public bool IsValid => Rejection == NameRejection.None;
}
