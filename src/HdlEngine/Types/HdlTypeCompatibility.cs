/*
 * Decides whether a value of one canonical type may be assigned to another and, when not, builds a
 * diagnostic id and message. CheckAssignment first lets error and unresolved types through, then
 * applies the strict rules for enum, class and interface targets. It then rejects class or
 * interface sources and decides the remaining pairs by integral, real and category tests. Class
 * checks walk the source class scope's base chain through the caller's name-to-scope lookup.
 */
using System;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Types;

/// <summary>
/// Whether a value of one canonical type may be assigned to another (IEEE 1800 6.22): integral
/// types mix freely, while enums, class handles, interfaces and unpacked aggregates need a matching type.
/// </summary>
internal static class HdlTypeCompatibility
{
    /// <summary>The verdict, with the diagnostic id and the explanation when incompatible.</summary>
    internal readonly record struct Result(HdlCompatibilityKind Kind, string InternalId, string Detail)
    {
        /// <summary>
        /// Carries an empty id and detail, since no diagnostic is reported.
        /// </summary>
        public static readonly Result Compatible = new(HdlCompatibilityKind.Compatible, "", "");
    }

    /// <summary>
    /// classScopeOf maps a class name to its scope; it is only called for class targets.
    /// </summary>
    public static Result CheckAssignment(HdlCanonicalType target, HdlCanonicalType source, Func<string, HdlScope?> classScopeOf)
    {
        // Tested before Unresolved, so an Error on either side wins even when the other side is
        // unresolved; the empty id keeps a cascade diagnostic from being built.
        if (target.Category == HdlTypeCategory.Error || source.Category == HdlTypeCategory.Error)
            return new Result(HdlCompatibilityKind.SuppressedError, "", "");
        if (target.Category == HdlTypeCategory.Unresolved || source.Category == HdlTypeCategory.Unresolved)
            return Result.Compatible;

        bool targetIntegral = IsIntegral(target);
        bool sourceIntegral = IsIntegral(source);

        switch (target.Category)
        {
            case HdlTypeCategory.Enum:
                // An integral source is rejected here even though it is integral: assigning an int
                // to an enum gives HDLW0097.
                if (source.Category == HdlTypeCategory.Enum && SameDeclaration(target, source))
                    return Result.Compatible;
                return new Result(HdlCompatibilityKind.IncompatibleEnum, "HDLW0097",
                    $"a value of {Describe(source)} cannot be assigned to enum '{target.SourceDeclarationName}' without a cast");
            case HdlTypeCategory.Class:
                if (source.Category != HdlTypeCategory.Class)
                    return CategoryMismatch(target, source);
                // Upcasting is allowed: a derived-class handle fits a base-class target, but not
                // the reverse.
                if (DerivesFrom(source, target, classScopeOf))
                    return Result.Compatible;
                return new Result(HdlCompatibilityKind.IncompatibleClass, "HDLW0098",
                    $"a handle of class '{source.SourceDeclarationName}' cannot be assigned to a handle of class '{target.SourceDeclarationName}'");
            // Interface and VirtualInterface are interchangeable; only the interface names must
            // match.
            case HdlTypeCategory.Interface or HdlTypeCategory.VirtualInterface:
                return source.Category is HdlTypeCategory.Interface or HdlTypeCategory.VirtualInterface
                    && string.Equals(source.InterfaceName, target.InterfaceName, StringComparison.Ordinal)
                    ? Result.Compatible
                    : CategoryMismatch(target, source);
        }

        // From here on, the target is not an enum, class or interface.
        if (source.Category is HdlTypeCategory.Class or HdlTypeCategory.Interface or HdlTypeCategory.VirtualInterface)
            return CategoryMismatch(target, source);
        // Enum sources count as integral, so an enum value can go into a logic vector.
        if (targetIntegral && (sourceIntegral || source.Category == HdlTypeCategory.Real))
            return Result.Compatible;
        if (target.Category == HdlTypeCategory.Real && sourceIntegral)
            return Result.Compatible;
        // Equal categories are enough, e.g. string to string, without comparing struct
        // declarations.
        if (target.Category == source.Category)
            return Result.Compatible;
        // Unpacked structs never mix with integral values in either direction.
        if ((target.Category == HdlTypeCategory.Struct && !target.IsPacked && sourceIntegral)
            || (source.Category == HdlTypeCategory.Struct && !source.IsPacked && targetIntegral))
            return CategoryMismatch(target, source);
        // Any pair not rejected above is accepted.
        return Result.Compatible;
    }

    private static Result CategoryMismatch(HdlCanonicalType target, HdlCanonicalType source) =>
        new(HdlCompatibilityKind.IncompatibleTypeCategory, "HDLW0096",
            $"{Describe(source)} cannot be assigned to {Describe(target)}");

    private static bool IsIntegral(HdlCanonicalType type) => type.Category is HdlTypeCategory.Scalar
        or HdlTypeCategory.PackedVector or HdlTypeCategory.PackedArray or HdlTypeCategory.MultiDimPacked
        or HdlTypeCategory.Enum or HdlTypeCategory.PackedUnion
        || (type.Category == HdlTypeCategory.Struct && type.IsPacked);

    /// <summary>
    /// The name fallback applies only when the target has no declaration identity.
    /// </summary>
    private static bool SameDeclaration(HdlCanonicalType a, HdlCanonicalType b) =>
        a.DeclaredBySame(b) || (a.DeclarationIdentity == null && string.Equals(a.SourceDeclarationName, b.SourceDeclarationName, StringComparison.Ordinal));

    private static bool DerivesFrom(HdlCanonicalType source, HdlCanonicalType target, Func<string, HdlScope?> classScopeOf)
    {
        // Two null names also count as equal.
        if (string.Equals(source.SourceDeclarationName, target.SourceDeclarationName, StringComparison.Ordinal))
            return true;
        var sourceScope = source.SourceDeclarationName == null ? null : classScopeOf(source.SourceDeclarationName);
        var targetScope = target.SourceDeclarationName == null ? null : classScopeOf(target.SourceDeclarationName);
        // A class whose scope cannot be found is given the benefit of the doubt.
        if (sourceScope == null || targetScope == null)
            return true;
        foreach (var baseScope in sourceScope.BaseChain())
        {
            if (ReferenceEquals(baseScope, targetScope))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Any category without its own wording, e.g. a packed vector, reads as "an integral value".
    /// </summary>
    private static string Describe(HdlCanonicalType type) => type.Category switch
    {
        HdlTypeCategory.Class => $"a handle of class '{type.SourceDeclarationName}'",
        HdlTypeCategory.Enum => $"enum '{type.SourceDeclarationName}'",
        HdlTypeCategory.Interface or HdlTypeCategory.VirtualInterface => $"interface '{type.InterfaceName}'",
        HdlTypeCategory.Struct => type.IsPacked ? "a packed struct" : "an unpacked struct",
        HdlTypeCategory.Real => "a real value",
        HdlTypeCategory.String => "a string",
        HdlTypeCategory.Event => "an event",
        _ => "an integral value",
    };
}
