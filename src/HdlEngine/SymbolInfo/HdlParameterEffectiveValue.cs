/*
 * Immutable record pairing an instance path with a parameter override binding.
 */
namespace TalnoLor.HdlEngine.SymbolInfo;

internal sealed record HdlParameterEffectiveValue(
    string InstancePath,
    HdlParameterOverrideInfo Binding);
