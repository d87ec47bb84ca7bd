namespace TalnoLor.HdlEngine.Ast;

/// <summary>The name of a design unit (primitive, checker, program) and where it is declared.</summary>
internal sealed record HdlDesignUnitName(string Name, int Line, int Column);
