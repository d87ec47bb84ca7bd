/*
 * Turns the modifier words before a class member into a flag set, a visibility and a duplicate
 * flag, then checks which flag combinations are illegal for methods, constructors and properties.
 * Validate takes a flag set like the one Parse returns and yields one Violation per broken rule
 * instead of stopping at the first. Words that are neither qualifiers nor visibility keywords are
 * ignored.
 */
using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>
/// Reads the qualifiers written before a class member (<c>static</c>, <c>virtual</c>, <c>pure</c>,
/// <c>extern</c>, <c>rand</c>, <c>randc</c>, <c>const</c>, <c>automatic</c>, <c>local</c>, <c>protected</c>)
/// and checks which combinations IEEE 1800 8.x forbids.
/// </summary>
internal static class HdlClassMemberQualifierRules
{
    /// <summary>One illegal qualifier use and the diagnostic it raises.</summary>
    internal readonly record struct Violation(string InternalDiagnosticId, string Message);

    /// <summary>
    /// Unrecognised words, including empty or null entries, are skipped; with no words the result
    /// is no flags, Public visibility and no duplicate.
    /// </summary>
    public static (HdlClassMemberQualifiers Qualifiers, HdlMemberVisibility Visibility, bool HasDuplicate) Parse(IEnumerable<string> modifiers)
    {
        var qualifiers = HdlClassMemberQualifiers.None;
        var visibility = HdlMemberVisibility.Public;
        bool duplicate = false;
        bool visibilitySeen = false;
        foreach (var raw in modifiers)
        {
            string word = (raw ?? "").Trim();
            HdlClassMemberQualifiers flag = word switch
            {
                "static" => HdlClassMemberQualifiers.Static,
                "virtual" => HdlClassMemberQualifiers.Virtual,
                "pure" => HdlClassMemberQualifiers.Pure,
                "extern" => HdlClassMemberQualifiers.Extern,
                "rand" => HdlClassMemberQualifiers.Rand,
                "randc" => HdlClassMemberQualifiers.Randc,
                "const" => HdlClassMemberQualifiers.Const,
                "automatic" => HdlClassMemberQualifiers.Automatic,
                _ => HdlClassMemberQualifiers.None,
            };
            if (flag != HdlClassMemberQualifiers.None)
            {
                // A repeated qualifier such as 'static static' sets the duplicate flag but keeps a
                // single bit.
                if (qualifiers.HasFlag(flag)) duplicate = true;
                qualifiers |= flag;
                continue;
            }
            if (word is "local" or "protected")
            {
                // Any second visibility word counts as a duplicate, even 'local protected'; the
                // last one written sets the visibility.
                if (visibilitySeen) duplicate = true;
                visibilitySeen = true;
                visibility = word == "local" ? HdlMemberVisibility.Local : HdlMemberVisibility.Protected;
            }
        }
        return (qualifiers, visibility, duplicate);
    }

    /// <summary>
    /// A rand/randc clash is reported for every member kind; isConstructor only matters when
    /// isMethod is true.
    /// </summary>
    public static IEnumerable<Violation> Validate(HdlClassMemberQualifiers qualifiers, bool isMethod, bool isConstructor)
    {
        const string combination = SymbolDiagnosticId.IllegalQualifierCombination;
        if (qualifiers.HasFlag(HdlClassMemberQualifiers.Rand) && qualifiers.HasFlag(HdlClassMemberQualifiers.Randc))
            yield return new Violation(combination, "'rand' and 'randc' cannot both be given.");

        if (isMethod)
        {
            if (isConstructor)
            {
                foreach (var (flag, word) in ConstructorForbidden)
                {
                    if (qualifiers.HasFlag(flag))
                        yield return new Violation(SymbolDiagnosticId.IllegalConstructorQualifier, $"a constructor cannot be '{word}'.");
                }
                // Stops here so a constructor gets no general method violations on top of its
                // constructor ones.
                yield break;
            }
            if (qualifiers.HasFlag(HdlClassMemberQualifiers.Rand) || qualifiers.HasFlag(HdlClassMemberQualifiers.Randc))
                yield return new Violation(combination, "a method cannot be 'rand' or 'randc'.");
            if (qualifiers.HasFlag(HdlClassMemberQualifiers.Const))
                yield return new Violation(combination, "a method cannot be 'const'.");
            if (qualifiers.HasFlag(HdlClassMemberQualifiers.Static) && qualifiers.HasFlag(HdlClassMemberQualifiers.Virtual))
                yield return new Violation(combination, "a method cannot be both 'static' and 'virtual'.");
            // Example: 'pure' alone yields this violation, 'pure virtual' does not.
            if (qualifiers.HasFlag(HdlClassMemberQualifiers.Pure) && !qualifiers.HasFlag(HdlClassMemberQualifiers.Virtual))
                yield return new Violation(combination, "'pure' is only allowed as 'pure virtual'.");
        }
        else
        {
            // Each method-only qualifier on a property, such as 'virtual' or 'extern', gives its
            // own violation.
            foreach (var (flag, word) in MethodOnly)
            {
                if (qualifiers.HasFlag(flag))
                    yield return new Violation(combination, $"a property cannot be '{word}'.");
            }
        }
    }

    /// <summary>
    /// Each entry pairs a flag with the word quoted in its diagnostic; 'extern' and 'automatic' are
    /// not listed, so constructors may carry them.
    /// </summary>
    private static readonly (HdlClassMemberQualifiers Flag, string Word)[] ConstructorForbidden =
    {
        (HdlClassMemberQualifiers.Static, "static"),
        (HdlClassMemberQualifiers.Virtual, "virtual"),
        (HdlClassMemberQualifiers.Pure, "pure"),
        (HdlClassMemberQualifiers.Rand, "rand"),
        (HdlClassMemberQualifiers.Randc, "randc"),
        (HdlClassMemberQualifiers.Const, "const"),
    };

    /// <summary>
    /// 'static', 'rand', 'randc', 'const' and 'automatic' are not here, so a property may carry
    /// them; rand with randc is caught earlier.
    /// </summary>
    private static readonly (HdlClassMemberQualifiers Flag, string Word)[] MethodOnly =
    {
        (HdlClassMemberQualifiers.Virtual, "virtual"),
        (HdlClassMemberQualifiers.Pure, "pure"),
        (HdlClassMemberQualifiers.Extern, "extern"),
    };
}
