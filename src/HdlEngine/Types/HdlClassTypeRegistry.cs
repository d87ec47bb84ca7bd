using System;
using System.Collections.Generic;
using System.Globalization;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Types;

/// <summary>
/// Canonical class-specialization identity (SV-2020 §8.25).
///
/// <para>A <c>class #(...)</c> body is a single template symbol (one
/// <see cref="HdlTypeCategory.Class"/> per declaration). Each use binds actual arguments
/// to its formal parameters; the declaration itself is never changed.</para>
///
/// <para>This registry turns an ordered list of actual arguments into one canonical key
/// so <c>#(int)</c> is built at most once no matter how many call sites share it.</para>
/// </summary>
internal sealed class HdlClassTypeRegistry
{
    /// <summary>Reusable diagnostic id: a specialization argument names no declared
    /// parameter.</summary>
    internal const string SemanticDiagnosticIdForUnknownParam = "HDLW0055";

    /// <summary>Reusable diagnostic id: the same parameter was supplied twice, named.</summary>
    internal const string SemanticDiagnosticIdForDuplicateParam = "HDLW0056";

    /// <summary>Reusable diagnostic id: a positional argument followed a named one.</summary>
    internal const string SemanticDiagnosticIdForPositionalAfterNamed = "HDLW0057";

    /// <summary>Reusable diagnostic id: more positional arguments than parameters.</summary>
    internal const string SemanticDiagnosticIdForTooManyArgs = "HDLW0058";

    /// <summary>Reusable diagnostic id: a parameter has no argument and no default.</summary>
    internal const string SemanticDiagnosticIdForMissingArg = "HDLW0059";

    /// <summary>Reusable diagnostic id: a specialization depends on itself.</summary>
    internal const string SemanticDiagnosticIdForCycle = "HDLW0060";

    // key → result, so a specialization is built once per distinct binding.
    private readonly Dictionary<string, HdlCanonicalType> _cache =
        new(StringComparer.Ordinal);

    // keys currently mid-construction, for cycle detection.
    private readonly HashSet<string> _inProgress = new(StringComparer.Ordinal);

    /// <summary>
    /// Specializes <paramref name="classSym"/> with the given actual arguments.
    /// <paramref name="useScope"/> is the scope a value argument is evaluated in (the
    /// use site).
    ///
    /// Returns the canonical class type together with any specialization
    /// diagnostics (unknown/duplicate/extra/missing parameter, dependency cycle).
    /// </summary>
    public HdlSpecializationResult Specialize(
        HdlSymbol classSym,
        ClassDeclarationSyntax decl,
        IReadOnlyList<ClassSpecializationArgSyntax> args,
        HdlScope useScope,
        int line,
        int column)
    {
        // The list is built fresh on every call, so a cache hit still reports this use site's own
        // binding errors.
        var errors = new List<HdlSpecializationError>();
        var boundArgs = BindArguments(decl, args, useScope, classSym, line, column, errors);

        // The key carries the declaring scope path, so same-named classes in different scopes get
        // different keys. For example, class C in scope top/pkg with #(int, 2*2) gives
        // "top/pkg::C#(int,4)".
        string key = BuildCacheKey(classSym, boundArgs);
        if (_cache.TryGetValue(key, out var hit))
            return new HdlSpecializationResult { Type = hit, Errors = errors };

        // Add returns false only when this exact key is still being built by an enclosing call.
        if (!_inProgress.Add(key))
        {
            // This very specialization is already being built. Terminate with an
            // error type; record diagnostic once.
            var cycleType = HdlErrorType.From(
                "SV1800_0146", SemanticDiagnosticIdForCycle, line, column,
                "class parameter dependency cycle in '" + classSym.Name + "'");
            // The cycle's error type is cached under the key, so a later request returns it as an
            // ordinary hit and the cycle diagnostic is added only this once.
            _cache[key] = cycleType;
            errors.Add(new HdlSpecializationError(SemanticDiagnosticIdForCycle,
                $"Class '{classSym.Name}' has a parameter dependency cycle.", line, column));
            return new HdlSpecializationResult { Type = cycleType, Errors = errors };
        }

        try
        {
            var spec = new HdlCanonicalType
            {
                Category = HdlTypeCategory.Class,
                Width = HdlTypeWidth.NotApplicable,
                ClassSpecializationArgs = boundArgs,
                SourceDeclarationName = classSym.Name,
                SourceLine = classSym.Line,
                SourceColumn = classSym.Column,
            };
            // The result is cached before returning, so every later call with an equal key reuses
            // this same instance.
            _cache[key] = spec;
            return new HdlSpecializationResult { Type = spec, Errors = errors };
        }
        finally
        {
            // This runs on both return and exception. Without it, a key left behind after a throw
            // would be reported as a cycle on its next request.
            _inProgress.Remove(key);
        }
    }

    /// <summary>
    /// Binds the use-site arguments to the class's formal parameters, in order, by
    /// position or by name. Returns one bound argument per formal (normalized text, or
    /// the default's text) and reports misbinding problems.
    ///
    /// Positional arguments fill the leading formals in order; a named argument targets
    /// the formal with that exact name and may follow positionals. Once a named argument
    /// appears, a later positional argument is an error (it has no unambiguous target).
    /// </summary>
    private static List<string> BindArguments(
        ClassDeclarationSyntax decl,
        IReadOnlyList<ClassSpecializationArgSyntax> args,
        HdlScope useScope,
        HdlSymbol classSym,
        int line,
        int column,
        List<HdlSpecializationError> errors)
    {
        var formals = decl.Parameters;
        // Slots are indexed by formal position, and named and positional arguments write into the
        // same array.
        var bound = new string[formals.Count];   // null = not yet bound
        bool seenNamed = false;
        var namedSeen = new HashSet<string>(StringComparer.Ordinal);
        // This advances only for positional arguments, so it stays equal to the number of leading
        // formals filled by position.
        int positionalSlot = 0;

        foreach (var arg in args)
        {
            if (arg.IsNamed)
            {
                seenNamed = true;
                int idx = IndexOfFormal(formals, arg.Name);
                if (idx < 0)
                {
                    errors.Add(new HdlSpecializationError(
                        SemanticDiagnosticIdForUnknownParam,
                        $"Class '{classSym.Name}' has no parameter named '{arg.Name}'.",
                        arg.Line, arg.Column));
                    // An unknown name binds nothing, and the remaining arguments are still
                    // processed so all problems get reported.
                    continue;
                }
                // The duplicate check covers named arguments only, and the first occurrence keeps
                // the slot.
                if (!namedSeen.Add(arg.Name))
                {
                    errors.Add(new HdlSpecializationError(
                        SemanticDiagnosticIdForDuplicateParam,
                        "Parameter '" + arg.Name + "' is supplied more than once.",
                        arg.Line, arg.Column));
                    continue;
                }
                bound[idx] = Normalize(arg, useScope, formals[idx].IsTypeParameter);
            }
            else if (seenNamed)
            {
                // The argument is reported and dropped, so it occupies no slot.
                errors.Add(new HdlSpecializationError(
                    SemanticDiagnosticIdForPositionalAfterNamed,
                    "A positional specialization argument cannot follow a named argument.",
                    arg.Line, arg.Column));
            }
            else if (positionalSlot >= formals.Count)
            {
                errors.Add(new HdlSpecializationError(
                    SemanticDiagnosticIdForTooManyArgs,
                    $"Class '{classSym.Name}' takes {formals.Count} parameter(s), but more were supplied.",
                    arg.Line, arg.Column));
            }
            else
            {
                bound[positionalSlot] = Normalize(arg, useScope, formals[positionalSlot].IsTypeParameter);
                positionalSlot++;
            }
        }

        // There is exactly one entry per formal, in declaration order, so every key for a class
        // lists the same number of arguments.
        var actual = new List<string>(formals.Count);
        for (int i = 0; i < formals.Count; i++)
        {
            if (bound[i] != null)
            {
                actual.Add(bound[i]!);
            }
            else if (formals[i].HasDefault)
            {
                // Defaults are whitespace-normalized only and are not folded through the constant
                // evaluator.
                actual.Add(NormalizeText(formals[i].DefaultText));
            }
            else
            {
                errors.Add(new HdlSpecializationError(
                    SemanticDiagnosticIdForMissingArg,
                    $"Class '{classSym.Name}' parameter '{formals[i].Name}' has no argument and no default value.",
                    line, column));
                // The placeholder keeps later arguments in their own positions within the key.
                actual.Add("<missing>");
            }
        }
        return actual;
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, and the first formal with the name wins.
    /// </summary>
    private static int IndexOfFormal(IReadOnlyList<ClassParameterSyntax> formals, string name)
    {
        for (int i = 0; i < formals.Count; i++)
            if (string.Equals(formals[i].Name, name, StringComparison.Ordinal))
                return i;
        return -1;
    }

    /// <summary>
    /// Normalizes one actual argument. A constant VALUE parameter is folded through the
    /// constant evaluator so <c>#(4)</c>, <c>#(2*2)</c>, and <c>#(4 + 0)</c> all yield the
    /// same key. A type parameter, or any argument the evaluator cannot fold, falls back
    /// to whitespace-normalized source text.
    /// </summary>
    private static string Normalize(
        ClassSpecializationArgSyntax arg,
        HdlScope useScope,
        bool isTypeParameter)
    {
        // Type parameters and arguments without a parsed expression skip folding and are keyed by
        // their text.
        if (!isTypeParameter && arg.Expression != null)
        {
            var folded = HdlConstantEvaluator.Evaluate(arg.Expression, useScope);
            // Invariant culture keeps the key text independent of the current thread culture.
            if (folded.IsKnown)
                return folded.Value.ToString(CultureInfo.InvariantCulture);
        }
        return NormalizeText(arg.ArgText);
    }

    /// <summary>
    /// Splitting on null separates on any whitespace and drops empty pieces, so "logic   [7:0]"
    /// becomes "logic [7:0]".
    /// </summary>
    private static string NormalizeText(string text)
        => string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static string BuildCacheKey(HdlSymbol classSym, IReadOnlyList<string> boundArgs)
        => $"{ScopePath(classSym.DeclaringScope)}::{classSym.Name}#({string.Join(",", boundArgs)})";

    private static string ScopePath(HdlScope? scope)
    {
        // A class with no declaring scope gets a key starting directly with "::".
        if (scope is null) return "";
        var parts = new List<string>();
        for (var s = scope; s is not null; s = s.Parent)
            if (s.Name.Length > 0) parts.Add(s.Name);
        // Names are collected innermost first, so they are reversed to read outermost first, e.g.
        // "top/pkg".
        parts.Reverse();
        return string.Join("/", parts);
    }
}
