/*
 * Computes the packed width, dimensions, signedness and constant value of declared symbols, and
 * the self-determined type of expressions, from the scopes of a symbol table. ResolveAll walks
 * every scope and fills each symbol's TypeInfo through ResolveSymbolType. That method splits a
 * type into an element part and the symbol's own packed ranges, which CombineWidth then merges.
 * The element comes from the words of DataTypeText, from a struct's fields, or from a named
 * typedef found with ResolveTypeName. One visiting set is passed through the recursive calls, so a
 * type that refers back to itself ends as an unresolved width instead of recursing forever.
 * Expression typing goes through Shape, which dispatches on the syntax node and reuses symbol
 * types, struct field widths and interface modport lookups, with constants taken from
 * HdlConstantEvaluator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalnoLor.HdlEngine.Constants;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Types;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>
/// Resolves declared types: the packed width, dimensions and signedness of each symbol (through
/// typedefs, enums and packed structs), the values of parameters and enum members, type names
/// (package-qualified too), struct fields, interface members, and the self-determined type of
/// an expression (IEEE 1364 5.4, IEEE 1800 11.6).
/// </summary>
internal static class HdlTypeResolver
{
    /// <summary>
    /// Words that TypeWords drops before choosing the type word, so `input logic signed` leaves
    /// only `logic`; SplitInterfaceTypeText also refuses them as interface names.
    /// </summary>
    private static readonly HashSet<string> Qualifiers = new(StringComparer.Ordinal)
    {
        "input", "output", "inout", "ref", "parameter", "localparam", "specparam", "const", "var",
        "static", "automatic", "signed", "unsigned", "packed", "rand", "randc", "local", "protected",
        "typedef", "interconnect", "vectored", "scalared",
    };

    /// <summary>
    /// Element widths of built-in keywords. Net kinds count as one bit unless a data type follows
    /// them, which ElementType checks. Membership here also stops the typedef chasing in
    /// ChaseToStructSymbol and ChaseFieldToStructSymbol.
    /// </summary>
    private static readonly Dictionary<string, int> BuiltInWidths = new(StringComparer.Ordinal)
    {
        ["bit"] = 1, ["logic"] = 1, ["reg"] = 1, ["byte"] = 8, ["shortint"] = 16, ["int"] = 32,
        ["integer"] = 32, ["longint"] = 64, ["time"] = 64, ["genvar"] = 32,
        ["wire"] = 1, ["tri"] = 1, ["wand"] = 1, ["wor"] = 1, ["tri0"] = 1, ["tri1"] = 1,
        ["supply0"] = 1, ["supply1"] = 1, ["triand"] = 1, ["trior"] = 1, ["trireg"] = 1, ["uwire"] = 1,
    };

    /// <summary>
    /// Built-in types that are signed unless the type text says `unsigned`; every other built-in
    /// defaults to unsigned.
    /// </summary>
    private static readonly HashSet<string> SignedByDefault = new(StringComparer.Ordinal)
    {
        "byte", "shortint", "int", "integer", "longint", "genvar",
    };

    /// <summary>
    /// Real types have no packed width; IsRealTypeText reports true when any word of a type text is
    /// one of these.
    /// </summary>
    private static readonly HashSet<string> RealTypes = new(StringComparer.Ordinal) { "real", "realtime", "shortreal" };

    /// <summary>
    /// Types with no integral width: an element of one of these gets an unresolved width with a
    /// null reason and unknown sign.
    /// </summary>
    private static readonly HashSet<string> NonIntegralTypes = new(StringComparer.Ordinal)
    {
        "string", "event", "chandle", "void", "class", "module", "interface", "task", "function",
    };

    // ── whole symbol table ────────────────────────────────────────────

    /// <summary>Gives every symbol of the table its resolved <see cref="HdlSymbol.TypeInfo"/>.</summary>
    public static void ResolveAll(SymbolTableResult symbols, CancellationToken cancellationToken = default)
    {
        // A scope listed more than once among children is processed only once; an explicit stack
        // replaces recursion, so deep scope nesting does not grow the call stack.
        var seen = new HashSet<HdlScope>();
        var pending = new Stack<HdlScope>();
        pending.Push(symbols.FileScope);
        while (pending.Count > 0)
        {
            // Cancellation is checked once per scope, before its symbols are resolved.
            cancellationToken.ThrowIfCancellationRequested();
            var scope = pending.Pop();
            if (!seen.Add(scope))
                continue;
            // A symbol whose TypeInfo is already set keeps it. ResolveSymbolType does not store
            // its results, so a typedef used by several symbols is resolved again for each use.
            foreach (var symbol in scope.Symbols)
                symbol.TypeInfo ??= ResolveSymbolType(symbol);
            foreach (var child in scope.Children)
                pending.Push(child);
        }
    }

    /// <summary>The resolved type of a declared symbol.</summary>
    public static HdlTypeInfo ResolveSymbolType(HdlSymbol symbol) =>
        ResolveSymbolType(symbol, new HashSet<HdlSymbol>());

    /// <summary>
    /// The visiting set holds the symbols on the current resolution path; it is shared with
    /// ElementFromName, ResolveFieldWidth and ConstantValueOf so that cycles across typedef chains
    /// are caught.
    /// </summary>
    private static HdlTypeInfo ResolveSymbolType(HdlSymbol symbol, HashSet<HdlSymbol> visiting)
    {
        // Re-entering a symbol already on the path, as in `typedef a_t b_t;` and `typedef b_t
        // a_t;`, returns an unresolved width instead of recursing.
        if (!visiting.Add(symbol))
            return new HdlTypeInfo { PackedWidth = HdlWidthInfo.Unresolved("its type refers back to itself") };
        try
        {
            var scope = symbol.DeclaringScope;
            // The element type is resolved first; the symbol's own packed ranges are then
            // evaluated in its declaring scope and multiplied onto it.
            var element = ElementType(symbol, scope, visiting);
            var dims = PackedRanges(symbol.RangeExpression, symbol.PackedDimensions);
            var dimInfos = dims.Select(d => EvaluateRange(d, scope)).ToList();
            // The textual range is parsed only when no range syntax exists, and only when it is a
            // plain integer range such as `[7:0]`.
            if (dims.Count == 0 && symbol.RangeText.Length > 0 && ParseNumericRange(symbol.RangeText) is { } textual)
                dimInfos.Add(textual);

            var width = CombineWidth(element.Width, dimInfos, symbol.RangeText);
            var signedness = element.Signedness;
            var constant = ConstantValueOf(symbol, visiting);
            // Applies only to a parameter with no type word and no sign keyword, a known value and
            // no packed range; `parameter P = 8'hFF` would take 8 bits from its literal.
            // EmptyScope stands in when the parameter has no declaring scope.
            if (IsParameter(symbol) && !HasExplicitType(symbol) && constant.IsKnown && dimInfos.Count == 0)
            {
                // An untyped parameter takes the size and sign of its value.
                var valueInfo = ResolveExpressionType(symbol.ValueExpression, scope ?? EmptyScope);
                // The element width stays when the value's width is unknown, but the sign is
                // always replaced by the value's sign.
                if (valueInfo.Width.IsKnown)
                    width = valueInfo.Width;
                signedness = valueInfo.Signedness;
            }

            // The list of all unpacked dimensions is preferred; otherwise the single unpacked
            // expression is used, and otherwise the list is empty.
            var unpacked = symbol.AllUnpackedDimensions.Count > 0
                ? symbol.AllUnpackedDimensions.Select(d => UnpackedOf(d, scope)).ToList()
                : symbol.UnpackedDimensionExpression is { } single
                    ? new List<HdlUnpackedDimension> { UnpackedOf(single, scope) }
                    : new List<HdlUnpackedDimension>();

            // With no own ranges, PackedDimensions falls back to the element's dimensions, so a
            // variable of a packed-array typedef keeps the typedef's ranges for later selects.
            // HasUnpackedDimension is also true when only the dimension text is present.
            return new HdlTypeInfo
            {
                PackedWidth = width,
                PackedDimensions = dimInfos.Count > 0 ? dimInfos : element.Dimensions,
                Signedness = signedness,
                ConstantValue = constant,
                HasUnpackedDimension = unpacked.Count > 0 || symbol.UnpackedDimensionText.Length > 0,
                UnpackedDimensions = unpacked,
                UnpackedDimensionText = symbol.UnpackedDimensionText,
            };
        }
        finally
        {
            // Removing the symbol in finally means a type used twice on separate branches, such as
            // two struct fields of the same typedef, is not mistaken for a cycle.
            visiting.Remove(symbol);
        }
    }

    /// <summary>
    /// The width and sign of one element, plus the packed dimensions inherited from a named type.
    /// </summary>
    private readonly record struct Element(HdlWidthInfo Width, HdlSignedness Signedness, IReadOnlyList<HdlWidthInfo> Dimensions);

    /// <summary>The width and sign of one element of the symbol's type, before its own packed ranges.</summary>
    private static Element ElementType(HdlSymbol symbol, HdlScope? scope, HashSet<HdlSymbol> visiting)
    {
        var words = TypeWords(symbol.DataTypeText);
        var explicitSign = SignednessIn(symbol.DataTypeText);

        // A struct's element width is the sum of its field widths; a struct counts as packed when
        // its type text contains `packed`, and an unpacked struct has no packed width.
        if (symbol.StructFields != null)
        {
            bool packed = words.Contains("packed") || symbol.DataTypeText.Contains("packed", StringComparison.Ordinal);
            if (!packed)
                return new Element(HdlWidthInfo.Unresolved("an unpacked struct has no packed width"), HdlSignedness.Unsigned, Array.Empty<HdlWidthInfo>());
            // As a worked case, fields of 8 and 1 bits give 9. The first field with an unknown
            // width makes the whole struct unresolved, and the reason names that field.
            int total = 0;
            foreach (var field in symbol.StructFields)
            {
                var fw = ResolveFieldWidth(field, scope, visiting);
                if (!fw.IsKnown)
                    return new Element(HdlWidthInfo.Unresolved($"the width of field '{field.Name}' is not known"), explicitSign ?? HdlSignedness.Unsigned, Array.Empty<HdlWidthInfo>());
                total += fw.BitWidth;
            }
            return new Element(HdlWidthInfo.Known(total), explicitSign ?? HdlSignedness.Unsigned, Array.Empty<HdlWidthInfo>());
        }

        // Kinds without a data width return a null reason. Integer is 32 bits and signed unless
        // `unsigned` is written; a genvar is always 32 bits and signed.
        switch (symbol.Kind)
        {
            case HdlSymbolKind.Module or HdlSymbolKind.Instance or HdlSymbolKind.Task or HdlSymbolKind.Package
                or HdlSymbolKind.Class or HdlSymbolKind.Property or HdlSymbolKind.Sequence or HdlSymbolKind.Checker
                or HdlSymbolKind.Constraint or HdlSymbolKind.Covergroup or HdlSymbolKind.Program or HdlSymbolKind.Clocking
                or HdlSymbolKind.Event:
                return new Element(HdlWidthInfo.Unresolved(null), HdlSignedness.Unknown, Array.Empty<HdlWidthInfo>());
            case HdlSymbolKind.Integer:
                return new Element(HdlWidthInfo.Known(32), explicitSign ?? HdlSignedness.Signed, Array.Empty<HdlWidthInfo>());
            case HdlSymbolKind.Genvar:
                return new Element(HdlWidthInfo.Known(32), HdlSignedness.Signed, Array.Empty<HdlWidthInfo>());
        }

        // The first remaining type word decides the element type; any later words are ignored
        // except after a net keyword.
        string? typeWord = words.FirstOrDefault();
        if (typeWord == null)
        {
            // No data type: an implicit net, port or enum base is a single bit (a bare enum is int).
            if (symbol.Kind == HdlSymbolKind.Enum)
                return new Element(HdlWidthInfo.Known(32), explicitSign ?? HdlSignedness.Signed, Array.Empty<HdlWidthInfo>());
            return new Element(HdlWidthInfo.Known(1), explicitSign ?? HdlSignedness.Unsigned, Array.Empty<HdlWidthInfo>());
        }

        // `wire logic` or `wire my_t` uses the second word, while a bare `wire` is one bit. An
        // explicit sign keyword overrides the keyword's default sign.
        if (BuiltInWidths.TryGetValue(typeWord, out int bits))
        {
            // A net declared with a data type (`wire logic`, `wire my_t`) takes the data type's width.
            if (words.Count > 1 && IsNetKeyword(typeWord))
                return ElementFromName(words[1], symbol, scope, explicitSign, visiting);
            var sign = explicitSign ?? (SignedByDefault.Contains(typeWord) ? HdlSignedness.Signed : HdlSignedness.Unsigned);
            return new Element(HdlWidthInfo.Known(bits), sign, Array.Empty<HdlWidthInfo>());
        }
        if (RealTypes.Contains(typeWord))
            return new Element(HdlWidthInfo.Unresolved("a real value has no packed width"), HdlSignedness.Signed, Array.Empty<HdlWidthInfo>());
        // struct, union and enum words reaching this point have no field list on the symbol, so
        // their width is left unresolved.
        if (NonIntegralTypes.Contains(typeWord) || typeWord is "struct" or "union" or "enum")
            return new Element(HdlWidthInfo.Unresolved(null), HdlSignedness.Unknown, Array.Empty<HdlWidthInfo>());

        // Any other word is taken as a type name and looked up from the symbol's declaring scope.
        return ElementFromName(typeWord, symbol, scope, explicitSign, visiting);
    }

    /// <summary>
    /// The explicit sign overrides a typedef's sign, and the typedef's packed dimensions carry
    /// over. A name that resolves to the symbol itself, or does not resolve, gives an unresolved
    /// width naming the type.
    /// </summary>
    private static Element ElementFromName(string typeName, HdlSymbol symbol, HdlScope? scope, HdlSignedness? explicitSign,
        HashSet<HdlSymbol> visiting)
    {
        if (BuiltInWidths.TryGetValue(typeName, out int bits))
        {
            var sign = explicitSign ?? (SignedByDefault.Contains(typeName) ? HdlSignedness.Signed : HdlSignedness.Unsigned);
            return new Element(HdlWidthInfo.Known(bits), sign, Array.Empty<HdlWidthInfo>());
        }
        var typeSymbol = scope == null ? null : ResolveTypeName(typeName, scope);
        if (typeSymbol == null || ReferenceEquals(typeSymbol, symbol))
            return new Element(HdlWidthInfo.Unresolved($"type '{typeName}' is not resolved"), explicitSign ?? HdlSignedness.Unknown, Array.Empty<HdlWidthInfo>());
        // The visiting set is passed on, so cycle detection spans the whole typedef chain.
        var info = typeSymbol.TypeInfo ?? ResolveSymbolType(typeSymbol, visiting);
        return new Element(info.PackedWidth, explicitSign ?? info.Signedness, info.PackedDimensions);
    }

    /// <summary>
    /// Multiplies the element width by the width of each dimension. An 8-bit element with one
    /// dimension of width 4 gives 32. With no dimensions, the element is returned unchanged.
    /// </summary>
    private static HdlWidthInfo CombineWidth(HdlWidthInfo element, IReadOnlyList<HdlWidthInfo> dims, string rangeText)
    {
        if (dims.Count == 0)
            return element;
        if (!element.IsKnown)
            return HdlWidthInfo.Unresolved(element.UnknownReason);
        // The product is accumulated in a long and rejected once it exceeds int.MaxValue, before
        // the cast at the end.
        long total = element.BitWidth;
        foreach (var d in dims)
        {
            // An unknown dimension reports the declared range text when there is one, else that
            // dimension's own reason.
            if (!d.IsKnown)
                return HdlWidthInfo.Unresolved(rangeText.Length > 0 ? $"declared {rangeText}" : d.UnknownReason);
            total *= d.BitWidth;
        }
        if (total > int.MaxValue)
            return HdlWidthInfo.Unresolved("the width is too large");
        // A single range over a one-bit element keeps its msb/lsb values.
        if (dims.Count == 1 && element.BitWidth == 1)
            return dims[0];
        return HdlWidthInfo.Known((int)total);
    }

    /// <summary>
    /// Gives the constant value of enum literals and parameters only. Every other kind is unknown.
    /// </summary>
    private static HdlResolvedValue ConstantValueOf(HdlSymbol symbol, HashSet<HdlSymbol> visiting)
    {
        if (symbol.Kind == HdlSymbolKind.EnumLiteral)
        {
            // An explicit `= value` on an enum literal wins. Otherwise the literal's value is its
            // base literal's value plus its implicit offset, so a base value of 4 with offset 2
            // gives 6.
            if (symbol.ValueExpression != null)
                return Evaluate(symbol.ValueExpression, symbol.DeclaringScope);
            if (symbol.EnumBaseLiteral is { } baseLiteral)
            {
                // A base literal already on the resolution path makes the value unknown rather
                // than recursing into it.
                if (visiting.Contains(baseLiteral))
                    return HdlResolvedValue.Unknown;
                var baseValue = (baseLiteral.TypeInfo ?? ResolveSymbolType(baseLiteral, visiting)).ConstantValue;
                return baseValue.IsKnown ? HdlResolvedValue.Known(baseValue.Value + symbol.EnumImplicitOffset) : HdlResolvedValue.Unknown;
            }
            // With no base literal, the offset itself is the value, so offset 2 gives 2.
            return HdlResolvedValue.Known(symbol.EnumImplicitOffset);
        }
        if (IsParameter(symbol) && symbol.ValueExpression != null)
            return Evaluate(symbol.ValueExpression, symbol.DeclaringScope);
        return HdlResolvedValue.Unknown;
    }

    private static HdlResolvedValue Evaluate(ExpressionSyntax expression, HdlScope? scope) =>
        HdlConstantEvaluator.Evaluate(expression, scope);

    /// <summary>
    /// Plain, local and class parameters are the kinds whose values are evaluated and whose
    /// references keep a constant in ResolveExpressionType.
    /// </summary>
    private static bool IsParameter(HdlSymbol symbol) =>
        symbol.Kind is HdlSymbolKind.Parameter or HdlSymbolKind.LocalParam or HdlSymbolKind.ClassParameter;

    /// <summary>
    /// A sign keyword alone counts as an explicit type, so `parameter signed P = 5` keeps the
    /// element's width instead of the value's width.
    /// </summary>
    private static bool HasExplicitType(HdlSymbol symbol) =>
        TypeWords(symbol.DataTypeText).Count > 0 || SignednessIn(symbol.DataTypeText) != null;

    // ── names ─────────────────────────────────────────────────────────

    /// <summary>
    /// The symbol a (possibly package-qualified, <c>pkg::name</c>) name means in a scope; any named
    /// symbol, not only a type. Null when nothing declares it.
    /// </summary>
    public static HdlSymbol? ResolveTypeName(string name, HdlScope scope)
    {
        // Returns null for a null scope or a blank name, so callers need not check either one.
        if (scope == null || string.IsNullOrWhiteSpace(name))
            return null;
        string text = name.Trim();
        // The last `::` splits the name, so in `a::b::T` the member is `T` and the qualifier is
        // `a::b`.
        int colons = text.LastIndexOf("::", StringComparison.Ordinal);
        if (colons < 0)
            return scope.Resolve(text);
        string member = text[(colons + 2)..].Trim();
        string qualifier = text[..colons].Trim();
        // A name like `::T` or `$unit::T` is looked for first in the root scope of the tree, and
        // then by normal lexical lookup.
        if (qualifier.Length == 0 || qualifier == "$unit")
            return RootOf(scope).FindLocal(member) ?? scope.Resolve(member);
        // Only the last segment of the qualifier is used as the package name, so `a::b::T`
        // searches for package `b`.
        int inner = qualifier.LastIndexOf("::", StringComparison.Ordinal);
        string packageName = inner >= 0 ? qualifier[(inner + 2)..] : qualifier;
        var package = FindPackageScope(scope, packageName);
        if (package != null)
            return package.FindExported(member);
        // A class scope resolution (`cls::member`).
        var owner = scope.Resolve(packageName)?.ClassScope;
        return owner?.ResolveClassMember(member, out _);
    }

    /// <summary>The package scope of the given name visible from a scope (declared in the file or imported from another).</summary>
    public static HdlScope? FindPackageScope(HdlScope scope, string packageName) =>
        FindTopLevelScope(scope, packageName, HdlScopeKind.Package);

    /// <summary>The interface scope of the given name declared in the file.</summary>
    public static HdlScope? FindInterfaceScope(HdlScope scope, string interfaceName) =>
        FindTopLevelScope(scope, interfaceName, HdlScopeKind.Interface);

    /// <summary>
    /// Walks outwards from the scope. At each level it checks the scope itself and then its direct
    /// children for the kind and name, so a package declared beside the enclosing module is found
    /// from deep inside it.
    /// </summary>
    private static HdlScope? FindTopLevelScope(HdlScope scope, string name, HdlScopeKind kind)
    {
        if (scope == null || string.IsNullOrEmpty(name))
            return null;
        for (var s = scope; s != null; s = s.Parent)
        {
            if (s.Kind == kind && s.Name == name)
                return s;
            foreach (var child in s.Children)
            {
                if (child.Kind == kind && string.Equals(child.Name, name, StringComparison.Ordinal))
                    return child;
            }
        }
        return null;
    }

    /// <summary>
    /// Splits an interface port type (<c>bus_if</c> or <c>bus_if.master</c>) into interface and modport;
    /// null when the text is a built-in or multi-word type.
    /// </summary>
    public static (string InterfaceName, string? ModportName)? SplitInterfaceTypeText(string? typeText)
    {
        // Rejects text containing spaces, brackets or `::`, so only a single bare name or
        // `name.modport` is accepted.
        string text = (typeText ?? "").Trim();
        if (text.Length == 0 || text.Contains(' ') || text.Contains('[') || text.Contains("::", StringComparison.Ordinal))
            return null;
        // `bus_if.master` splits into `bus_if` and `master`. `bus_if.` is rejected because the
        // modport is empty, and `a.b.c` is rejected because `b.c` is not an identifier.
        int dot = text.IndexOf('.');
        string name = dot >= 0 ? text[..dot] : text;
        string? modport = dot >= 0 ? text[(dot + 1)..] : null;
        if (name.Length == 0 || !IsIdentifier(name) || (modport != null && (modport.Length == 0 || !IsIdentifier(modport))))
            return null;
        // Built-in, real, non-integral and qualifier words are refused, so `logic` or `int` is
        // never taken for an interface.
        if (BuiltInWidths.ContainsKey(name) || RealTypes.Contains(name) || NonIntegralTypes.Contains(name) || Qualifiers.Contains(name))
            return null;
        return (name, modport);
    }

    public static bool IsRealTypeText(string? typeText) =>
        (typeText ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Any(RealTypes.Contains);

    // ── structs and interfaces ────────────────────────────────────────

    /// <summary>The packed width of one struct field, through its type and ranges.</summary>
    public static HdlWidthInfo ResolveFieldWidth(HdlStructFieldInfo field, HdlScope? scope, HashSet<HdlSymbol> visiting)
    {
        // Follows the same order as ElementType for one field: no type word means one bit, then
        // built-ins, then non-integral types, then named types. It takes no account of net
        // keywords or struct fields.
        var words = TypeWords(field.TypeText);
        var sign = SignednessIn(field.TypeText);
        HdlWidthInfo element;
        string? typeWord = words.FirstOrDefault();
        if (typeWord == null)
            element = HdlWidthInfo.Known(1);
        else if (BuiltInWidths.TryGetValue(typeWord, out int bits))
            element = HdlWidthInfo.Known(bits);
        else if (RealTypes.Contains(typeWord) || NonIntegralTypes.Contains(typeWord))
            element = HdlWidthInfo.Unresolved($"'{typeWord}' has no packed width");
        else
        {
            var typeSymbol = scope == null ? null : ResolveTypeName(typeWord, scope);
            // A named type already on the visiting path is treated as unresolved, which stops a
            // struct that contains itself.
            if (typeSymbol == null || visiting.Contains(typeSymbol))
                element = HdlWidthInfo.Unresolved($"type '{typeWord}' is not resolved");
            else
                element = (typeSymbol.TypeInfo ?? ResolveSymbolType(typeSymbol, visiting)).PackedWidth;
        }
        // Field ranges are combined with empty range text, so an unknown range reports its own
        // reason.
        var dims = PackedRanges(field.RangeExpression, field.PackedDimensions).Select(d => EvaluateRange(d, scope)).ToList();
        return CombineWidth(element, dims, "");
    }

    /// <summary>The struct symbol a symbol denotes or is declared with, following typedefs.</summary>
    public static HdlSymbol? ChaseToStructSymbol(HdlSymbol symbol, HdlScope scope, HashSet<HdlSymbol> visiting)
    {
        // Follows the first type word from each symbol, looked up in that symbol's declaring
        // scope, until it reaches a symbol with struct fields. A missing type word, a built-in
        // word or a repeated symbol ends the chase with null. The visiting set is added to and
        // never cleared; callers in this file pass a fresh set.
        for (var current = symbol; current != null;)
        {
            if (current.StructFields != null)
                return current;
            if (!visiting.Add(current))
                return null;
            string? typeWord = TypeWords(current.DataTypeText).FirstOrDefault();
            if (typeWord == null || BuiltInWidths.ContainsKey(typeWord))
                return null;
            current = ResolveTypeName(typeWord, current.DeclaringScope ?? scope);
        }
        return null;
    }

    /// <summary>The struct symbol a field's declared type names, when the field is itself a struct.</summary>
    public static HdlSymbol? ChaseFieldToStructSymbol(HdlStructFieldInfo field, HdlScope scope, HashSet<HdlSymbol> visiting)
    {
        // A field of built-in type, or with no type word, is never a struct.
        string? typeWord = TypeWords(field.TypeText).FirstOrDefault();
        if (typeWord == null || BuiltInWidths.ContainsKey(typeWord))
            return null;
        var typeSymbol = ResolveTypeName(typeWord, scope);
        return typeSymbol == null ? null : ChaseToStructSymbol(typeSymbol, scope, visiting);
    }

    /// <summary>The struct type behind an expression that names a struct value (<c>s</c>, <c>s.inner</c>, <c>arr[i]</c>).</summary>
    public static HdlSymbol? TryResolveStructSymbol(ExpressionSyntax? target, HdlScope scope)
    {
        // Recurses through the target. For `s.inner`, it finds the struct of `s`, then the field
        // `inner`, then the struct type of that field. Bit selects and parentheses are looked
        // through, so `arr[i]` has the struct type of `arr`.
        switch (target)
        {
            case IdentifierExpressionSyntax id:
                var symbol = scope.Resolve(id.Name);
                return symbol == null ? null : ChaseToStructSymbol(symbol, scope, new HashSet<HdlSymbol>());
            case ScopedNameSyntax scoped:
                var scopedSymbol = ResolveTypeName(scoped.FullName, scope);
                return scopedSymbol == null ? null : ChaseToStructSymbol(scopedSymbol, scope, new HashSet<HdlSymbol>());
            case MemberAccessExpressionSyntax member:
                var outer = TryResolveStructSymbol(member.Target, scope);
                var field = outer?.StructFields?.FirstOrDefault(f => f.Name == member.MemberName);
                // The field's type name is looked up in the scope where the outer struct was
                // declared, so it resolves where the struct was written rather than where it is
                // used.
                return field == null ? null : ChaseFieldToStructSymbol(field, outer!.DeclaringScope ?? scope, new HashSet<HdlSymbol>());
            case BitSelectExpressionSyntax select:
                return TryResolveStructSymbol(select.Target, scope);
            case ParenthesizedExpressionSyntax paren:
                return TryResolveStructSymbol(paren.Inner, scope);
            default:
                return null;
        }
    }

    /// <summary>
    /// For <c>port.member</c> on an interface port: the interface, the modport the port views it
    /// through, the member's signal and its modport entry. Null when the target is not an interface port.
    /// </summary>
    public static (string InterfaceName, string? ModportName, HdlModportInfo? Modport, HdlSymbol? Signal, HdlModportEntryInfo? Entry)?
        TryResolveInterfaceMember(ExpressionSyntax? target, string memberName, HdlScope scope)
    {
        // Only a plain identifier target can be an interface port; any other shape returns null.
        if (target is not IdentifierExpressionSyntax id)
            return null;
        var port = scope.Resolve(id.Name);
        if (port == null)
            return null;
        // The port's type text must be `if_name` or `if_name.modport`, and the interface must be
        // declared at some level above the current scope.
        var split = SplitInterfaceTypeText(port.DataTypeText);
        if (split == null)
            return null;
        var (interfaceName, modportName) = split.Value;
        var interfaceScope = FindInterfaceScope(scope, interfaceName);
        if (interfaceScope == null)
            return null;
        // Modport is null when no modport is named or the name is unknown. Entry is null when the
        // modport does not list the member. The signal is looked up directly in the interface
        // scope, whatever the modport says.
        HdlModportInfo? modport = modportName != null && interfaceScope.Modports.TryGetValue(modportName, out var mp) ? mp : null;
        var signal = interfaceScope.FindLocal(memberName);
        var entry = modport?.Entries.FirstOrDefault(e => string.Equals(e.SignalName, memberName, StringComparison.Ordinal));
        return (interfaceName, modportName, modport, signal, entry);
    }

    // ── expressions ───────────────────────────────────────────────────

    /// <summary>The self-determined width, sign and constant value of an expression in a scope.</summary>
    public static HdlExpressionInfo ResolveExpressionType(ExpressionSyntax? expression, HdlScope scope)
    {
        // A null expression or scope returns HdlExpressionInfo.Unknown without any work.
        if (expression == null || scope == null)
            return HdlExpressionInfo.Unknown;
        var shape = Shape(expression, scope);
        // A direct reference to a non-parameter, non-enum-literal symbol gets an unknown value
        // without calling the evaluator. Any other expression, including parenthesised ones, is
        // evaluated.
        var constant = shape.Symbol is { } s && !IsParameter(s) && s.Kind != HdlSymbolKind.EnumLiteral
            ? HdlResolvedValue.Unknown
            : Evaluate(expression, scope);
        return new HdlExpressionInfo(shape.Width, shape.Signedness, constant, shape.Packed, shape.Unpacked, shape.Symbol);
    }

    /// <summary>
    /// The width, sign and any remaining packed and unpacked dimensions of an expression. Symbol is
    /// set only when the expression is a direct name.
    /// </summary>
    private sealed record ExprShape(
        HdlWidthInfo Width,
        HdlSignedness Signedness,
        IReadOnlyList<HdlWidthInfo>? Packed = null,
        IReadOnlyList<HdlUnpackedDimension>? Unpacked = null,
        HdlSymbol? Symbol = null);

    /// <summary>
    /// The shape returned for nodes this resolver does not handle, such as user function calls.
    /// </summary>
    private static readonly ExprShape UnknownShape = new(HdlWidthInfo.Unknown, HdlSignedness.Unknown);

    /// <summary>
    /// By default a one-bit unsigned shape. Results of comparisons, concatenations and selects are
    /// built with it.
    /// </summary>
    private static ExprShape Bit(int bits = 1, HdlSignedness sign = HdlSignedness.Unsigned) => new(HdlWidthInfo.Known(bits), sign);

    private static ExprShape Shape(ExpressionSyntax expression, HdlScope scope)
    {
        switch (expression)
        {
            case LiteralExpressionSyntax literal:
            {
                // A literal with a width takes the parser's width and sign. A literal without one
                // is unknown, except that a real literal has a signed, unresolved width.
                var parsed = HdlConstLiteralParser.ParseToken(literal.Token);
                if (!parsed.Success || parsed.Value!.Width is not { } w)
                    return literal.Token.Kind is TokenKind.RealLiteral
                        ? new ExprShape(HdlWidthInfo.Unresolved("a real literal has no packed width"), HdlSignedness.Signed)
                        : UnknownShape;
                return Bit(w, parsed.Value.IsSigned ? HdlSignedness.Signed : HdlSignedness.Unsigned);
            }
            case IdentifierExpressionSyntax id:
                return SymbolShape(scope.Resolve(id.Name));
            case ScopedNameSyntax scoped:
                return SymbolShape(ResolveTypeName(scoped.FullName, scope));
            case ParenthesizedExpressionSyntax paren:
                // Clearing Symbol keeps `(x)` from counting as a direct reference, so
                // ResolveExpressionType evaluates it.
                return Shape(paren.Inner, scope) with { Symbol = null };
            case UnaryExpressionSyntax unary:
            {
                // Unary `+`, `-` and `~` keep the operand's width and sign. Every other unary
                // operator, such as a reduction or `!`, gives one unsigned bit.
                if (unary.Op is TokenKind.Plus or TokenKind.Minus or TokenKind.Tilde)
                {
                    var operand = Shape(unary.Operand, scope);
                    return new ExprShape(operand.Width, operand.Signedness);
                }
                return Bit();
            }
            case BinaryExpressionSyntax binary:
                return BinaryShape(binary, scope);
            case ConditionalExpressionSyntax conditional:
            {
                // The result is as wide as the wider branch, and signed only when both branches
                // are signed.
                var a = Shape(conditional.TrueExpression, scope);
                var b = Shape(conditional.FalseExpression, scope);
                return new ExprShape(MaxWidth(a.Width, b.Width), BothSigned(a, b));
            }
            case ConcatenationExpressionSyntax concat:
            {
                // Width is the sum of the item widths. Any unknown item makes it unresolved, and a
                // concatenation is unsigned.
                int total = 0;
                foreach (var item in concat.Items)
                {
                    var w = Shape(item, scope).Width;
                    if (!w.IsKnown)
                        return new ExprShape(HdlWidthInfo.Unresolved("a concatenated operand has an unknown width"), HdlSignedness.Unsigned);
                    total += w.BitWidth;
                }
                return Bit(total);
            }
            case ReplicationExpressionSyntax replication:
            {
                // `{4{2'b10}}` gives 4 × 2 = 8 bits. A count that is negative or not constant
                // leaves the width unresolved.
                var count = Evaluate(replication.Count, scope);
                var body = Shape(replication.Body, scope).Width;
                if (!count.IsKnown || !body.IsKnown || count.Value < 0)
                    return new ExprShape(HdlWidthInfo.Unresolved("the replication is not constant"), HdlSignedness.Unsigned);
                return Bit((int)(count.Value * body.BitWidth));
            }
            case BitSelectExpressionSyntax select:
                return SelectShape(Shape(select.Target, scope), 1);
            case PartSelectExpressionSyntax part:
            {
                // The width is the bound distance plus one, so both `[7:4]` and `[4:7]` select 4
                // elements.
                var msb = Evaluate(part.Msb, scope);
                var lsb = Evaluate(part.Lsb, scope);
                if (!msb.IsKnown || !lsb.IsKnown)
                    return new ExprShape(HdlWidthInfo.Unresolved("the part-select bounds are not constant"), HdlSignedness.Unsigned);
                return SelectShape(Shape(part.Target, scope), (int)Math.Abs(msb.Value - lsb.Value) + 1);
            }
            case IndexedPartSelectExpressionSyntax indexed:
            {
                // `[i +: 4]` selects 4 elements whatever `i` is, but the width must be a positive
                // constant.
                var width = Evaluate(indexed.Width, scope);
                if (!width.IsKnown || width.Value <= 0)
                    return new ExprShape(HdlWidthInfo.Unresolved("the indexed part-select width is not constant"), HdlSignedness.Unsigned);
                return SelectShape(Shape(indexed.Target, scope), (int)width.Value);
            }
            case MemberAccessExpressionSyntax member:
                return MemberShape(member, scope);
            case CastExpressionSyntax cast:
                return CastShape(cast, scope);
            case CallExpressionSyntax call:
                return CallShape(call, scope);
            default:
                return UnknownShape;
        }
    }

    /// <summary>
    /// Uses the stored TypeInfo when present; otherwise resolves the type afresh with a new
    /// visiting set.
    /// </summary>
    private static ExprShape SymbolShape(HdlSymbol? symbol)
    {
        if (symbol == null)
            return UnknownShape;
        var info = symbol.TypeInfo ?? ResolveSymbolType(symbol);
        return new ExprShape(info.PackedWidth, info.Signedness, info.PackedDimensions, info.UnpackedDimensions, symbol);
    }

    /// <summary>A select of <paramref name="count"/> elements of the target's first remaining dimension.</summary>
    private static ExprShape SelectShape(ExprShape target, int count)
    {
        // Unpacked dimensions are selected before packed ones; selecting more than one array
        // element gives no packed width.
        if (target.Unpacked is { Count: > 0 } unpacked)
        {
            // Indexing an array yields one element; the packed type is unchanged.
            return count == 1
                ? new ExprShape(target.Width, target.Signedness, target.Packed, unpacked.Skip(1).ToList())
                : new ExprShape(HdlWidthInfo.Unresolved("an array slice has no packed width"), HdlSignedness.Unsigned);
        }
        // Each element of the first packed dimension has total width divided by that dimension's
        // width. For `logic [3:0][7:0] a`, 32 / 4 = 8, so `a[1]` is 8 bits and `a[3:2]` is 16. The
        // dimensions left after the select drop the first one, and the result is unsigned.
        if (target.Packed is { Count: > 0 } packed && target.Width.IsKnown && packed[0].IsKnown && packed[0].BitWidth > 0)
        {
            int elementBits = target.Width.BitWidth / packed[0].BitWidth;
            return new ExprShape(HdlWidthInfo.Known(count * elementBits), HdlSignedness.Unsigned, packed.Skip(1).ToList());
        }
        // With no dimension information, each index selects one bit, so `v[5:2]` is 4 bits.
        return Bit(count);
    }

    private static ExprShape BinaryShape(BinaryExpressionSyntax binary, HdlScope scope)
    {
        // Comparisons and logical operators give one bit. Shifts and power take the width and sign
        // of the left operand only. Every other operator takes the wider operand and is signed
        // only when both are, so an 8-bit signed operand with a 4-bit unsigned one gives 8 bits
        // unsigned.
        switch (binary.Op)
        {
            case TokenKind.LessThan or TokenKind.LessEqual or TokenKind.GreaterThan or TokenKind.GreaterEqual
                or TokenKind.Equal or TokenKind.NotEqual or TokenKind.CaseEqual or TokenKind.CaseNotEqual
                or TokenKind.WildcardEqual or TokenKind.WildcardNotEqual or TokenKind.LogicalAnd or TokenKind.LogicalOr:
                return Bit();
            case TokenKind.ShiftLeft or TokenKind.ShiftRight or TokenKind.ArithShiftLeft or TokenKind.ArithShiftRight
                or TokenKind.Power:
            {
                var left = Shape(binary.Left, scope);
                return new ExprShape(left.Width, left.Signedness);
            }
            default:
            {
                var a = Shape(binary.Left, scope);
                var b = Shape(binary.Right, scope);
                return new ExprShape(MaxWidth(a.Width, b.Width), BothSigned(a, b));
            }
        }
    }

    private static ExprShape MemberShape(MemberAccessExpressionSyntax member, HdlScope scope)
    {
        // A struct field is tried first, then an interface member. The field's sign comes only
        // from its own type text and defaults to unsigned.
        var structSymbol = TryResolveStructSymbol(member.Target, scope);
        var field = structSymbol?.StructFields?.FirstOrDefault(f => f.Name == member.MemberName);
        if (field != null)
        {
            var width = ResolveFieldWidth(field, structSymbol!.DeclaringScope ?? scope, new HashSet<HdlSymbol>());
            return new ExprShape(width, SignednessIn(field.TypeText) ?? HdlSignedness.Unsigned);
        }
        var resolution = TryResolveInterfaceMember(member.Target, member.MemberName, scope);
        // Symbol is cleared so the member is not taken as a direct reference in
        // ResolveExpressionType.
        if (resolution?.Signal is { } signal)
            return SymbolShape(signal) with { Symbol = null };
        return UnknownShape;
    }

    private static ExprShape CastShape(CastExpressionSyntax cast, HdlScope scope)
    {
        // A size cast such as `8'(x)` is checked first and keeps the operand's sign. A signing
        // cast keeps the operand's width. A type cast uses a built-in width or the resolved type,
        // with its unpacked dimensions dropped.
        var operand = Shape(cast.Operand, scope);
        if (cast.SizeExpr != null)
        {
            var size = Evaluate(cast.SizeExpr, scope);
            // A size of zero, a negative size or a size that is not constant leaves the width
            // unresolved.
            return size.IsKnown && size.Value > 0
                ? Bit((int)size.Value, operand.Signedness)
                : new ExprShape(HdlWidthInfo.Unresolved("the cast size is not constant"), operand.Signedness);
        }
        if (cast.SigningKeyword != null)
            return new ExprShape(operand.Width, cast.SigningKeyword == "signed" ? HdlSignedness.Signed : HdlSignedness.Unsigned);
        if (!string.IsNullOrEmpty(cast.TypeName))
        {
            if (BuiltInWidths.TryGetValue(cast.TypeName!, out int bits))
                return Bit(bits, SignedByDefault.Contains(cast.TypeName!) ? HdlSignedness.Signed : HdlSignedness.Unsigned);
            var typeSymbol = ResolveTypeName(cast.TypeName!, scope);
            if (typeSymbol != null)
                return SymbolShape(typeSymbol) with { Symbol = null, Unpacked = null };
        }
        return UnknownShape;
    }

    private static ExprShape CallShape(CallExpressionSyntax call, HdlScope scope)
    {
        // Only system calls are typed; a user function call is unknown.
        if (!call.IsSystemCall)
            return UnknownShape;
        switch (call.Name.TrimStart('$'))
        {
            // `$signed(x)` and `$unsigned(x)` with exactly one argument keep the argument's width
            // and set the sign. Query functions such as `$clog2` and `$bits` give 32 signed bits,
            // and `$onehot`, `$onehot0` and `$isunknown` give one bit.
            case "signed" or "unsigned" when call.Arguments.Count == 1:
            {
                var operand = Shape(call.Arguments[0], scope);
                return new ExprShape(operand.Width, call.Name.TrimStart('$') == "signed" ? HdlSignedness.Signed : HdlSignedness.Unsigned);
            }
            case "clog2" or "bits" or "countones" or "size" or "left" or "right" or "low" or "high" or "increment" or "dimensions":
                return Bit(32, HdlSignedness.Signed);
            case "onehot" or "onehot0" or "isunknown":
                return Bit();
            default:
                return UnknownShape;
        }
    }

    private static HdlWidthInfo MaxWidth(HdlWidthInfo a, HdlWidthInfo b)
    {
        // Widths 8 and 12 give 12. If either width is unknown, the result carries the first
        // non-null reason.
        if (!a.IsKnown || !b.IsKnown)
            return HdlWidthInfo.Unresolved(a.UnknownReason ?? b.UnknownReason);
        return a.BitWidth >= b.BitWidth ? HdlWidthInfo.Known(a.BitWidth) : HdlWidthInfo.Known(b.BitWidth);
    }

    /// <summary>
    /// Unknown when either side is unknown, signed only when both sides are signed, and unsigned
    /// otherwise.
    /// </summary>
    private static HdlSignedness BothSigned(ExprShape a, ExprShape b) =>
        a.Signedness == HdlSignedness.Unknown || b.Signedness == HdlSignedness.Unknown ? HdlSignedness.Unknown
        : a.Signedness == HdlSignedness.Signed && b.Signedness == HdlSignedness.Signed ? HdlSignedness.Signed
        : HdlSignedness.Unsigned;

    // ── ranges and text ───────────────────────────────────────────────

    private static List<RangeExpressionSyntax> PackedRanges(RangeExpressionSyntax? first, List<RangeExpressionSyntax>? more)
    {
        // The first range comes first, then the rest of the list. The first range is skipped when
        // it appears in the list as the same object, so it is not counted twice.
        var list = new List<RangeExpressionSyntax>();
        if (first != null)
            list.Add(first);
        if (more != null)
        {
            foreach (var range in more)
            {
                if (!ReferenceEquals(range, first))
                    list.Add(range);
            }
        }
        return list;
    }

    /// <summary>
    /// The single-bound form `[N]` becomes the range (N-1, 0), so `[8]` becomes (7, 0). N must be
    /// between 1 and int.MaxValue. Two bounds must both be constant and fit in an int.
    /// </summary>
    private static HdlWidthInfo EvaluateRange(RangeExpressionSyntax range, HdlScope? scope)
    {
        var msb = Evaluate(range.Msb, scope);
        if (range.Lsb == null)
        {
            return msb.IsKnown && msb.Value > 0 && msb.Value <= int.MaxValue
                ? HdlWidthInfo.FromRange((int)msb.Value - 1, 0)
                : HdlWidthInfo.Unresolved("the range is not constant");
        }
        var lsb = Evaluate(range.Lsb, scope);
        if (!msb.IsKnown || !lsb.IsKnown || !FitsInt(msb.Value) || !FitsInt(lsb.Value))
            return HdlWidthInfo.Unresolved("the range is not constant");
        return HdlWidthInfo.FromRange((int)msb.Value, (int)lsb.Value);
    }

    /// <summary>
    /// `[N]` gives the index span 0..N-1. Two bounds are ordered low to high, so `[7:0]` and
    /// `[0:7]` both give 0..7. Bounds that are not constant or do not fit in an int give
    /// HdlUnpackedDimension.Unknown.
    /// </summary>
    private static HdlUnpackedDimension UnpackedOf(RangeExpressionSyntax range, HdlScope? scope)
    {
        var msb = Evaluate(range.Msb, scope);
        if (range.Lsb == null)
            return msb.IsKnown && msb.Value > 0 && FitsInt(msb.Value) ? new HdlUnpackedDimension(true, 0, (int)msb.Value - 1) : HdlUnpackedDimension.Unknown;
        var lsb = Evaluate(range.Lsb, scope);
        if (!msb.IsKnown || !lsb.IsKnown || !FitsInt(msb.Value) || !FitsInt(lsb.Value))
            return HdlUnpackedDimension.Unknown;
        return new HdlUnpackedDimension(true, (int)Math.Min(msb.Value, lsb.Value), (int)Math.Max(msb.Value, lsb.Value));
    }

    private static bool FitsInt(long v) => v is >= int.MinValue and <= int.MaxValue;

    /// <summary>
    /// Accepts only integer bounds such as `[7:0]` or `[-1:0]`; a range that uses names or
    /// expressions gives null.
    /// </summary>
    private static HdlWidthInfo? ParseNumericRange(string rangeText)
    {
        var m = System.Text.RegularExpressions.Regex.Match(rangeText, @"^\s*\[\s*(-?\d+)\s*:\s*(-?\d+)\s*\]\s*$");
        return m.Success && int.TryParse(m.Groups[1].Value, out int msb) && int.TryParse(m.Groups[2].Value, out int lsb)
            ? HdlWidthInfo.FromRange(msb, lsb)
            : null;
    }

    /// <summary>The type words of a declaration's type text, without qualifiers and bracketed ranges.</summary>
    private static List<string> TypeWords(string? typeText)
    {
        // `input wire logic[3:0]` gives the words `wire` and `logic`: qualifiers are dropped, a
        // word that begins with `[` is skipped, and a word is cut at its first bracket.
        var words = new List<string>();
        foreach (var raw in (typeText ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            string word = raw;
            int bracket = word.IndexOf('[');
            if (bracket == 0) continue;
            if (bracket > 0) word = word[..bracket];
            if (Qualifiers.Contains(word)) continue;
            words.Add(word);
        }
        return words;
    }

    /// <summary>
    /// When both sign keywords appear, `signed` wins. Null means the text states no sign, so
    /// callers fall back to a default.
    /// </summary>
    private static HdlSignedness? SignednessIn(string? typeText)
    {
        var words = (typeText ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Contains("signed")) return HdlSignedness.Signed;
        if (words.Contains("unsigned")) return HdlSignedness.Unsigned;
        return null;
    }

    private static bool IsNetKeyword(string word) =>
        word is "wire" or "tri" or "wand" or "wor" or "tri0" or "tri1" or "supply0" or "supply1"
            or "triand" or "trior" or "trireg" or "uwire";

    /// <summary>
    /// The first character must be a letter or underscore, and later ones may also be digits or
    /// `$`. char.IsLetter accepts non-ASCII letters too.
    /// </summary>
    private static bool IsIdentifier(string text) =>
        text.Length > 0 && (char.IsLetter(text[0]) || text[0] == '_') && text.All(c => char.IsLetterOrDigit(c) || c is '_' or '$');

    /// <summary>
    /// Returns the topmost scope by following Parent links, which is where `$unit`-qualified and
    /// `::`-prefixed names are looked up.
    /// </summary>
    private static HdlScope RootOf(HdlScope scope)
    {
        while (scope.Parent != null)
            scope = scope.Parent;
        return scope;
    }

    /// <summary>
    /// A detached file scope with no parent, symbols or imports. Names looked up in it resolve to
    /// nothing, which is what an untyped parameter without a declaring scope gets.
    /// </summary>
    private static readonly HdlScope EmptyScope = new(HdlScopeKind.File, "");
}
