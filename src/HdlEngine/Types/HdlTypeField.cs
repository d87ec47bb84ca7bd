namespace TalnoLor.HdlEngine.Types;

/// <summary>One field of a canonical struct or union type.</summary>
internal sealed record HdlTypeField(string Name, HdlCanonicalType Type, int Line, int Column);
