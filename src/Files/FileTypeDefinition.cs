namespace TalnoLor.Files;

/// <summary>One catalogued file extension: its category, project role, language and dialog group.</summary>
internal sealed record FileTypeDefinition(
    string Extension,
    string Description,
    FileTypeCategory Category,
    RtlProjectFileRole ProjectRole,
    FileDialogGroup DialogGroup,
    FileContentKind ContentKind,
    RtlLanguage? Language = null)
{
    /// <summary>Whether the hex viewer may show a file of this type.</summary>
    public bool IsHexViewable => ContentKind == FileContentKind.Binary
        || Category is FileTypeCategory.FirmwareText or FileTypeCategory.MemoryInitialization;
}
