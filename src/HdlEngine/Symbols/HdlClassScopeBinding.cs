using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>A class declaration bound to its scope and symbol, kept to wire inheritance after all classes are declared.</summary>
internal sealed record HdlClassScopeBinding(ClassDeclarationSyntax Declaration, HdlScope Scope, HdlSymbol Symbol, string ContainerName);
