/*
 * Evaluates constant Verilog operators on four-state values held as three bit planes (value, X,
 * Z), extending operands to a common width through Planes.Of before building a new HdlConstValue.
 * Unary and Binary dispatch by operator to arithmetic, shift, bitwise, reduction and comparison
 * paths, while Concatenate, Replicate, SizeCast, SignCast and MergeConditional serve expression
 * forms that are not plain operators. One-bit logical results go through Bit, which maps Truth3 to
 * 1, 0 or X. On the paths that check it, a width above the limits' MaxValueBits yields an
 * AnalysisLimitExceeded failure instead of a value.
 */
using System.Collections.Generic;
using System.Numerics;

namespace TalnoLor.HdlEngine.Constants;

/// <summary>
/// Verilog/SystemVerilog four-state operator semantics over <see cref="HdlConstValue"/>:
/// operand sizing and sign extension, X propagation, and the result width and signedness
/// of every operator (IEEE 1364 5.1, IEEE 1800 11.4 and 11.6).
/// </summary>
internal static class HdlConstOperatorSemantics
{
    /// <summary>
    /// Width used for any operand that reports no positive width.
    /// </summary>
    private const int UnsizedWidth = HdlConstValue.IntegerWidth;

    public static HdlConstResult Unary(HdlConstUnaryOp op, HdlConstValue operand, HdlConstEvalLimits limits)
    {
        int w = WidthOf(operand);
        switch (op)
        {
            case HdlConstUnaryOp.Plus:
                return HdlConstResult.Ok(operand);
            case HdlConstUnaryOp.Minus:
                // Negating a value with any X or Z bit makes every result bit X, at the operand's
                // width and signedness.
                if (operand.HasUnknownBits)
                    return HdlConstResult.Ok(HdlConstValue.AllUnknown(w, operand.IsSigned));
                // The negated number is passed with the operand's own width, signedness and
                // sizing; reducing it to that width is left to FromBigInteger.
                return HdlConstResult.Ok(HdlConstValue.FromBigInteger(-operand.Value, w, operand.IsSigned, operand.IsExplicitlySized));
            case HdlConstUnaryOp.LogicalNot:
                // Gives 1 for a known-false operand, 0 for a known-true one and X otherwise.
                return Bit(Not(TruthinessOf(operand)));
            case HdlConstUnaryOp.BitwiseNot:
            {
                // Known bits are inverted and every X or Z bit becomes X, so Z never survives;
                // e.g. 4'b10z1 gives 01x0.
                var a = Planes.Of(operand, w, operand.IsSigned);
                BigInteger mask = Mask(w);
                BigInteger unknown = a.X | a.Z;
                return HdlConstResult.Ok(HdlConstValue.FourState(~a.V & ~unknown & mask, unknown, 0, w, operand.IsSigned,
                    operand.IsExplicitlySized));
            }
            default:
                // Every remaining unary operator is treated as a reduction and yields one bit.
                return Bit(Reduce(op, Planes.Of(operand, w, operand.IsSigned), w));
        }
    }

    public static HdlConstResult Binary(HdlConstBinaryOp op, HdlConstValue left, HdlConstValue right, HdlConstEvalLimits limits)
    {
        // Operands share the wider width; the result is signed only when both are and explicitly
        // sized when either is, e.g. a 4-bit signed and an 8-bit unsigned operand give w = 8,
        // unsigned.
        int wl = WidthOf(left), wr = WidthOf(right);
        int w = System.Math.Max(wl, wr);
        bool signed = left.IsSigned && right.IsSigned;
        bool sized = left.IsExplicitlySized || right.IsExplicitlySized;
        // The cap is checked once here, before any operator runs.
        if (w > limits.MaxValueBits)
            return TooWide(w, limits);

        switch (op)
        {
            case HdlConstBinaryOp.Add:
            case HdlConstBinaryOp.Subtract:
            case HdlConstBinaryOp.Multiply:
            case HdlConstBinaryOp.Divide:
            case HdlConstBinaryOp.Modulus:
            {
                // Any X or Z bit in either operand makes the whole arithmetic result X.
                if (left.HasUnknownBits || right.HasUnknownBits)
                    return HdlConstResult.Ok(HdlConstValue.AllUnknown(w, signed));
                // Operands are read as numbers at width w, signed only when the expression is
                // signed, so 4'sb1111 beside an unsigned operand counts as 15, not -1.
                BigInteger a = Numeric(left, w, signed), b = Numeric(right, w, signed);
                // A zero divisor fails instead of producing X.
                if (op == HdlConstBinaryOp.Divide && b.IsZero)
                    return HdlConstResult.Fail(HdlConstFailureReason.DivideByZero, "division by zero");
                if (op == HdlConstBinaryOp.Modulus && b.IsZero)
                    return HdlConstResult.Fail(HdlConstFailureReason.ModulusByZero, "modulus by zero");
                // BigInteger.Divide truncates toward zero and Remainder takes the dividend's sign,
                // e.g. -7 / 2 = -3 and -7 % 2 = -1.
                BigInteger r = op switch
                {
                    HdlConstBinaryOp.Add => a + b,
                    HdlConstBinaryOp.Subtract => a - b,
                    HdlConstBinaryOp.Multiply => a * b,
                    HdlConstBinaryOp.Divide => BigInteger.Divide(a, b),
                    _ => BigInteger.Remainder(a, b),
                };
                // The raw result, which may be negative or wider than w, goes to FromBigInteger at
                // width w.
                return HdlConstResult.Ok(HdlConstValue.FromBigInteger(r, w, signed, sized));
            }
            case HdlConstBinaryOp.Power:
                // Power keeps the left operand's width, not the common one.
                return Power(left, right, wl, left.IsSigned && right.IsSigned);
            case HdlConstBinaryOp.ShiftLeft:
            case HdlConstBinaryOp.ArithShiftLeft:
            case HdlConstBinaryOp.ShiftRight:
            case HdlConstBinaryOp.ArithShiftRight:
                // Shifts also take the left operand's width; the amount does not widen the result.
                return Shift(op, left, right, wl, limits);
            case HdlConstBinaryOp.BitwiseAnd:
            case HdlConstBinaryOp.BitwiseOr:
            case HdlConstBinaryOp.BitwiseXor:
            case HdlConstBinaryOp.BitwiseXnor:
                // Both operands are extended to the common width, sign-extended only when the
                // expression is signed.
                return Bitwise(op, Planes.Of(left, w, signed), Planes.Of(right, w, signed), w, signed, sized);
            case HdlConstBinaryOp.LogicalAnd:
                return Bit(And(TruthinessOf(left), TruthinessOf(right)));
            case HdlConstBinaryOp.LogicalOr:
                // Logical or is built as not(and(not a, not b)), so a known-true side wins even
                // when the other side is X.
                return Bit(Not(And(Not(TruthinessOf(left)), Not(TruthinessOf(right)))));
            case HdlConstBinaryOp.Less:
            case HdlConstBinaryOp.LessEqual:
            case HdlConstBinaryOp.Greater:
            case HdlConstBinaryOp.GreaterEqual:
            {
                // Any X or Z bit in either operand makes a relational result X.
                if (left.HasUnknownBits || right.HasUnknownBits)
                    return Bit(Truth3.Unknown);
                BigInteger a = Numeric(left, w, signed), b = Numeric(right, w, signed);
                bool r = op switch
                {
                    HdlConstBinaryOp.Less => a < b,
                    HdlConstBinaryOp.LessEqual => a <= b,
                    HdlConstBinaryOp.Greater => a > b,
                    _ => a >= b,
                };
                return Bit(r ? Truth3.True : Truth3.False);
            }
            case HdlConstBinaryOp.Equal:
                return Bit(LogicalEquality(Planes.Of(left, w, signed), Planes.Of(right, w, signed), wildcard: false));
            case HdlConstBinaryOp.NotEqual:
                return Bit(Not(LogicalEquality(Planes.Of(left, w, signed), Planes.Of(right, w, signed), wildcard: false)));
            case HdlConstBinaryOp.WildcardEqual:
                return Bit(LogicalEquality(Planes.Of(left, w, signed), Planes.Of(right, w, signed), wildcard: true));
            case HdlConstBinaryOp.WildcardNotEqual:
                return Bit(Not(LogicalEquality(Planes.Of(left, w, signed), Planes.Of(right, w, signed), wildcard: true)));
            case HdlConstBinaryOp.CaseEqual:
            case HdlConstBinaryOp.CaseNotEqual:
            {
                var a = Planes.Of(left, w, signed);
                var b = Planes.Of(right, w, signed);
                // Case equality compares all three planes exactly, so X matches X and Z matches Z
                // but X never matches Z, and the result is always a known bit.
                bool same = a.V == b.V && a.X == b.X && a.Z == b.Z;
                // Comparing same with the operator choice makes case inequality the inverse of
                // case equality.
                return Bit(same == (op == HdlConstBinaryOp.CaseEqual) ? Truth3.True : Truth3.False);
            }
            default:
                // Any other binary operator is reported as unsupported.
                return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct, op.ToString());
        }
    }

    /// <summary>Concatenation: the items' bits, the first item on top; the result is unsigned.</summary>
    public static HdlConstResult Concatenate(IReadOnlyList<HdlConstValue> items, HdlConstEvalContext context)
    {
        // Items are packed from the top: each shift makes room for the next item below the earlier
        // ones, so {4'b1010, 2'b01} gives 101001 over 6 bits.
        BigInteger v = 0, x = 0, z = 0;
        int total = 0;
        foreach (var item in items)
        {
            int w = WidthOf(item);
            total += w;
            // The running width is checked after each item, before packing it.
            if (total > context.Limits.MaxValueBits)
                return TooWide(total, context.Limits);
            // Reading an item at its own width without sign extension only masks it to that width.
            var p = Planes.Of(item, w, false);
            v = (v << w) | p.V;
            x = (x << w) | p.X;
            z = (z << w) | p.Z;
        }
        // Since every item adds at least one bit, only an empty item list reaches this failure.
        if (total == 0)
            return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, "empty concatenation");
        return HdlConstResult.Ok(HdlConstValue.FourState(v, x, z, total, signed: false));
    }

    /// <summary>Replication <c>{count{body}}</c>; the count must be a fully known non-negative constant.</summary>
    public static HdlConstResult Replicate(HdlConstValue count, HdlConstValue body, HdlConstEvalContext context)
    {
        // The count must be free of X and Z and fit in a 64-bit integer.
        if (count.HasUnknownBits || !count.TryToInt64(out long n))
            return HdlConstResult.Fail(HdlConstFailureReason.InvalidReplication, "replication count is not a fully known constant");
        // A zero count fails as well as a negative one.
        if (n <= 0)
            return HdlConstResult.Fail(HdlConstFailureReason.InvalidReplication, $"replication count {n} is not positive");
        int w = WidthOf(body);
        // The total width is checked before the array is allocated, e.g. {100000{8'hFF}} needs
        // 800000 bits, over the default cap of 65536.
        if (n * w > context.Limits.MaxValueBits)
            return TooWide(n * w, context.Limits);
        // The array holds n references to the same body, and Concatenate does the packing and its
        // own width check.
        var items = new HdlConstValue[n];
        for (long i = 0; i < n; i++) items[i] = body;
        return Concatenate(items, context);
    }

    /// <summary>A size cast <c>N'(value)</c>: extends (by the value's signedness) or truncates to N bits.</summary>
    public static HdlConstResult SizeCast(HdlConstValue size, HdlConstValue value, HdlConstEvalLimits limits)
    {
        // An unknown size fails with a different reason than an unknown replication count.
        if (size.HasUnknownBits || !size.TryToInt64(out long n))
            return HdlConstResult.Fail(HdlConstFailureReason.UnknownBitsWhereFullyKnownRequired, "cast size is not a fully known constant");
        if (n <= 0)
            return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, $"cast size {n} is not positive");
        if (n > limits.MaxValueBits)
            return TooWide(n, limits);
        int w = (int)n;
        // An all-unknown value becomes all X at the new width.
        if (value.IsAllUnknown)
            return HdlConstResult.Ok(HdlConstValue.AllUnknown(w, value.IsSigned));
        // Planes.Of extends by the value's signedness or masks it down, e.g. 8'(4'sb1100) gives
        // 11111100 and 2'(8'hF3) gives 11.
        var p = Planes.Of(value, w, value.IsSigned);
        return HdlConstResult.Ok(HdlConstValue.FourState(p.V, p.X, p.Z, w, value.IsSigned));
    }

    /// <summary><c>signed'(v)</c> / <c>unsigned'(v)</c>: the same bits read with the other signedness.</summary>
    public static HdlConstResult SignCast(HdlConstValue value, bool signed)
    {
        if (value.IsAllUnknown)
            return HdlConstResult.Ok(HdlConstValue.AllUnknown(value.Width, signed));
        // The bits and sizing stay as they are; a value with no width is read at the 32-bit
        // fallback.
        return HdlConstResult.Ok(HdlConstValue.FourState(value.Value, value.XMask, value.ZMask, WidthOf(value), signed,
            value.IsExplicitlySized));
    }

    /// <summary>Truth of a condition: true when some bit is a known 1, false when every bit is a known 0.</summary>
    public static Truth3 TruthinessOf(HdlConstValue value)
    {
        // Any 1 in the value plane makes the condition true even beside X bits, e.g. 4'b1x00 is
        // true.
        if (!value.Value.IsZero)
            return Truth3.True;
        // A zero value plane is false only when no bit is X or Z.
        return value.HasUnknownBits ? Truth3.Unknown : Truth3.False;
    }

    /// <summary>
    /// The result of <c>c ? a : b</c> with an unknown <c>c</c>: bits on which both arms agree
    /// keep their value, the others are X (IEEE 1364 5.1.13).
    /// </summary>
    public static HdlConstResult MergeConditional(HdlConstValue whenTrue, HdlConstValue whenFalse)
    {
        // The result takes the wider arm's width and is signed only when both arms are.
        int w = System.Math.Max(WidthOf(whenTrue), WidthOf(whenFalse));
        bool signed = whenTrue.IsSigned && whenFalse.IsSigned;
        // An all-unknown arm makes the whole result X.
        if (whenTrue.IsAllUnknown || whenFalse.IsAllUnknown)
            return HdlConstResult.Ok(HdlConstValue.AllUnknown(w, signed));
        var a = Planes.Of(whenTrue, w, signed);
        var b = Planes.Of(whenFalse, w, signed);
        // differ marks bits where the arms disagree in any plane or either arm has an X; those
        // bits become X.
        BigInteger differ = (a.V ^ b.V) | (a.X ^ b.X) | (a.Z ^ b.Z) | a.X | b.X;
        // A Z bit survives only where both arms hold Z.
        BigInteger keepZ = a.Z & b.Z & ~differ;
        // E.g. arms 4'b1100 and 4'b1010 differ in the middle two bits, giving 1xx0.
        return HdlConstResult.Ok(HdlConstValue.FourState(a.V & ~differ, differ, keepZ, w, signed));
    }

    // --- operators with their own sizing ---

    private static HdlConstResult Power(HdlConstValue left, HdlConstValue right, int w, bool signed)
    {
        // Any unknown bit in either operand makes the power X at the left width.
        if (left.HasUnknownBits || right.HasUnknownBits)
            return HdlConstResult.Ok(HdlConstValue.AllUnknown(w, signed));
        // The base is read at the left width, signed only when both operands are signed.
        BigInteger b = Numeric(left, w, left.IsSigned && signed);
        // A signed exponent takes its signed number; an unsigned one takes its raw value plane, so
        // it is never negative.
        right.TryToBigInteger(out BigInteger e);
        if (!right.IsSigned) e = right.Value;
        // A negative exponent gives X for base 0, 1 for base 1, 1 or -1 by parity for base -1, and
        // 0 for any other base, e.g. 2 ** -1 = 0 and (-1) ** -3 = -1.
        if (e.Sign < 0)
        {
            if (b.IsZero)
                return HdlConstResult.Ok(HdlConstValue.AllUnknown(w, signed));
            BigInteger r = b.IsOne ? 1 : b == BigInteger.MinusOne ? (e.IsEven ? 1 : -1) : 0;
            return HdlConstResult.Ok(HdlConstValue.FromBigInteger(r, w, signed, left.IsExplicitlySized));
        }
        BigInteger modulus = BigInteger.One << w;
        // Reducing modulo 2^w keeps only the low w bits, so a large exponent does not build a huge
        // number, e.g. 4'd3 ** 3 = 27 mod 16 = 11.
        BigInteger result = BigInteger.ModPow(b, e, modulus);
        return HdlConstResult.Ok(HdlConstValue.FromBigInteger(result, w, signed, left.IsExplicitlySized));
    }

    private static HdlConstResult Shift(HdlConstBinaryOp op, HdlConstValue left, HdlConstValue right, int w, HdlConstEvalLimits limits)
    {
        // An unknown amount or an all-unknown left operand makes every result bit X.
        if (right.HasUnknownBits || left.IsAllUnknown)
            return HdlConstResult.Ok(HdlConstValue.AllUnknown(w, left.IsSigned));
        // The shift amount is always read as unsigned.
        BigInteger amountBig = right.Value;
        // Amounts at or beyond w are clamped to w, which shifts every bit out and keeps the int
        // cast in range, e.g. an 8-bit value << 100 gives 0.
        int amount = amountBig >= w ? w : (int)amountBig;
        var p = Planes.Of(left, w, left.IsSigned);
        BigInteger mask = Mask(w);
        BigInteger v, x, z;
        if (op is HdlConstBinaryOp.ShiftLeft or HdlConstBinaryOp.ArithShiftLeft)
        {
            // Left shifts drop bits above w and bring in zeros, so logical and arithmetic left
            // shifts agree.
            v = (p.V << amount) & mask;
            x = (p.X << amount) & mask;
            z = (p.Z << amount) & mask;
        }
        else
        {
            v = p.V >> amount;
            x = p.X >> amount;
            z = p.Z >> amount;
            // An arithmetic right shift of a signed value copies the top bit's state into the
            // vacated top bits, e.g. 8'sb10000000 >>> 2 gives 11100000; on an unsigned value it
            // works like >>.
            if (op == HdlConstBinaryOp.ArithShiftRight && left.IsSigned && amount > 0)
            {
                // fill covers the top amount bits; when amount equals w, Mask(0) is 0 and fill is
                // the whole mask.
                BigInteger fill = mask & ~(Mask(w - amount));
                int top = w - 1;
                if (!(p.X >> top & 1).IsZero) x |= fill;
                else if (!(p.Z >> top & 1).IsZero) z |= fill;
                else if (!(p.V >> top & 1).IsZero) v |= fill;
            }
        }
        return HdlConstResult.Ok(HdlConstValue.FourState(v, x, z, w, left.IsSigned, left.IsExplicitlySized));
    }

    private static HdlConstResult Bitwise(HdlConstBinaryOp op, Planes a, Planes b, int w, bool signed, bool sized)
    {
        BigInteger mask = Mask(w);
        // ua and ub mark each operand's X or Z bits.
        BigInteger ua = a.X | a.Z, ub = b.X | b.Z;
        BigInteger ones, zeros;
        switch (op)
        {
            case HdlConstBinaryOp.BitwiseAnd:
                // AND is 1 where both bits are known 1 and 0 where either side is a known 0, so 0
                // & x gives 0.
                ones = a.V & b.V;
                zeros = (~a.V & ~ua & mask) | (~b.V & ~ub & mask);
                break;
            case HdlConstBinaryOp.BitwiseOr:
                // OR is 1 where either bit is 1, so 1 | x gives 1, and 0 only where both are known
                // 0.
                ones = a.V | b.V;
                zeros = (~a.V & ~ua) & (~b.V & ~ub) & mask;
                break;
            default:
            {
                // XOR and XNOR are known only where both input bits are known.
                BigInteger known = ~(ua | ub) & mask;
                BigInteger xor = (a.V ^ b.V) & known;
                ones = op == HdlConstBinaryOp.BitwiseXor ? xor : ~xor & known;
                zeros = known & ~ones;
                break;
            }
        }
        // Bits that are neither known 1 nor known 0 become X, and the Z plane is always empty,
        // e.g. 4'b1x0z & 4'b1111 gives 1x0x.
        BigInteger unknown = mask & ~(ones | zeros);
        return HdlConstResult.Ok(HdlConstValue.FourState(ones & mask, unknown, 0, w, signed, sized));
    }

    private static Truth3 Reduce(HdlConstUnaryOp op, Planes p, int w)
    {
        BigInteger mask = Mask(w);
        BigInteger unknown = p.X | p.Z;
        BigInteger knownOnes = p.V;
        BigInteger knownZeros = ~p.V & ~unknown & mask;
        Truth3 r;
        switch (op)
        {
            case HdlConstUnaryOp.ReductionAnd:
            case HdlConstUnaryOp.ReductionNand:
                // AND reduction is 0 on any known 0, otherwise X on any unknown bit, otherwise 1;
                // NAND inverts it.
                r = !knownZeros.IsZero ? Truth3.False : !unknown.IsZero ? Truth3.Unknown : Truth3.True;
                return op == HdlConstUnaryOp.ReductionAnd ? r : Not(r);
            case HdlConstUnaryOp.ReductionOr:
            case HdlConstUnaryOp.ReductionNor:
                // OR reduction is 1 on any known 1, otherwise X on any unknown bit, otherwise 0;
                // NOR inverts it.
                r = !knownOnes.IsZero ? Truth3.True : !unknown.IsZero ? Truth3.Unknown : Truth3.False;
                return op == HdlConstUnaryOp.ReductionOr ? r : Not(r);
            default:
                // XOR and XNOR reduction need every bit known and then use the parity of the ones,
                // e.g. ^4'b1011 gives 1.
                if (!unknown.IsZero)
                    return Truth3.Unknown;
                bool odd = PopCount(knownOnes) % 2 == 1;
                r = odd ? Truth3.True : Truth3.False;
                return op == HdlConstUnaryOp.ReductionXor ? r : Not(r);
        }
    }

    private static Truth3 LogicalEquality(Planes a, Planes b, bool wildcard)
    {
        BigInteger ua = a.X | a.Z, ub = b.X | b.Z;
        // For wildcard equality, X or Z bits in the right operand are don't-care positions.
        BigInteger care = wildcard ? ~ub : ~BigInteger.Zero;
        BigInteger bothKnown = ~ua & ~ub & care;
        // A differing bit that is known on both sides decides false even when other bits are
        // unknown, e.g. 4'b1x10 == 4'b0110 is false.
        if (!((a.V ^ b.V) & bothKnown).IsZero)
            return Truth3.False;
        // Otherwise == is X when either side has an unknown bit, while ==? is X only where the
        // left is unknown at a cared-for bit; e.g. 4'b1010 ==? 4'b1x1x is true.
        BigInteger ambiguous = wildcard ? ua & ~ub : ua | ub;
        return ambiguous.IsZero ? Truth3.True : Truth3.Unknown;
    }

    // --- shared helpers ---

    private static int WidthOf(HdlConstValue v) => v.Width is { } w && w > 0 ? w : UnsizedWidth;

    /// <summary>
    /// Mask(4) is 15; a zero or negative width gives an empty mask.
    /// </summary>
    private static BigInteger Mask(int w) => w <= 0 ? BigInteger.Zero : (BigInteger.One << w) - 1;

    /// <summary>The operand's numeric value after extension to <paramref name="w"/> bits, signed when <paramref name="signed"/>.</summary>
    private static BigInteger Numeric(HdlConstValue v, int w, bool signed)
    {
        // Sign extension happens only when both the value and the request are signed.
        var p = Planes.Of(v, w, v.IsSigned && signed);
        // With the top bit of the w-bit pattern set, subtracting 2^w gives the negative number,
        // e.g. 8-bit 0xFE reads as -2.
        if (signed && w > 0 && !(p.V >> (w - 1) & 1).IsZero)
            return p.V - (BigInteger.One << w);
        return p.V;
    }

    private static int PopCount(BigInteger v)
    {
        int n = 0;
        // The set bits are counted one byte at a time over the value's unsigned bytes.
        foreach (byte b in v.ToByteArray(isUnsigned: true))
            n += BitOperations.PopCount(b);
        return n;
    }

    /// <summary>
    /// An unknown stays unknown under negation.
    /// </summary>
    private static Truth3 Not(Truth3 t) => t switch
    {
        Truth3.True => Truth3.False,
        Truth3.False => Truth3.True,
        _ => Truth3.Unknown,
    };

    /// <summary>
    /// A false side decides false even against an unknown one; true needs both sides true.
    /// </summary>
    private static Truth3 And(Truth3 a, Truth3 b) =>
        a == Truth3.False || b == Truth3.False ? Truth3.False
        : a == Truth3.True && b == Truth3.True ? Truth3.True
        : Truth3.Unknown;

    /// <summary>
    /// A one-bit unknown result is encoded in the X plane, not the Z plane.
    /// </summary>
    private static HdlConstResult Bit(Truth3 t) => HdlConstResult.Ok(t switch
    {
        Truth3.True => HdlConstValue.FourState(1, 0, 0, 1, signed: false, isExplicitlySized: false),
        Truth3.False => HdlConstValue.FourState(0, 0, 0, 1, signed: false, isExplicitlySized: false),
        _ => HdlConstValue.FourState(0, 1, 0, 1, signed: false, isExplicitlySized: false),
    });

    private static HdlConstResult TooWide(long bits, HdlConstEvalLimits limits) =>
        HdlConstResult.Fail(HdlConstFailureReason.AnalysisLimitExceeded,
            $"result of {bits} bits exceeds the {limits.MaxValueBits}-bit cap");

    /// <summary>A value's value/X/Z planes extended or truncated to a width.</summary>
    private readonly record struct Planes(BigInteger V, BigInteger X, BigInteger Z)
    {
        public static Planes Of(HdlConstValue v, int w, bool signExtend)
        {
            BigInteger mask = Mask(w);
            // An all-unknown value becomes X across the whole requested width, whatever its own
            // width.
            if (v.IsAllUnknown)
                return new Planes(0, mask, 0);
            int own = WidthOf(v);
            BigInteger value = v.Value, x = v.XMask, z = v.ZMask;
            // Sign extension copies the top bit's state into the added bits: X, then Z, then 1 are
            // checked, and a 0 top bit leaves zeros.
            if (w > own && signExtend)
            {
                BigInteger fill = mask & ~Mask(own);
                int top = own - 1;
                if (!(x >> top & 1).IsZero) x |= fill;
                else if (!(z >> top & 1).IsZero) z |= fill;
                else if (!(value >> top & 1).IsZero) value |= fill;
            }
            else if (w > own && own > 0)
            {
                // Zero extension, except that an X or Z top bit of an unsized value extends as itself.
                int top = own - 1;
                if (!v.IsExplicitlySized && !(x >> top & 1).IsZero) x |= mask & ~Mask(own);
                else if (!v.IsExplicitlySized && !(z >> top & 1).IsZero) z |= mask & ~Mask(own);
            }
            // Masking to w also truncates when w is narrower than the value, e.g. an 8-bit 0xF3 at
            // w = 4 gives 3.
            return new Planes(value & mask, x & mask, z & mask);
        }
    }
}
