using TalnoLor.HdlEngine.Constants;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Types;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>
/// Classifies how an assignment source is sized into its destination: exact, zero or sign
/// extension, truncation, or suppressed because the source is a constant that fits or an explicit cast.
/// </summary>
internal static class HdlExpressionSizing
{
    /// <summary>
    /// An assignment source: its self-determined width and sign, constant value, whether it is an
    /// explicit cast, and whether an unsized literal operand (32 bits of headroom) sets its width.
    /// </summary>
    internal readonly record struct Source(HdlWidthInfo Width, HdlSignedness Signedness, HdlResolvedValue ConstantValue, bool IsCast,
        bool HasUnsizedOperand);

    /// <summary>The outcome for one source and destination.</summary>
    internal readonly record struct Conversion(HdlWidthConversionKind Kind, int ReportedSourceWidth, int DestinationWidth)
    {
        public bool ShouldReport => Kind is HdlWidthConversionKind.ZeroExtension or HdlWidthConversionKind.SignExtensionIntoUnsigned
            or HdlWidthConversionKind.Truncation or HdlWidthConversionKind.SignedTruncation;
    }

    public static Source FromResolved(HdlExpressionInfo info, ExpressionSyntax? expression)
    {
        var inner = expression;
        while (inner is ParenthesizedExpressionSyntax paren)
            inner = paren.Inner;
        return new Source(info.Width, info.Signedness, info.ConstantValue, inner is CastExpressionSyntax, HasUnsizedOperand(inner));
    }

    /// <summary>Whether an operand of the expression's arithmetic is an unsized literal (<c>1</c>, <c>'d3</c>).</summary>
    private static bool HasUnsizedOperand(ExpressionSyntax? expression) => expression switch
    {
        LiteralExpressionSyntax literal => literal.Token.Kind == TokenKind.IntegerLiteral
            || (literal.Token.Kind == TokenKind.BasedIntegerLiteral && literal.Token.Text.TrimStart().StartsWith('\'')),
        ParenthesizedExpressionSyntax paren => HasUnsizedOperand(paren.Inner),
        UnaryExpressionSyntax unary => HasUnsizedOperand(unary.Operand),
        BinaryExpressionSyntax binary => HasUnsizedOperand(binary.Left) || HasUnsizedOperand(binary.Right),
        ConditionalExpressionSyntax conditional => HasUnsizedOperand(conditional.TrueExpression) || HasUnsizedOperand(conditional.FalseExpression),
        _ => false,
    };

    public static Conversion ClassifyConversion(Source source, HdlWidthInfo destinationWidth, HdlSignedness destinationSignedness)
    {
        if (!source.Width.IsKnown || !destinationWidth.IsKnown)
            return new Conversion(HdlWidthConversionKind.Unknown, 0, 0);
        int from = source.Width.BitWidth;
        int to = destinationWidth.BitWidth;
        if (from == to)
            return new Conversion(HdlWidthConversionKind.Exact, from, to);
        if (source.IsCast)
            return new Conversion(HdlWidthConversionKind.SuppressedByCast, from, to);
        if (source.ConstantValue.IsKnown && FitsIn(source.ConstantValue.Value, to, destinationSignedness))
            return new Conversion(HdlWidthConversionKind.SuppressedByHeadroom, from, to);

        // The 32 bits an unsized literal brings are headroom, not data the destination loses.
        if (from > to && source.HasUnsizedOperand && from == HdlConstValue.IntegerWidth)
            return new Conversion(HdlWidthConversionKind.SuppressedByHeadroom, from, to);

        bool signed = source.Signedness == HdlSignedness.Signed;
        if (from < to)
        {
            if (!signed)
                return new Conversion(HdlWidthConversionKind.ZeroExtension, from, to);
            return destinationSignedness == HdlSignedness.Unsigned
                ? new Conversion(HdlWidthConversionKind.SignExtensionIntoUnsigned, from, to)
                : new Conversion(HdlWidthConversionKind.SignExtensionSilent, from, to);
        }
        return new Conversion(signed ? HdlWidthConversionKind.SignedTruncation : HdlWidthConversionKind.Truncation, from, to);
    }

    /// <summary>True when a constant value is representable in the destination width.</summary>
    private static bool FitsIn(long value, int bits, HdlSignedness signedness)
    {
        if (bits >= 64)
            return true;
        if (value >= 0)
            return signedness == HdlSignedness.Signed ? value < (1L << (bits - 1)) : value < (1L << bits);
        return value >= -(1L << (bits - 1));
    }
}
