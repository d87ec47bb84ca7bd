using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor;

/// <summary>A port of an elaborated instance with its width and signedness under the instance's parameter values.</summary>
internal sealed record RtlProjectElaboratedPort(string Name, string Direction, long? Width, HdlSignedness Signedness);
