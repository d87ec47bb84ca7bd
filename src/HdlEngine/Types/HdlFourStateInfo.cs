namespace TalnoLor.HdlEngine.Types;

/// <summary>Whether a built-in integral type holds four-state (0/1/X/Z) or two-state values (IEEE 1800 6.11).</summary>
internal static class HdlFourStateInfo
{
    public static HdlFourState ForBuiltIn(string keyword) => keyword switch
    {
        "logic" or "reg" or "integer" or "time" or "wire" => HdlFourState.FourState,
        "bit" or "byte" or "shortint" or "int" or "longint" => HdlFourState.TwoState,
        _ => HdlFourState.NotApplicable,
    };
}
