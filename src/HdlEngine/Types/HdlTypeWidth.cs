namespace TalnoLor.HdlEngine.Types;

/// <summary>The width of a canonical type: a known bit count, a symbolic (parameter-dependent) text, or why there is none.</summary>
internal sealed record HdlTypeWidth(HdlWidthKind Kind, int BitWidth, string? Text)
{
    public static readonly HdlTypeWidth NotApplicable = new(HdlWidthKind.NotApplicable, 0, null);
    public static readonly HdlTypeWidth Unresolved = new(HdlWidthKind.Unresolved, 0, null);
    public static readonly HdlTypeWidth Invalid = new(HdlWidthKind.Invalid, 0, null);

    public static HdlTypeWidth Known(int bits) => new(HdlWidthKind.Known, bits, null);

    public static HdlTypeWidth Symbolic(string text) => new(HdlWidthKind.Symbolic, 0, text);

    public bool IsKnown => Kind == HdlWidthKind.Known;

    /// <summary>The width's part of a canonical type's structural identity.</summary>
    public string StructuralToken => Kind switch
    {
        HdlWidthKind.Known => "w" + BitWidth,
        HdlWidthKind.Symbolic or HdlWidthKind.ParameterDependent => "ws:" + Text,
        _ => "w-" + Kind,
    };
}
