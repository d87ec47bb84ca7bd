namespace TalnoLor.HdlEngine.Symbols;

/// <summary>
/// One declaration that contributes to a non-ANSI port: the header entry, the direction
/// declaration or the net/variable type declaration (<see cref="Role"/>), and where it stands.
/// </summary>
internal readonly record struct HdlPortDeclarationContribution(string Role, int Line, int Column);
