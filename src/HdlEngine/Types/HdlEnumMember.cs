namespace TalnoLor.HdlEngine.Types;

/// <summary>One member of a canonical enum type, with its explicit value text when written.</summary>
internal sealed record HdlEnumMember(string Name, string? ValueText, int Line, int Column);
