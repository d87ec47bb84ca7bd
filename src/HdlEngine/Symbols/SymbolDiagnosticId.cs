/*
 * String identifiers for the diagnostics the symbol layer reports, such as duplicate symbols,
 * modules and packages, illegal class qualifiers and inheritance cycles, numbered HDLS0001 through
 * HDLS0007.
 */
namespace TalnoLor.HdlEngine.Symbols;

internal static class SymbolDiagnosticId
{
    public const string DuplicateSymbol = "HDLS0001";
    public const string DuplicateModule = "HDLS0002";
    public const string IllegalQualifierCombination = "HDLS0003";
    public const string IllegalConstructorQualifier = "HDLS0004";
    public const string ClassInheritanceCycle = "HDLS0005";
    public const string PortRedeclaredAfterCompleteDeclaration = "HDLS0006";
    public const string DuplicatePackage = "HDLS0007";
}
