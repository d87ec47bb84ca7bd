/*
 * Evaluates system-function calls inside constant expressions. Evaluate strips the leading dollar
 * and sends $bits, $dimensions and the range queries to helpers. Those helpers look up the first
 * argument's name through the optional provider. Every other function is handled as a one-argument
 * function on a value that has already been evaluated. Failures come back as HdlConstResult values
 * rather than exceptions, and a failed argument is passed through unchanged. Results are built
 * with Int, which gives a 32-bit signed value when it fits in int range, or with Bool, which gives
 * a one-bit unsigned value.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace TalnoLor.HdlEngine.Constants;

/// <summary>
/// The system functions allowed in constant expressions: math (<c>$clog2</c>), conversion
/// (<c>$signed</c>, <c>$unsigned</c>), bit counting, and the size and array queries
/// (<c>$bits</c>, <c>$left</c>, <c>$size</c>, ...) answered through a query provider.
/// </summary>
internal static class HdlConstSystemFunctions
{
    /// <summary>
    /// Names are stored without the dollar sign and matched case-sensitively, so "$Clog2" is not
    /// recognised.
    /// </summary>
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "clog2", "signed", "unsigned", "countones", "onehot", "onehot0", "isunknown",
        "bits", "left", "right", "low", "high", "size", "increment", "dimensions",
    };

    public static bool IsKnownSystemFunction(string? name) => Known.Contains(Normalize(name));

    public static HdlConstResult Evaluate(
        string name,
        IReadOnlyList<HdlConstResult> args,
        IReadOnlyList<string?> argNames,
        IHdlConstQueryProvider? provider)
    {
        string fn = Normalize(name);
        switch (fn)
        {
            case "bits":
                return Bits(args, argNames, provider);
            case "dimensions":
            {
                string? target = NameAt(argNames, 0);
                // This needs both a named first argument and a provider; without either it fails
                // instead of guessing.
                int? count = target == null ? null : provider?.TryGetDimensionCount(target);
                return count is { } c
                    ? Int(c)
                    : HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct, "$dimensions of an unknown declaration");
            }
            case "left":
            case "right":
            case "low":
            case "high":
            case "size":
            case "increment":
                return ArrayQuery(fn, args, argNames, provider);
        }

        // The named queries have already returned because they take a name plus an optional
        // dimension; every function that reaches here needs exactly one evaluated argument.
        if (args.Count != 1)
            return HdlConstResult.Fail(HdlConstFailureReason.InvalidConstant, $"${fn} takes one argument");
        if (!args[0].Success)
            return args[0];
        HdlConstValue v = args[0].Value!;

        switch (fn)
        {
            case "signed":
                return HdlConstOperatorSemantics.SignCast(v, true);
            case "unsigned":
                return HdlConstOperatorSemantics.SignCast(v, false);
            case "isunknown":
                return Bool(v.HasUnknownBits);
            case "clog2":
            {
                if (v.HasUnknownBits)
                    return HdlConstResult.Fail(HdlConstFailureReason.UnknownBitsWhereFullyKnownRequired, "$clog2 of an unknown value");
                // The argument is read as unsigned (IEEE 1800 20.8.1).
                BigInteger n = v.Value;
                // This computes the ceiling of log2 as the bit length of n-1. For n=5, n-1 is 4,
                // which takes three bits, so the result is 3; n=8 gives 7, also 3; n of 0 or 1
                // gives 0.
                return Int(n <= 1 ? 0 : (int)(n - 1).GetBitLength());
            }
            default:
            {
                // Any X or Z bit makes the count unknown, giving a 32-bit all-X result for
                // countones and a one-bit X for the one-hot tests.
                if (v.HasUnknownBits)
                    return HdlConstResult.Ok(HdlConstValue.AllUnknown(fn == "countones" ? HdlConstValue.IntegerWidth : 1, false));
                long ones = 0;
                foreach (byte b in v.Value.ToByteArray(isUnsigned: true))
                    ones += BitOperations.PopCount(b);
                // For 4'b0100 the count is 1, so onehot and onehot0 are both true; for zero only
                // onehot0 is true.
                return fn switch
                {
                    "countones" => Int(ones),
                    "onehot" => Bool(ones == 1),
                    _ => Bool(ones <= 1),
                };
            }
        }
    }

    private static HdlConstResult Bits(IReadOnlyList<HdlConstResult> args, IReadOnlyList<string?> argNames, IHdlConstQueryProvider? provider)
    {
        string? target = NameAt(argNames, 0);
        if (target != null && provider != null)
        {
            // Widths are tried in this order: symbol width, then type width, then a built-in type
            // name, then the width of the evaluated argument itself.
            int? width = provider.TryGetSymbolWidth(target) ?? provider.TryGetTypeWidth(target);
            if (width is { } w)
                return Int(w);
        }
        if (target != null && HdlConstBuiltInTypes.WidthOf(target) is { } builtIn)
            return Int(builtIn);
        if (args.Count == 1 && args[0].Success && args[0].Value!.Width is { } valueWidth)
            return Int(valueWidth);
        return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct, "$bits of an expression of unknown width");
    }

    private static HdlConstResult ArrayQuery(string fn, IReadOnlyList<HdlConstResult> args, IReadOnlyList<string?> argNames,
        IHdlConstQueryProvider? provider)
    {
        string? target = NameAt(argNames, 0);
        // Dimensions are numbered from 1; when a second argument is given, it must be a fully
        // known constant.
        int dimension = 1;
        if (args.Count > 1)
        {
            if (!args[1].Success || !args[1].Value!.TryToInt64(out long d))
                return HdlConstResult.Fail(HdlConstFailureReason.UnknownBitsWhereFullyKnownRequired, $"${fn} dimension is not a known constant");
            dimension = (int)d;
        }

        HdlConstDimension? dim = target == null ? null : provider?.TryGetDimension(target, dimension);
        if (dim == null)
        {
            // A plain value numbered [width-1:0].
            if (dimension == 1 && args.Count >= 1 && args[0].Success && args[0].Value!.Width is { } w)
                dim = new HdlConstDimension(w - 1, 0, true);
            else
                return HdlConstResult.Fail(HdlConstFailureReason.UnsupportedConstruct, $"${fn} of an unknown dimension");
        }

        var r = dim.Value;
        // With [7:0], size is 7-0+1 = 8 and increment is 1 because left >= right; [0:7] gives -1.
        return fn switch
        {
            "left" => Int(r.Left),
            "right" => Int(r.Right),
            "low" => Int(r.Low),
            "high" => Int(r.High),
            "size" => Int(r.High - r.Low + 1),
            _ => Int(r.Left >= r.Right ? 1 : -1),
        };
    }

    /// <summary>
    /// This returns null when the argument has no recorded name or the list is too short, which
    /// sends callers to their value-based fallback.
    /// </summary>
    private static string? NameAt(IReadOnlyList<string?> names, int index) => index < names.Count ? names[index] : null;

    private static HdlConstResult Int(long value) => HdlConstResult.Ok(HdlConstValue.FromInt64(value));

    private static HdlConstResult Bool(bool value) =>
        HdlConstResult.Ok(HdlConstValue.FourState(value ? 1 : 0, 0, 0, 1, signed: false, isExplicitlySized: false));

    private static string Normalize(string? name) => (name ?? "").TrimStart('$');
}
