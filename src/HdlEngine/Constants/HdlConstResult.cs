using System.Numerics;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Constants;

/// <summary>
/// The outcome of evaluating a constant expression.
///
/// <para>"Could not evaluate this" is deliberately made carryable rather than
/// modelled as a bubbled exception or a bare null: consumers must be able to tell
/// "this design is genuinely not constant" apart from
/// "we encountered a construct the evaluator does not understand yet" apart from
/// "evaluation tripped a resource limit" apart from "the constant graph is cyclic",
/// because the right diagnostic for each of those is different.</para>
/// </summary>
internal sealed class HdlConstResult
{
    private static readonly string[] EmptyPath = Array.Empty<string>();

    private HdlConstResult(bool success, HdlConstValue? value, HdlConstFailureReason reason,
        string? failureDetail, IReadOnlyList<string>? cyclePath)
    {
        Success = success;
        Value = value;
        Reason = reason;
        FailureDetail = failureDetail;
        // CyclePath is never null; non-cycle results carry a shared empty list.
        CyclePath = cyclePath ?? EmptyPath;
    }

    public bool Success { get; }
    public HdlConstValue? Value { get; }
    public HdlConstFailureReason Reason { get; }
    public string? FailureDetail { get; }
    public IReadOnlyList<string> CyclePath { get; }

    public static HdlConstResult Ok(HdlConstValue value) =>
        new(true, value, HdlConstFailureReason.None, null, null);

    public static HdlConstResult Fail(HdlConstFailureReason reason, string? detail = null) =>
        new(false, null, reason, detail, null);

    /// <summary>
    /// Example: path [A, B, A] gives the detail "circular constant dependency: A -&gt; B -&gt; A".
    /// </summary>
    public static HdlConstResult Cycle(IReadOnlyList<string> path) =>
        new(false, null, HdlConstFailureReason.CircularDependency,
            "circular constant dependency: " + string.Join(" -> ", path), path);

    // --- convenience projections ---

    /// <summary>The result projected onto the resolved-value lattice.
    /// Anything that is not a fully known integer is <see cref="HdlResolvedValue.Unknown"/>.</summary>
    public HdlResolvedValue ToResolvedValue()
    {
        // A success whose value does not convert to Int64 projects to Unknown, just like a
        // failure.
        if (Success && Value is { } v && v.TryToInt64(out var i))
            return HdlResolvedValue.Known(i);
        return HdlResolvedValue.Unknown;
    }

    /// <summary>A known integer result, or null.</summary>
    public long? ToNullableInt64() => Success && Value is { } v && v.TryToInt64(out var i) ? i : (long?)null;

    /// <summary>A condition: true for a known nonzero value, false for a known zero, otherwise null.</summary>
    public bool? ToCondition()
    {
        // Any value TryToInt64 rejects yields null rather than false.
        if (Success && Value is { } v && v.TryToInt64(out var i))
            return i != 0;
        return null;
    }

    public override string ToString() =>
        Success ? Value!.ToString()! : $"fail:{Reason}" + (FailureDetail != null ? " (" + FailureDetail + ")" : "");
}

/// <summary>
/// Adapts an HDL <see cref="HdlScope"/> to the <see cref="IHdlConstQueryProvider"/>
/// the evaluator asks for type and width information.
/// </summary>
/// <remarks>
/// Type widths resolve through the scope's name resolver first, then the
/// built-in scalar-kind table.
/// </remarks>
internal sealed class HdlConstScopeQueryProvider : IHdlConstQueryProvider
{
    private readonly HdlScope? _scope;

    public HdlConstScopeQueryProvider(HdlScope? scope) => _scope = scope;

    public int? TryGetTypeWidth(string typeName)
    {
        if (string.IsNullOrEmpty(typeName))
            return null;

        // Scope-resolved types first, built-ins second. Order matters: a user `typedef`
        // must shadow a built-in name.
        var typeSym = ResolveTypeSymbol(typeName);
        if (typeSym != null)
        {
            // The symbol's resolved packed width IS the type's width.
            var pw = HdlTypeResolver.ResolveSymbolType(typeSym).PackedWidth;
            // An unknown or non-positive width does not return null. It falls through, so a
            // built-in of the same name answers instead.
            if (pw != null && pw.IsKnown && pw.BitWidth > 0)
                return pw.BitWidth;
        }

        return HdlConstBuiltInTypes.WidthOf(typeName);
    }

    public bool? TryGetTypeSignedness(string typeName)
    {
        if (string.IsNullOrEmpty(typeName))
            return null;

        var typeSym = ResolveTypeSymbol(typeName);
        // Unlike the width, a resolved type symbol with undetermined signedness yields null with
        // no fallback to the built-ins.
        if (typeSym != null)
        {
            return HdlTypeResolver.ResolveSymbolType(typeSym).Signedness switch
            {
                HdlSignedness.Signed => true,
                HdlSignedness.Unsigned => false,
                _ => null,
            };
        }

        return HdlConstBuiltInTypes.IsSigned(typeName);
    }

    public (int offsetBits, int widthBits)? TryGetMemberSlice(string symbolOrTypeName, string memberName)
    {
        // A null scope cannot resolve struct types, so member slices are unavailable without one.
        if (_scope == null || string.IsNullOrEmpty(symbolOrTypeName) || string.IsNullOrEmpty(memberName))
            return null;

        // Chase a signal/typedef-name to a struct type, or accept a type name directly.
        var structSym = ChaseToStruct(symbolOrTypeName);
        if (structSym?.StructFields == null)
            return null;

        var fields = structSym.StructFields;

        // Locate the member and sum the fields declared after it -- the IEEE LRM 7.2.1 MSB-first
        // convention: the FIRST declared field is the TOP of the vector.
        int index = -1;
        for (int i = 0; i < fields.Count; i++)
        {
            if (string.Equals(fields[i].Name, memberName, StringComparison.Ordinal))
            {
                index = i;
                break;
            }
        }
        if (index < 0)
            return null;

        int offset = 0;
        int width = 0;
        // Every field must resolve to a positive width, including those declared before the member
        // that add nothing to the offset. Otherwise the whole slice is null.
        for (int i = 0; i < fields.Count; i++)
        {
            // A fresh visited set per field keeps one field's cycle guard from affecting the next.
            var fw = HdlTypeResolver.ResolveFieldWidth(fields[i], structSym.DeclaringScope, new HashSet<HdlSymbol>());
            if (!fw.IsKnown || fw.BitWidth <= 0)
                return null;

            // Example: with fields a:8, b:4, c:2 declared in that order, b gives (offset 2, width
            // 4) and a gives (offset 6, width 8).
            if (i == index)
                width = fw.BitWidth;
            else if (i > index)
                offset += fw.BitWidth;
        }

        if (width <= 0)
            return null;
        return (offset, width);
    }

    /// <summary>Walk a signal/typedef/type name to its struct type symbol, if any.</summary>
    private HdlSymbol? ChaseToStruct(string name)
    {
        // 1) The name is the type itself.
        var t = HdlTypeResolver.ResolveTypeName(name, _scope!);
        // Tried as a type name first, so a type and a signal with the same name resolve to the
        // type.
        if (t != null)
        {
            var structSymbol = HdlTypeResolver.ChaseToStructSymbol(t, _scope!, new HashSet<HdlSymbol>());
            if (structSymbol != null)
                return structSymbol;
        }

        // 2) The name is a signal whose declared type is the last word of its type text.
        var typeText = LastWordOf(_scope!.Resolve(name)?.DataTypeText);
        if (typeText == null)
            return null;

        var typeSymbol = HdlTypeResolver.ResolveTypeName(typeText, _scope!);
        return typeSymbol == null ? null : HdlTypeResolver.ChaseToStructSymbol(typeSymbol, _scope!, new HashSet<HdlSymbol>());
    }

    /// <summary>The last space-separated word of a type-text, or null.</summary>
    private static string? LastWordOf(string? typeText)
    {
        if (string.IsNullOrWhiteSpace(typeText))
            return null;
        var words = typeText!.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? null : words[^1];
    }

    /// <summary>
    /// <see cref="HdlTypeResolver.ResolveTypeName"/> returns any named symbol, not only a
    /// type: a <c>parameter int W = 8</c> resolves to the parameter. A width provider must
    /// answer only for type symbols, or a parameter named like a type would be mistaken for
    /// one. Kind-filter here, where the type-ness is actually demanded.
    /// </summary>
    private HdlSymbol? ResolveTypeSymbol(string typeName)
    {
        if (_scope == null)
            return null;
        var sym = HdlTypeResolver.ResolveTypeName(typeName, _scope);
        return sym != null && IsTypeSymbol(sym.Kind) ? sym : null;
    }

    /// <summary>
    /// Only a known, positive packed width is reported.
    /// </summary>
    public int? TryGetSymbolWidth(string symbolName) =>
        _scope?.Resolve(symbolName)?.TypeInfo?.PackedWidth is { IsKnown: true, BitWidth: > 0 } w
            ? w.BitWidth
            : (int?)null;

    public int? TryGetDimensionCount(string symbolName)
    {
        var sym = _scope?.Resolve(symbolName);
        if (sym?.TypeInfo == null)
            return null;
        // Packed dimensions that resolved contribute; the unpacked dimensions always do.
        int packed = sym.TypeInfo.PackedDimensions.Count(d => d.IsKnown);
        int unpacked = sym.AllUnpackedDimensions.Count;
        int total = packed + unpacked;
        return total > 0 ? total : null;
    }

    /// <summary>
    /// LRM 20.7 <c>$dimensions</c> order: <em>unpacked first, then packed</em> left to
    /// right. So with <c>logic a [0:3][7:0]</c> the unpacked count is dimension 1 and the
    /// packed dimensions follow.
    /// </summary>
    public HdlConstDimension? TryGetDimension(string symbolName, int dimension)
    {
        var sym = _scope?.Resolve(symbolName);
        if (sym?.TypeInfo == null || dimension < 1)
            return null;

        var unpacked = sym.AllUnpackedDimensions;
        if (dimension <= unpacked.Count)
        {
            // Built from the source range: an unpacked dimension has no resolved width.
            return FromRange(unpacked[dimension - 1], isPacked: false);
        }

        // Dimensions are 1-based. With 1 unpacked and 2 packed dimensions, 2 maps to packed[0], 3
        // to packed[1], and 4 to null.
        int p = dimension - unpacked.Count - 1;
        var packed = sym.TypeInfo.PackedDimensions;
        if (p >= packed.Count)
            return null;
        var width = packed[p];
        // Packed: the MSB value becomes Left and the LSB value becomes Right, so the declared
        // direction survives.
        return width.IsKnown && width.MsbValue.HasValue && width.LsbValue.HasValue
            ? new HdlConstDimension(width.MsbValue.Value, width.LsbValue.Value, IsPacked: true)
            : null;
    }

    /// <summary>
    /// Evaluate a range written in source to its declared (left, right), or null when
    /// either bound is not a known value that fits an <see cref="int"/>.
    /// </summary>
    private HdlConstDimension? FromRange(RangeExpressionSyntax range, bool isPacked)
    {
        if (range?.Msb == null || range.Lsb == null)
            return null;

        // A fresh default context for each range; both bounds share it.
        var ctx = new HdlConstEvalContext(default, null, null);
        var msb = HdlConstEvaluationEngine.EvaluateSyntax(range.Msb, _scope!, ctx);
        var lsb = HdlConstEvaluationEngine.EvaluateSyntax(range.Lsb, _scope!, ctx);
        if (!msb.Success || !lsb.Success)
            return null;
        if (!msb.Value!.TryToInt64(out var l) || !lsb.Value!.TryToInt64(out var r))
            return null;
        // Bounds are range-checked before the narrowing cast so an out-of-range long is never
        // truncated.
        if (l < int.MinValue || l > int.MaxValue || r < int.MinValue || r > int.MaxValue)
            return null;
        return new HdlConstDimension((int)l, (int)r, isPacked);
    }

    private static bool IsTypeSymbol(HdlSymbolKind kind) =>
        kind is HdlSymbolKind.Typedef or HdlSymbolKind.Class
            or HdlSymbolKind.Struct;
}

/// <summary>
/// Constant bit-selects, part-selects, indexed part-selects and streaming over
/// already-known <see cref="HdlConstValue"/>s.
/// </summary>
/// <remarks>
/// The index evaluation and the backend dispatch stay with the caller. Everything below
/// is pure bit-string arithmetic over already-known values.
/// </remarks>
internal static class HdlConstSelects
{
    /// <summary>
    /// How the operand's bits are numbered: <see cref="Low"/> is the index of storage
    /// bit 0, and <see cref="High"/>, when known, is the highest valid index. Indices
    /// outside <see cref="Low"/>..<see cref="High"/> read as X.
    /// <see cref="ZeroBased"/> numbers an operand of the given width from zero.
    /// </summary>
    internal readonly record struct Numbering(int Low, int? High)
    {
        /// <summary>
        /// A null width gives a null High (lifted int arithmetic), meaning no upper bound; width 8
        /// gives 0..7.
        /// </summary>
        internal static Numbering ZeroBased(int? width) => new(0, width - 1);
    }

    internal static HdlConstResult BitSelect(HdlConstValue target, Numbering numbering, HdlConstValue index, HdlConstEvalLimits limits)
    {
        if (!TryExactBit(index, out var p))
            return HdlConstResult.Fail(HdlConstFailureReason.UnknownBitsWhereFullyKnownRequired,
                "bit-select index is not a fully known constant");
        return Extract(target, numbering, p, p, limits);
    }

    internal static HdlConstResult PartSelect(HdlConstValue target, Numbering numbering, HdlConstValue msb, HdlConstValue lsb, HdlConstEvalLimits limits)
    {
        if (!TryExactBit(msb, out var m) || !TryExactBit(lsb, out var l))
            return HdlConstResult.Fail(HdlConstFailureReason.UnknownBitsWhereFullyKnownRequired,
                "part-select bound is not a fully known constant");

        // A descending part-select is still a part-select; denormalize to ascending.
        return m >= l ? Extract(target, numbering, l, m, limits) : Extract(target, numbering, m, l, limits);
    }

    internal static HdlConstResult IndexedPartSelect(HdlConstValue target, Numbering numbering, HdlConstValue baseValue,
        HdlConstValue width, bool isPlus, HdlConstEvalLimits limits)
    {
        if (!TryExactBit(width, out var w))
            return HdlConstResult.Fail(HdlConstFailureReason.UnknownBitsWhereFullyKnownRequired,
                "indexed part-select width is not a fully known constant");
        if (w <= 0)
            return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant,
                "indexed part-select width must be positive");
        if (!TryExactBit(baseValue, out var b))
            return HdlConstResult.Fail(HdlConstFailureReason.UnknownBitsWhereFullyKnownRequired,
                "indexed part-select base is not a fully known constant");

        // vec[base +: w] -> descending (base+w-1:base); vec[base -: w] -> (base:base-w+1).
        return isPlus
            ? Extract(target, numbering, b, b + w - 1, limits)
            : Extract(target, numbering, b - w + 1, b, limits);
    }

    /// <summary>
    /// Streaming concatenation <c>{&gt;&gt;{v}}</c> / <c>{&lt;&lt;{v}}</c>. Without slice
    /// reversal, or with a slice size covering the whole operand, the operand is returned
    /// unchanged. Otherwise the order of the <paramref name="sliceSize"/>-bit blocks is
    /// reversed within the operand's width.
    /// </summary>
    internal static HdlConstResult Stream(HdlConstValue packed, bool reverseSlices, long sliceSize, HdlConstEvalLimits limits)
    {
        if (packed.Width is not { } w || w <= 0)
            return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct,
                "streaming concatenation over a value of unknown width");

        // This runs before the positive-size check, so a zero or negative slice size is accepted,
        // and the value returned unchanged, whenever slices are not reversed.
        if (!reverseSlices || sliceSize >= w)
            return HdlConstResult.Ok(packed);

        if (sliceSize <= 0)
            return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant,
                "streaming slice size must be positive");

        // Walk the operand in sliceSize-bit blocks from bit 0 upward and place each block,
        // its bit order kept, from the top of the result downward; the last block may be short.
        BigInteger value = 0, xMask = 0, zMask = 0;
        int shift = w;
        // Worked example with w = 8 and sliceSize = 3. The blocks start at pos 0, 3 and 6 with
        // lengths 3, 3 and 2. Bits 0..2 land at 5..7, bits 3..5 at 2..4, and bits 6..7 at 0..1.
        // The cast to int holds because sliceSize is here positive and below w.
        for (int pos = 0; pos < w; pos += (int)sliceSize)
        {
            int sliceLen = (int)Math.Min(sliceSize, w - pos);
            // The shift is lowered before the block is placed, so the first block ends exactly at
            // bit w-1 and a short last block lands at bit 0.
            shift -= sliceLen; // shift for the next block to its right
            for (int i = 0; i < sliceLen; i++)
            {
                var bit = BitAt(packed, pos + i, out var isX, out var isZ, out var isOne);
                if (!bit) continue;
                if (isX)
                    xMask |= BigInteger.One << (shift + i);
                else if (isZ)
                    zMask |= BigInteger.One << (shift + i);
                else if (isOne)
                    value |= BigInteger.One << (shift + i);
            }
        }
        return Ok(value, xMask, zMask, w, limits);
    }

    // --- shared core ---

    /// <summary>
    /// Build the result of selecting bits <paramref name="low"/>..<paramref name="high"/>
    /// (inclusive, ascending) in the operand's <paramref name="numbering"/>, per the 4-state
    /// rules. Indices outside the numbering read as X, as does every bit of an all-unknown
    /// operand (IEEE LRM 7.4.1); indices inside it read the stored bit, zero beyond the
    /// stored value.
    /// </summary>
    private static HdlConstResult Extract(HdlConstValue target, Numbering numbering, long low, long high, HdlConstEvalLimits limits)
    {
        // Worked example: with numbering 0..7, selecting 5..9 gives a 5-bit result. Bits 0..2 come
        // from offsets 5..7 and bits 3..4 are X.
        long span = high - low + 1;
        if (span <= 0)
            return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, "empty select");
        // The cap is checked before the loop, so the loop counter and the shift amounts stay
        // bounded by MaxValueBits.
        if (span > limits.MaxValueBits)
            return HdlConstResult.Fail(HdlConstFailureReason.AnalysisLimitExceeded,
                $"select of {span} bits exceeds the {limits.MaxValueBits}-bit cap");

        BigInteger value = 0, xMask = 0, zMask = 0;
        for (int i = 0; i < span; i++)
        {
            // This bit's own index, in the operand's numbering.
            long bit = low + i;

            // Outside the operand's numbering: an unknown bit.
            bool drawn = bit >= numbering.Low && (numbering.High is not { } top || bit <= top);
            // An all-unknown operand is X even at in-range indices, so no storage offset is
            // computed for it.
            if (!drawn || target.IsAllUnknown)
            {
                xMask |= BigInteger.One << i;
                continue;
            }

            // Index to storage offset.
            int offset = (int)(bit - numbering.Low);
            bool isX = false, isZ = false, isOne = false;
            var explicitBit = BitAt(target, offset, out isX, out isZ, out isOne);
            if (!explicitBit) continue;
            if (isX)
                xMask |= BigInteger.One << i;
            else if (isZ)
                zMask |= BigInteger.One << i;
            else if (isOne)
                value |= BigInteger.One << i;
        }

        return Ok(value, xMask, zMask, (int)span, limits);
    }

    // --- 4-state bit access over HdlConstValue's real/x/z planes ---

    /// <summary>Bit at a storage offset, with isX/isZ/isOne flags. Returns false only for a
    /// negative offset; an all-unknown value reads as X everywhere.</summary>
    private static bool BitAt(HdlConstValue v, int offset, out bool isX, out bool isZ, out bool isOne)
    {
        isX = isZ = isOne = false;
        // Checked before the offset, so an all-unknown value reads X even at a negative offset.
        if (v.IsAllUnknown) { isX = true; return true; }
        if (offset < 0) return false;
        // Order sets precedence: a bit set in both masks reads as X, and a Z bit ignores the value
        // plane.
        if (!(v.XMask >> offset & 1).IsZero) { isX = true; return true; }
        if (!(v.ZMask >> offset & 1).IsZero) { isZ = true; return true; }
        isOne = !(v.Value >> offset & 1).IsZero;
        return true;
    }

    private static HdlConstResult Ok(BigInteger value, BigInteger xMask, BigInteger zMask, int width, HdlConstEvalLimits limits)
    {
        if (width > limits.MaxValueBits)
            return HdlConstResult.Fail(HdlConstFailureReason.AnalysisLimitExceeded,
                $"result of {width} bits exceeds the {limits.MaxValueBits}-bit cap");
        // Selected and streamed results are always unsigned.
        return HdlConstResult.Ok(HdlConstValue.FourState(value, xMask, zMask, width, signed: false));
    }

    private static bool TryExactBit(HdlConstValue v, out long result)
    {
        result = 0;
        // Any X or Z bit rejects the index before conversion is tried.
        if (v.HasUnknownBits)
            return false;
        return v.TryToInt64(out result);
    }
}
