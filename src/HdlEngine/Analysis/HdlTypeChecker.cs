using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.Types;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// Detects width-mismatch assignments (each pair reported once) and out-of-range static bit/part
/// selects. Runs after the symbol table is built.
/// </summary>
internal static class HdlTypeChecker
{
    // Comparisons where mixing a signed and an unsigned operand is worth flagging -- the
    // comparison is evaluated unsigned, a well-known Verilog trap. Arithmetic between the two
    // is extremely common and intentional in real RTL, so it is deliberately NOT flagged
    // here. Equality is included: `x == -1` where one side happens to be unsigned is exactly
    // the kind of slip this is meant to catch.
    private static readonly HashSet<TokenKind> ComparisonOps = new()
    {
        TokenKind.LessThan, TokenKind.LessEqual, TokenKind.GreaterThan, TokenKind.GreaterEqual,
        TokenKind.Equal, TokenKind.NotEqual,
    };

    /// <summary>
    /// Runs once per module in parse order: continuous assignments, procedural bodies,
    /// instantiations, then declarations. Diagnostics are appended in that order.
    /// </summary>
    public static List<HdlSemanticDiagnostic> Check(ParseResult parseResult, SymbolTableResult symbols)
    {
        var diags = new List<HdlSemanticDiagnostic>();

        foreach (var module in parseResult.Modules)
        {
            // A module that the symbol table did not scope is skipped entirely.
            if (!symbols.ModuleScopes.TryGetValue(module.Name, out var scope))
                continue;

            foreach (var assign in module.Assignments)
                CheckAssignmentWidth(module.Name, scope, assign.LhsExpression, assign.RhsExpression, assign.Line, assign.Column, diags, symbols.InterfaceNames);

            foreach (var block in module.ProceduralBlocks)
                WalkStatementForWidthChecks(module.Name, scope, block.Body, symbols.BlockScopes, diags, symbols.InterfaceNames);

            foreach (var inst in module.Instantiations)
                CheckInstantiation(module.Name, scope, inst, symbols, diags);

            foreach (var decl in module.Declarations)
            {
                CheckParameterSelfWidth(module.Name, scope, decl, diags);
                CheckUnpackedDimensionConstant(module.Name, scope, decl, diags);
            }
        }

        return diags;
    }

    /// <summary>
    /// Walks a procedural statement tree, width-checking each non-compound assignment and
    /// select-checking conditions and case labels. Unknown statement kinds and null statements add
    /// nothing.
    /// </summary>
    private static void WalkStatementForWidthChecks(
        string moduleName,
        HdlScope scope,
        StatementSyntax? stmt,
        IReadOnlyDictionary<BlockStatementSyntax, HdlScope> blockScopes,
        List<HdlSemanticDiagnostic> diags,
        IReadOnlySet<string> interfaceNames)
    {
        switch (stmt)
        {
            case null:
                return;

            case ProceduralAssignmentSyntax assignment:
                // Compound assignments (`+=`, `&=`, `|=`, `^=`) skip the width check; only
                // their operands' selects are validated.
                if (assignment.IsCompoundAssignment)
                {
                    CheckExpressionForInvalidSelects(moduleName, scope, assignment.LeftExpression, diags);
                    CheckExpressionForInvalidSelects(moduleName, scope, assignment.RightExpression, diags);
                }
                else
                {
                    CheckAssignmentWidth(moduleName, scope, assignment.LeftExpression, assignment.RightExpression, assignment.Line, assignment.Column, diags, interfaceNames);
                }
                break;

            case BlockStatementSyntax block:
                // A block with its own scope, for example one that declares locals, uses that
                // scope for its statements. Otherwise the enclosing scope carries on.
                var blockScope = blockScopes.TryGetValue(block, out var bs) ? bs : scope;
                foreach (var s in block.Statements)
                    WalkStatementForWidthChecks(moduleName, blockScope, s, blockScopes, diags, interfaceNames);
                break;

            case IfStatementSyntax ifStmt:
                CheckExpressionForInvalidSelects(moduleName, scope, ifStmt.ConditionExpression, diags);
                WalkStatementForWidthChecks(moduleName, scope, ifStmt.ThenStatement, blockScopes, diags, interfaceNames);
                WalkStatementForWidthChecks(moduleName, scope, ifStmt.ElseStatement, blockScopes, diags, interfaceNames);
                break;

            case CaseStatementSyntax caseStmt:
                CheckExpressionForInvalidSelects(moduleName, scope, caseStmt.SelectorExpression, diags);
                foreach (var item in caseStmt.CaseItems)
                {
                    foreach (var label in item.LabelExpressions)
                        CheckExpressionForInvalidSelects(moduleName, scope, label, diags);
                    WalkStatementForWidthChecks(moduleName, scope, item.Statement, blockScopes, diags, interfaceNames);
                }
                break;

            // Only the body of loop statements is walked. Loop headers are not checked for selects
            // here.
            case ForStatementSyntax forStmt:
                WalkStatementForWidthChecks(moduleName, scope, forStmt.Body, blockScopes, diags, interfaceNames);
                break;

            case WhileStatementSyntax whileStmt:
                WalkStatementForWidthChecks(moduleName, scope, whileStmt.Body, blockScopes, diags, interfaceNames);
                break;

            case RepeatStatementSyntax repeatStmt:
                WalkStatementForWidthChecks(moduleName, scope, repeatStmt.Body, blockScopes, diags, interfaceNames);
                break;

            case ForeverStatementSyntax foreverStmt:
                WalkStatementForWidthChecks(moduleName, scope, foreverStmt.Body, blockScopes, diags, interfaceNames);
                break;

            case ForeachStatementSyntax foreachStmt:
                WalkStatementForWidthChecks(moduleName, scope, foreachStmt.Body, blockScopes, diags, interfaceNames);
                break;

            case EventControlStatementSyntax eventStmt:
                WalkStatementForWidthChecks(moduleName, scope, eventStmt.Statement, blockScopes, diags, interfaceNames);
                break;

            case WaitStatementSyntax waitStmt:
                CheckExpressionForInvalidSelects(moduleName, scope, waitStmt.ConditionExpression, diags);
                WalkStatementForWidthChecks(moduleName, scope, waitStmt.Body, blockScopes, diags, interfaceNames);
                break;

            case DoWhileStatementSyntax doWhileStmt:
                CheckExpressionForInvalidSelects(moduleName, scope, doWhileStmt.ConditionExpression, diags);
                WalkStatementForWidthChecks(moduleName, scope, doWhileStmt.Body, blockScopes, diags, interfaceNames);
                break;

            case ForkJoinStatementSyntax forkStmt:
                foreach (var s in forkStmt.Statements)
                    WalkStatementForWidthChecks(moduleName, scope, s, blockScopes, diags, interfaceNames);
                break;
        }
    }

    /// <summary>
    /// Runs every check for one assignment pair. Inactive generate branches add nothing at all, not
    /// even select diagnostics.
    /// </summary>
    private static void CheckAssignmentWidth(
        string moduleName,
        HdlScope scope,
        ExpressionSyntax? lhs,
        ExpressionSyntax? rhs,
        int line,
        int column,
        List<HdlSemanticDiagnostic> diags,
        IReadOnlySet<string> interfaceNames)
    {
        // Assignments inside an inactive generate branch are not checked.
        if (scope.IsInactiveGenerateBranch())
            return;

        CheckExpressionForInvalidSelects(moduleName, scope, lhs, diags);
        CheckExpressionForInvalidSelects(moduleName, scope, rhs, diags);
        // Only a left side that is itself a member access is checked for driving an input modport
        // member. A member access nested inside a select or concatenation on the left side is not
        // checked here.
        if (lhs is MemberAccessExpressionSyntax lhsInterfaceMember)
            CheckInvalidModportDrive(moduleName, scope, lhsInterfaceMember, diags);

        // Runs before the shape check. An assignment-pattern right side skips the whole-array
        // shape check below, so the pattern is the only place its shape is judged.
        CheckAssignmentPattern(moduleName, scope, lhs, rhs, diags);

        // The array-shape check is skipped when an assignment pattern supplies the value --
        // the pattern itself is checked above.
        if (rhs is not AssignmentPatternExpressionSyntax)
        {
            CheckArrayAssignmentShape(moduleName, scope, lhs, line, column, diags);
            CheckArrayAssignmentShape(moduleName, scope, rhs, line, column, diags);
        }

        // Select and shape checks above still run when one side failed to parse. Only the pairwise
        // checks below need both sides.
        if (lhs == null || rhs == null)
            return;

        // An incompatible assignment between different TYPE CATEGORIES (real = reg vector,
        // an interface into a wire...) must be reported ONCE, coherently -- never stacked on
        // top of a misleading width/sign/comparison diagnostic about the same pair.
        var lhsType = HdlCanonicalTypeClassifier.Classify(lhs, scope, interfaceNames);
        var rhsType = HdlCanonicalTypeClassifier.Classify(rhs, scope, interfaceNames);
        // Category compatibility is decided first. A true result ends the method, so the width,
        // sign and literal checks never add to a category error for the same pair.
        if (ReportCategoryIncompatibility(moduleName, scope, lhsType, rhsType, lhs, line, column, diags,
                isPortConnection: false))
            return;

        var lhsInfo = HdlTypeResolver.ResolveExpressionType(lhs, scope);
        var rhsInfo = HdlTypeResolver.ResolveExpressionType(rhs, scope);

        ReportWidthMismatchIfAny(moduleName, lhsInfo, rhsInfo, line, column, diags, isPortConnection: false, rhs);
        // Runs whatever the width-mismatch step reported, because it looks at the literal's value
        // rather than its width.
        CheckUnsizedLiteralOverflow(moduleName, lhsInfo.Width, rhs, rhsInfo.ConstantValue, line, column, diags);
    }

    /// <summary>
    /// Shared between <see cref="CheckAssignmentWidth"/> (procedural/continuous assignment)
    /// and <see cref="CheckInstantiation"/> (port connection) -- the `signed`/bare-vector
    /// interaction rules are not assignment-specific, they're generic "can this source fit
    /// this destination".
    /// </summary>
    private static void ReportWidthMismatchIfAny(
        string moduleName,
        HdlExpressionInfo lhsInfo,
        HdlExpressionInfo rhsInfo,
        int line,
        int column,
        List<HdlSemanticDiagnostic> diags,
        bool isPortConnection,
        ExpressionSyntax? rhsExpr = null)
    {
        // The conversion kind comes from the source's sizing against the destination's width and
        // signedness. Port connections use a separate set of codes from assignments, so the two
        // can be filtered independently.
        var conversion = HdlExpressionSizing.ClassifyConversion(
            HdlExpressionSizing.FromResolved(rhsInfo, rhsExpr), lhsInfo.Width, lhsInfo.Signedness);
        if (!conversion.ShouldReport)
            return;

        switch (conversion.Kind)
        {
            case HdlWidthConversionKind.SignedTruncation:
                diags.Add(new HdlSemanticDiagnostic(
                    isPortConnection ? "HDLW0049" : "HDLW0041",
                    SemanticSeverity.Warning,
                    $"Assignment truncates a signed {conversion.ReportedSourceWidth}-bit value to {conversion.DestinationWidth} bits - sign information may be lost.",
                    moduleName, line, column));
                break;

            case HdlWidthConversionKind.Truncation:
                diags.Add(new HdlSemanticDiagnostic(
                    isPortConnection ? "HDLW0047" : "HDLW0007",
                    SemanticSeverity.Warning,
                    $"Assignment truncates a {conversion.ReportedSourceWidth}-bit value to {conversion.DestinationWidth} bits.",
                    moduleName, line, column));
                break;

            case HdlWidthConversionKind.SignExtensionIntoUnsigned:
                diags.Add(new HdlSemanticDiagnostic(
                    isPortConnection ? "HDLW0050" : "HDLW0042",
                    SemanticSeverity.Warning,
                    $"Assignment extends a signed {conversion.ReportedSourceWidth}-bit value into an unsigned {conversion.DestinationWidth}-bit destination - the sign-extended bits will be reinterpreted as unsigned.",
                    moduleName, line, column));
                break;

            case HdlWidthConversionKind.ZeroExtension:
                diags.Add(new HdlSemanticDiagnostic(
                    isPortConnection ? "HDLW0048" : "HDLW0008",
                    SemanticSeverity.Warning,
                    $"Assignment extends a {conversion.ReportedSourceWidth}-bit value to {conversion.DestinationWidth} bits.",
                    moduleName, line, column));
                break;

            // A signed value extended into a signed destination keeps its value, so this kind is
            // never reported.
            case HdlWidthConversionKind.SignExtensionSilent:
            default:
                break;
        }
    }

    /// <summary>
    /// Reports an assignment whose operand categories are incompatible (real = reg vector,
    /// struct = logic, an interface into a wire...) as a SINGLE coherent diagnostic --
    /// suppressing every width/sign/comparison/literal diagnostic for that same pair, which
    /// would otherwise stack a second, misleading error on top of the same mistake. Returns
    /// true when the pair was handled here (reported or deliberately suppressed) so the
    /// caller skips its normal width checks; false means the categories are compatible and
    /// the existing width logic should run unchanged.
    /// </summary>
    private static bool ReportCategoryIncompatibility(
        string moduleName,
        HdlScope scope,
        HdlCanonicalType target,
        HdlCanonicalType source,
        ExpressionSyntax? targetExpr,
        int line,
        int column,
        List<HdlSemanticDiagnostic> diags,
        bool isPortConnection,
        (int Line, int Column)? relatedDeclaration = null)
    {
        // Class names in either type are resolved through the assigning scope, to the class scope
        // of whatever symbol they name.
        var result = HdlTypeCompatibility.CheckAssignment(
            target, source, name => scope.Resolve(name)?.ClassScope);

        // Compatible means false, so the caller goes on to its width checks. SuppressedError means
        // true with nothing added, so the pair is dropped silently.
        if (result.Kind == HdlCompatibilityKind.Compatible)
            return false;
        if (result.Kind == HdlCompatibilityKind.SuppressedError)
            return true;

        var relatedDecl = relatedDeclaration;
        // An explicit related location from the caller takes priority. Otherwise only a plain
        // identifier target with a real declaration line (Line > 0) gets one.
        if (relatedDecl == null
            && targetExpr is IdentifierExpressionSyntax targetName
            && scope.Resolve(targetName.Name) is { Line: > 0 } targetSymbol)
            relatedDecl = (targetSymbol.Line, targetSymbol.Column);

        diags.Add(new HdlSemanticDiagnostic(
            result.InternalId,
            SemanticSeverity.Error,
            (isPortConnection ? "Incompatible port connection - " : "Incompatible assignment - ")
                + result.Detail + ".",
            moduleName, line, column,
            relatedDecl,
            IsHardError: true));
        return true;
    }

    /// <summary>
    /// An unpacked array can never appear where a packed value/vector operand is expected --
    /// neither as the whole expression nor after a single bit/part-select -- and the reverse
    /// (assigning to an entire array) is equally invalid. Each specific situation gets its
    /// own error code so the guidance can be precise.
    /// </summary>
    private static void CheckArrayAssignmentShape(
        string moduleName,
        HdlScope scope,
        ExpressionSyntax? expr,
        int line,
        int column,
        List<HdlSemanticDiagnostic> diags)
    {
        if (expr == null)
            return;

        var info = HdlTypeResolver.ResolveExpressionType(expr, scope);
        // A value with no unpacked dimensions is an ordinary packed operand, so it has nothing to
        // report.
        if (info.UnpackedDimensions.Count == 0)
            return;

        // After a bit select, any unpacked dimensions still left mean the element reference is
        // missing indexes. Any other expression with unpacked dimensions refers to the whole
        // array.
        if (expr is BitSelectExpressionSyntax)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0035",
                SemanticSeverity.Error,
                $"This array element reference is missing an index for {info.UnpackedDimensions.Count} more dimension(s) - an array element assignment must specify an index for every array dimension.",
                moduleName,
                line,
                column));
        }
        else
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0034",
                SemanticSeverity.Error,
                "Cannot assign to an entire array - assign to a single, fully-indexed element instead.",
                moduleName,
                line,
                column));
        }
    }

    /// <summary>
    /// An unpacked dimension's bounds must be constants -- Verilog doesn't allow array
    /// storage that can change size while the design runs.
    /// </summary>
    private static void CheckUnpackedDimensionConstant(
        string moduleName,
        HdlScope scope,
        DeclarationSyntax decl,
        List<HdlSemanticDiagnostic> diags)
    {
        foreach (var range in decl.AllUnpackedDimensions)
        {
            // Dimensions marked IsIndexed, or with no Lsb, are not checked by this rule.
            if (range.IsIndexed || range.Lsb == null)
                continue;

            if (ReferencesNonConstantSymbol(range.Msb, scope) || ReferencesNonConstantSymbol(range.Lsb, scope))
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0036",
                    SemanticSeverity.Error,
                    "An array dimension bound must be a constant integer expression, not a reference to a non-constant signal.",
                    moduleName,
                    decl.Line,
                    decl.Column,
                    null,
                    IsHardError: true));
                break;  // one diagnostic per declaration is plenty
            }
        }
    }

    /// <summary>
    /// Whether an expression refers to any symbol that is NOT a constant (parameter,
    /// localparam, enum literal).
    /// </summary>
    private static bool ReferencesNonConstantSymbol(ExpressionSyntax? expr, HdlScope? scope)
    {
        if (expr == null || scope == null)
            return false;

        switch (expr)
        {
            case IdentifierExpressionSyntax id:
                var symbol = scope.Resolve(id.Name);
                // A name that does not resolve counts as constant here. Parameters, localparams
                // and enum literals are the only resolved kinds treated as constant.
                return symbol != null
                    && symbol.Kind is not (HdlSymbolKind.Parameter or HdlSymbolKind.LocalParam or HdlSymbolKind.EnumLiteral);

            case UnaryExpressionSyntax unary:
                return ReferencesNonConstantSymbol(unary.Operand, scope);

            case BinaryExpressionSyntax binary:
                return ReferencesNonConstantSymbol(binary.Left, scope) || ReferencesNonConstantSymbol(binary.Right, scope);

            case ParenthesizedExpressionSyntax paren:
                return ReferencesNonConstantSymbol(paren.Inner, scope);

            case ConditionalExpressionSyntax cond:
                return ReferencesNonConstantSymbol(cond.Condition, scope)
                    || ReferencesNonConstantSymbol(cond.TrueExpression, scope)
                    || ReferencesNonConstantSymbol(cond.FalseExpression, scope);

            // Other expression kinds, such as calls, selects and concatenations, are not searched
            // and count as constant.
            default:
                return false;
        }
    }

    /// <summary>
    /// A plain unsized decimal literal (e.g. `assign w8 = 300;`) gets the default width of
    /// 32 bits unless we check the LITERAL's actual value, not its assumed width. 300 needs
    /// 9 bits -- assigning it to a [7:0] target silently drops the top bit even though the
    /// widths "match" per the default-32 assumption. This check deliberately only fires for
    /// a single literal expression (possibly parenthesized) with a known non-negative value.
    /// </summary>
    private static void CheckUnsizedLiteralOverflow(
        string moduleName,
        HdlWidthInfo lhsWidth,
        ExpressionSyntax? rhs,
        HdlResolvedValue rhsConstant,
        int line,
        int column,
        List<HdlSemanticDiagnostic> diags)
    {
        // A negative value, an unknown value or an unknown target width ends the check. The check
        // below only works out a non-negative magnitude.
        if (!lhsWidth.IsKnown || !rhsConstant.IsKnown || rhsConstant.Value < 0)
            return;

        // Strips any number of parentheses so that `((300))` still counts as a single literal. Any
        // operator or concatenation around the literal skips the check.
        var inner = rhs;
        while (inner is ParenthesizedExpressionSyntax p)
            inner = p.Inner;
        if (inner is not LiteralExpressionSyntax)
            return;

        // For example, `assign w8 = 300;` needs 9 bits against a width of 8, so it is reported
        // even though the default 32-bit literal width says nothing.
        int bitsNeeded = MinimumBitsToRepresent(rhsConstant.Value);
        if (bitsNeeded <= lhsWidth.BitWidth)
            return;

        diags.Add(new HdlSemanticDiagnostic(
            "HDLW0007",
            SemanticSeverity.Warning,
            $"Assignment truncates literal value {rhsConstant.Value} (needs {bitsNeeded} bits) " +
            $"to {lhsWidth.BitWidth} bits.",
            moduleName, line, column));
    }

    private static int MinimumBitsToRepresent(long value)
    {
        // Zero still needs one bit to hold, and the loop below would return 0 for it.
        if (value == 0)
            return 1;
        int bits = 0;
        // The caller already excludes negative values, so the ulong cast never reinterprets a sign
        // bit. The loop counts the position of the highest set bit: 300 gives 9 and 255 gives 8.
        for (ulong v = (ulong)value; v > 0; v >>= 1)
            bits++;
        return bits;
    }

    private static void CheckInstantiation(
        string moduleName,
        HdlScope moduleScope,
        ModuleInstantiationSyntax inst,
        SymbolTableResult symbols,
        List<HdlSemanticDiagnostic> diags)
    {
        // The child scope stays null for a module type that has no scope. The select checks on the
        // actual expressions still run for every connection.
        symbols.ModuleScopes.TryGetValue(inst.ModuleType, out var childScope);

        foreach (var conn in inst.PortConnections)
        {
            // Independent of port resolution -- a connection can still reference undeclared
            // names on the instantiating side even when its formal name is itself valid.
            CheckExpressionForInvalidSelects(moduleName, moduleScope, conn.ActualExpression, diags);

            if (childScope == null || conn.FormalName == null)
                continue;

            // Only a symbol declared directly in the child module and of kind Port is matched.
            // Anything else skips the type and width checks for that connection.
            var formal = childScope.FindLocal(conn.FormalName);
            if (formal == null || formal.Kind != HdlSymbolKind.Port)
                continue;

            // An incompatible type category between the port and its connection is reported
            // once, and the width checks are skipped for that pair.
            var targetType = HdlCanonicalTypeClassifier.Classify(formal, childScope, symbols.InterfaceNames);
            var sourceType = HdlCanonicalTypeClassifier.Classify(
                conn.ActualExpression, moduleScope, symbols.InterfaceNames);
            if (ReportCategoryIncompatibility(
                    moduleName, moduleScope, targetType, sourceType,
                    null, conn.Line, conn.Column, diags,
                    isPortConnection: true,
                    relatedDeclaration: formal.Line > 0 ? (formal.Line, formal.Column) : null))
                continue;

            var formalInfo = HdlTypeResolver.ResolveSymbolType(formal);
            var lhsWidth = formalInfo.PackedWidth;
            // A range naming a parameter this instance overrides (by name, or any by position) is sized by the child's defaults: unknown.
            if (inst.ParameterOverrides.Any(o => System.Text.RegularExpressions.Regex.IsMatch(formal.RangeText, o.Name.Length == 0 ? "[A-Za-z_]" : $@"\b{System.Text.RegularExpressions.Regex.Escape(o.Name)}\b")))
                lhsWidth = HdlWidthInfo.Unresolved("the port's range depends on parameters the instance overrides");
            // The port's declared width and signedness act as the destination. It has no constant
            // value of its own.
            var lhsInfo = new HdlExpressionInfo(lhsWidth, formalInfo.Signedness, HdlResolvedValue.Unknown, null, null, null);
            var rhsInfo = HdlTypeResolver.ResolveExpressionType(conn.ActualExpression, moduleScope);
            ReportWidthMismatchIfAny(moduleName, lhsInfo, rhsInfo, conn.Line, conn.Column, diags, isPortConnection: true, conn.ActualExpression);
            // The overflow check uses the same width as the mismatch check, so an
            // overridden-parameter port leaves it unknown and skips it too.
            if (conn.ActualExpression != null)
                CheckUnsizedLiteralOverflow(moduleName, lhsWidth, conn.ActualExpression, rhsInfo.ConstantValue, conn.Line, conn.Column, diags);
        }

        // Parameter overrides are where width/selection errors most commonly hide, since
        // they're constant expressions resolved indirectly by the instantiating scope.
        foreach (var param in inst.ParameterOverrides)
            CheckExpressionForInvalidSelects(moduleName, moduleScope, param.ValueExpression, diags);
    }

    /// <summary>
    /// A parameter/localparam with an explicit range whose value doesn't fit its own declared
    /// width or signedness (`logic [W-1:0] ML = 401;`) is checked here, once the symbol table
    /// is built.
    /// </summary>
    private static void CheckParameterSelfWidth(
        string moduleName,
        HdlScope scope,
        DeclarationSyntax decl,
        List<HdlSemanticDiagnostic> diags)
    {
        if (decl.RangeExpression == null || decl.ValueExpression == null)
            return;

        // Only parameters and localparams are checked. The kind is worked out from the
        // declaration's type text, not from the symbol.
        var (kind, _) = HdlSymbolTableBuilder.ClassifyDeclaration(decl.TypeText);
        if (kind is not (HdlSymbolKind.Parameter or HdlSymbolKind.LocalParam))
            return;

        // Needs the symbol's resolved type to get the declared packed width. Without it, the
        // declaration is skipped.
        var symbol = scope.FindLocal(decl.Name);
        if (symbol?.TypeInfo == null)
            return;

        var dataInfo = HdlTypeResolver.ResolveExpressionType(decl.ValueExpression, scope);
        // The declared range acts as the destination and the parameter's value as the source, the
        // same as an assignment.
        var declInfo = new HdlExpressionInfo(symbol.TypeInfo.PackedWidth, symbol.TypeInfo.Signedness, HdlResolvedValue.Unknown, null, null, null);
        ReportWidthMismatchIfAny(moduleName, declInfo, dataInfo, decl.Line, decl.Column, diags, isPortConnection: false, decl.ValueExpression);
        CheckUnsizedLiteralOverflow(moduleName, symbol.TypeInfo.PackedWidth, decl.ValueExpression, dataInfo.ConstantValue, decl.Line, decl.Column, diags);
    }

    private static void CheckExpressionForInvalidSelects(
        string moduleName,
        HdlScope scope,
        ExpressionSyntax? expr,
        List<HdlSemanticDiagnostic> diags)
    {
        switch (expr)
        {
            case null:
                return;

            // Children are checked before the select itself, so an out-of-range index nested
            // inside another select is reported first.
            case BitSelectExpressionSyntax bs:
                CheckExpressionForInvalidSelects(moduleName, scope, bs.Target, diags);
                CheckExpressionForInvalidSelects(moduleName, scope, bs.Index, diags);
                CheckBitSelect(moduleName, scope, bs, diags);
                break;

            case PartSelectExpressionSyntax ps:
                CheckExpressionForInvalidSelects(moduleName, scope, ps.Target, diags);
                CheckExpressionForInvalidSelects(moduleName, scope, ps.Msb, diags);
                CheckExpressionForInvalidSelects(moduleName, scope, ps.Lsb, diags);
                CheckPartSelect(moduleName, scope, ps, diags);
                break;

            case IndexedPartSelectExpressionSyntax ips:
                CheckExpressionForInvalidSelects(moduleName, scope, ips.Target, diags);
                CheckExpressionForInvalidSelects(moduleName, scope, ips.Base, diags);
                CheckExpressionForInvalidSelects(moduleName, scope, ips.Width, diags);
                CheckIndexedPartSelect(moduleName, scope, ips, diags);
                break;

            case UnaryExpressionSyntax un:
                CheckExpressionForInvalidSelects(moduleName, scope, un.Operand, diags);
                CheckIllegalRealOperator(moduleName, scope, un, diags);
                // The operator is checked before the operand shape. An untyped pattern as an
                // operand can therefore produce both a real-operator error and a pattern error.
                CheckUntypedPatternInOperandPosition(moduleName, un.Operand, diags);
                break;

            case BinaryExpressionSyntax bin:
                CheckExpressionForInvalidSelects(moduleName, scope, bin.Left, diags);
                CheckExpressionForInvalidSelects(moduleName, scope, bin.Right, diags);
                CheckSignedUnsignedComparison(moduleName, scope, bin, diags);
                CheckIllegalRealOperator(moduleName, scope, bin, diags);
                CheckUntypedPatternInOperandPosition(moduleName, bin.Left, diags);
                CheckUntypedPatternInOperandPosition(moduleName, bin.Right, diags);
                break;

            case ConditionalExpressionSyntax cond:
                CheckExpressionForInvalidSelects(moduleName, scope, cond.Condition, diags);
                CheckExpressionForInvalidSelects(moduleName, scope, cond.TrueExpression, diags);
                CheckExpressionForInvalidSelects(moduleName, scope, cond.FalseExpression, diags);
                break;

            case ConcatenationExpressionSyntax concat:
                foreach (var item in concat.Items)
                    CheckExpressionForInvalidSelects(moduleName, scope, item, diags);
                break;

            case ReplicationExpressionSyntax rep:
                CheckExpressionForInvalidSelects(moduleName, scope, rep.Count, diags);
                CheckExpressionForInvalidSelects(moduleName, scope, rep.Body, diags);
                break;

            case CastExpressionSyntax cast:
                CheckExpressionForInvalidSelects(moduleName, scope, cast.Operand, diags);
                break;

            case StreamingConcatenationExpressionSyntax streaming:
                CheckExpressionForInvalidSelects(moduleName, scope, streaming.Items, diags);
                break;

            case CallExpressionSyntax call:
                foreach (var arg in call.Arguments)
                    CheckExpressionForInvalidSelects(moduleName, scope, arg, diags);
                break;

            case ParenthesizedExpressionSyntax paren:
                CheckExpressionForInvalidSelects(moduleName, scope, paren.Inner, diags);
                break;

            case MemberAccessExpressionSyntax ma:
                CheckExpressionForInvalidSelects(moduleName, scope, ma.Target, diags);
                CheckUnknownStructField(moduleName, scope, ma, diags);
                CheckUnknownInterfaceMember(moduleName, scope, ma, diags);
                break;
        }
    }

    private static void CheckUnknownStructField(
        string moduleName,
        HdlScope scope,
        MemberAccessExpressionSyntax m,
        List<HdlSemanticDiagnostic> diags)
    {
        // Only a target that resolves to a struct with a field list is checked. Anything else is
        // left to the interface check that follows.
        var structSymbol = HdlTypeResolver.TryResolveStructSymbol(m.Target, scope);
        if (structSymbol?.StructFields == null)
            return;

        if (structSymbol.StructFields.Any(f => f.Name == m.MemberName))
            return;

        diags.Add(new HdlSemanticDiagnostic(
            "HDLW0017",
            SemanticSeverity.Warning,
            $"'{m.MemberName}' is not a field of struct type '{structSymbol.Name}'.",
            moduleName,
            m.Line,
            m.Column));
    }

    /// <summary>
    /// INTERFACE member access must name something actually declared, and a modport view
    /// must actually expose it -- an unknown member, or a member the modport doesn't list
    /// at all.
    /// </summary>
    private static void CheckUnknownInterfaceMember(
        string moduleName,
        HdlScope scope,
        MemberAccessExpressionSyntax m,
        List<HdlSemanticDiagnostic> diags)
    {
        // A null resolution means the target is not an interface, so nothing is reported.
        var resolution = HdlTypeResolver.TryResolveInterfaceMember(m.Target, m.MemberName, scope);
        if (resolution == null)
            return;

        if (resolution.Value.Signal == null)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0024",
                SemanticSeverity.Warning,
                $"'{m.MemberName}' is not a signal declared in interface '{resolution.Value.InterfaceName}'.",
                moduleName,
                m.Line,
                m.Column));
            return;
        }

        // A known signal through a modport that lists at least one member but not this one;
        // a modport with an empty listing stays unchecked.
        var modport = resolution.Value.Modport;
        // A null Entry means the modport does not list this member. A non-null Entry, no modport
        // at all, or a modport with no listed members ends the check.
        if (resolution.Value.Entry != null || modport == null || modport.Entries.Count == 0)
            return;

        diags.Add(new HdlSemanticDiagnostic(
            "HDLW0099",
            SemanticSeverity.Warning,
            $"'{m.MemberName}' is declared in interface '{resolution.Value.InterfaceName}' but is not " +
            $"exposed by modport '{modport.Name}'.",
            moduleName,
            m.Line,
            m.Column));
    }

    /// <summary>
    /// A member that a modport lists as `input` must never be driven by this module through
    /// that modport.
    /// </summary>
    private static void CheckInvalidModportDrive(
        string moduleName,
        HdlScope scope,
        MemberAccessExpressionSyntax m,
        List<HdlSemanticDiagnostic> diags)
    {
        var resolution = HdlTypeResolver.TryResolveInterfaceMember(m.Target, m.MemberName, scope);
        // Needs a resolved modport entry to know its direction. Members reached without a modport,
        // or not listed in it, are not checked for direction here.
        if (resolution?.Entry == null)
            return;
        if (!string.Equals(resolution.Value.Entry.Direction, "input", StringComparison.Ordinal))
            return;

        // Falls back to "?" in the message when the interface is reached through something other
        // than a plain name.
        var targetName = (m.Target as IdentifierExpressionSyntax)?.Name ?? "?";
        diags.Add(new HdlSemanticDiagnostic(
            "HDLW0025",
            SemanticSeverity.Warning,
            $"'{targetName}.{m.MemberName}' is an input through modport '{resolution.Value.ModportName}' " +
            $"of interface '{resolution.Value.InterfaceName}' and cannot be driven by this module.",
            moduleName,
            m.Line,
            m.Column));
    }

    /// <summary>
    /// Whether the expression names a scalar (non-array) real variable.
    /// </summary>
    private static bool TargetsARealVariable(ExpressionSyntax? expr, HdlScope scope)
    {
        if (expr is not IdentifierExpressionSyntax id)
            return false;
        var symbol = scope.Resolve(id.Name);
        if (symbol == null)
            return false;
        // Only a direct identifier is checked, so a real array element (`rl[1]`) comes through as
        // a bit select and is not treated as real here.
        if (symbol.AllUnpackedDimensions.Count > 0)
            return false;        // a real ARRAY is fine -- `rl[1] % rl[0]` is legal; only a bare scalar real is rejected
        return HdlTypeResolver.IsRealTypeText(symbol.DataTypeText);
    }

    private static bool IsRealOperand(ExpressionSyntax? expr, HdlScope scope)
    {
        if (TargetsARealVariable(expr, scope))
            return true;
        // Besides a scalar real variable, only a literal whose text contains a '.' counts as a
        // real operand. Expressions such as casts or calls returning real are not detected.
        return expr is LiteralExpressionSyntax lit && lit.Token.Text.Contains('.', StringComparison.Ordinal);
    }

    // Operators that have no meaning on a floating-point operand (real / realtime per IEEE
    // 1364). `<`/`<=`/`>`/`>=`/`==`/`!=` are legal with a real operand, as are **,
    // arithmetic, && and || -- but `%`, the bitwise operators, shifts, and the four-state
    // case-equality pair are not defined for floating-point.
    private static readonly HashSet<TokenKind> IllegalRealBinaryOps = new()
    {
        TokenKind.Percent, TokenKind.Ampersand, TokenKind.Pipe, TokenKind.Caret,
        TokenKind.TildeXor, TokenKind.ShiftLeft, TokenKind.ShiftRight,
        TokenKind.ArithShiftLeft, TokenKind.ArithShiftRight,
        TokenKind.CaseEqual, TokenKind.CaseNotEqual,
    };

    private static readonly HashSet<TokenKind> IllegalRealUnaryOps = new()
    {
        TokenKind.Tilde, TokenKind.Ampersand, TokenKind.Pipe, TokenKind.Caret,
        TokenKind.TildeAnd, TokenKind.TildeOr, TokenKind.TildeXor,
    };

    private static void CheckIllegalRealOperator(
        string moduleName,
        HdlScope scope,
        ExpressionSyntax expr,
        List<HdlSemanticDiagnostic> diags)
    {
        switch (expr)
        {
            // One real operand on either side is enough to report the operator.
            case BinaryExpressionSyntax bin when IllegalRealBinaryOps.Contains(bin.Op)
                && (IsRealOperand(bin.Left, scope) || IsRealOperand(bin.Right, scope)):
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0108",
                    SemanticSeverity.Error,
                    $"The '{bin.OpText}' operator cannot be used with a real or realtime operand.",
                    moduleName,
                    bin.Line,
                    bin.Column));
                break;
            case UnaryExpressionSyntax un when IllegalRealUnaryOps.Contains(un.Op)
                && IsRealOperand(un.Operand, scope):
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0108",
                    SemanticSeverity.Error,
                    $"The '{un.OpText}' operator cannot be used with a real or realtime operand.",
                    moduleName,
                    un.Line,
                    un.Column));
                break;
        }
    }

    private static void CheckAssignmentPattern(
        string moduleName,
        HdlScope scope,
        ExpressionSyntax? lhs,
        ExpressionSyntax? rhs,
        List<HdlSemanticDiagnostic> diags)
    {
        if (rhs is not AssignmentPatternExpressionSyntax pattern)
            return;

        // `'{}` -- no shape to check.
        if (pattern.Entries.Count == 0)
            return;

        // A TYPED pattern (`T'{...}`) is not checked here, nor is a pattern with a `default`
        // entry (which covers whatever's left) or a replicated entry.
        if (pattern.TypeName != null)
            return;

        foreach (var entry in pattern.Entries)
        {
            // A single `default` or replicated entry anywhere ends both the struct and array
            // checks for this pattern, because it is not known how many slots it fills.
            if (entry.KeyKind == AssignmentPatternKeyKind.Default)
                return;

            if (entry.Value is ReplicationExpressionSyntax)
                return;
        }

        var lhsSymbol = HdlTypeResolver.TryResolveStructSymbol(lhs, scope);

        // STRUCT case -- an all-positional pattern must supply exactly one entry per
        // declared field.
        var structFields = lhsSymbol?.StructFields;
        // Applies only when every entry is positional and the target resolves to a struct with
        // fields. Member-keyed or index-keyed patterns are not counted. For example, three
        // positional values for a two-field struct are reported.
        if (structFields is { Count: > 0 }
            && pattern.Entries.All(e => e.KeyKind == AssignmentPatternKeyKind.Positional)
            && pattern.Entries.Count != structFields.Count)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0111",
                SemanticSeverity.Error,
                $"Assignment pattern has {pattern.Entries.Count} entries but " +
                $"'{lhsSymbol!.Name}' declares {structFields.Count} field(s).",
                moduleName,
                pattern.Line,
                pattern.Column));
            return;
        }

        // ARRAY case (no struct fields) -- the pattern must not nest more brace levels than
        // the target has unpacked dimensions.
        if (lhs is IdentifierExpressionSyntax lhsName)
        {
            var resolvedLhs = scope.Resolve(lhsName.Name);
            // The array nesting check runs only for a bare identifier with unpacked dimensions and
            // no struct type. A pattern that nests deeper than the dimension count is reported,
            // while a shallower one is accepted here.
            if (resolvedLhs != null && resolvedLhs.AllUnpackedDimensions.Count > 0 && resolvedLhs.StructFields == null && lhsSymbol == null)
            {
                int depth = PatternNestingDepth(pattern);
                if (depth > resolvedLhs.AllUnpackedDimensions.Count)
                {
                    diags.Add(new HdlSemanticDiagnostic(
                        "HDLW0112",
                        SemanticSeverity.Error,
                        $"Assignment pattern nests {depth} level(s) of braces but '{resolvedLhs.Name}' " +
                        $"declares {resolvedLhs.AllUnpackedDimensions.Count} dimension(s).",
                        moduleName,
                        pattern.Line,
                        pattern.Column));
                }
            }
        }
    }

    private static int PatternNestingDepth(AssignmentPatternExpressionSyntax pattern)
    {
        int depth = 0;
        // Only entries whose value is itself a pattern add depth. `'{'{1,2},'{3,4}}` gives 2, and
        // a flat `'{1,2}` gives 1.
        foreach (var entry in pattern.Entries)
            if (entry.Value is AssignmentPatternExpressionSyntax inner)
                depth = Math.Max(depth, PatternNestingDepth(inner));
        return depth + 1;
    }

    /// <summary>
    /// An untyped assignment pattern takes its type from an assignment context only -- never
    /// as a bare operand of a unary or binary operator, where it has nothing to take its
    /// type from.
    /// </summary>
    private static void CheckUntypedPatternInOperandPosition(
        string moduleName,
        ExpressionSyntax? operand,
        List<HdlSemanticDiagnostic> diags)
    {
        if (operand is not AssignmentPatternExpressionSyntax pattern)
            return;

        // A typed pattern's type comes from its own prefix -- nothing more to check.
        if (pattern.TypeName != null)
            return;

        // An untyped EMPTY pattern (`'{}`) has no resemblance to either shape -- nothing to
        // classify it as.
        if (pattern.Entries.Count == 0)
            return;

        bool anyNamed = pattern.Entries.Any(e => e.KeyKind == AssignmentPatternKeyKind.Member);
        bool anyIndexed = pattern.Entries.Any(e => e.KeyKind == AssignmentPatternKeyKind.Index);

        // Only all-member-keyed or all-index-keyed patterns are classified. A mix of both, or
        // purely positional entries, adds nothing here.
        if (anyNamed && !anyIndexed)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0113",
                SemanticSeverity.Error,
                "A structure assignment pattern in this position cannot take its type from context; " +
                "give it an explicit type.",
                moduleName,
                pattern.Line,
                pattern.Column));
            return;
        }

        if (anyIndexed && !anyNamed)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0114",
                SemanticSeverity.Error,
                "An array assignment pattern in this position cannot take its type from context; " +
                "give it an explicit type.",
                moduleName,
                pattern.Line,
                pattern.Column));
        }
    }

    private static void CheckBitSelect(
        string moduleName,
        HdlScope scope,
        BitSelectExpressionSyntax bs,
        List<HdlSemanticDiagnostic> diags)
    {
        if (TargetsARealVariable(bs.Target, scope))
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0107",
                SemanticSeverity.Error,
                "A real variable cannot be referenced using bit-select syntax.",
                moduleName,
                bs.Line,
                bs.Column));
            return;
        }

        var targetInfo = HdlTypeResolver.ResolveExpressionType(bs.Target, scope);
        var indexInfo = HdlConstantEvaluator.Evaluate(bs.Index, scope);

        // A runtime (non-constant) index is allowed; only a CONSTANT index is bound-checked
        // below.
        if (!indexInfo.IsKnown)
            return;

        // For an unpacked target the index selects an array element. Only the first unpacked
        // dimension is bound-checked, and the method returns without looking at the packed range.
        if (targetInfo.UnpackedDimensions.Count > 0)
        {
            // Indexing an unpacked array -- only the outermost dimension's bounds are
            // checked, and only when they are known.
            var dim = targetInfo.UnpackedDimensions[0];
            if (!dim.IsKnown)
                return;
            // IsKnown is relied on to mean that both Low and High are present.
            if (indexInfo.Value < dim.Low!.Value || indexInfo.Value > dim.High!.Value)
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0033",
                    SemanticSeverity.Warning,
                    $"Array index {indexInfo.Value} is outside the valid range [{dim.Low}:{dim.High}].",
                    moduleName,
                    bs.Line,
                    bs.Column));
            }

            return;
        }

        if (targetInfo.PackedDimensions.Count == 0)
            return;

        // Only the first packed dimension is checked. For a [7:0] vector, index 8 or -1 is
        // reported.
        var bounds = targetInfo.PackedDimensions[0].IndexBounds;
        if (bounds == null)
            return;

        if (indexInfo.Value < bounds.Value.Low || indexInfo.Value > bounds.Value.High)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0009",
                SemanticSeverity.Warning,
                $"Bit select index {indexInfo.Value} is outside the valid range [{bounds.Value.Low}:{bounds.Value.High}].",
                moduleName,
                bs.Line,
                bs.Column));
        }
    }

    private static void CheckPartSelect(
        string moduleName,
        HdlScope scope,
        PartSelectExpressionSyntax ps,
        List<HdlSemanticDiagnostic> diags)
    {
        if (TargetsARealVariable(ps.Target, scope))
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0107",
                SemanticSeverity.Error,
                "A real variable cannot be referenced using part-select syntax.",
                moduleName,
                ps.Line,
                ps.Column));
            return;
        }

        var targetInfo = HdlTypeResolver.ResolveExpressionType(ps.Target, scope);
        if (targetInfo.PackedDimensions.Count == 0)
            return;

        var bounds = targetInfo.PackedDimensions[0].IndexBounds;
        if (bounds == null)
            return;

        var msbInfo = HdlConstantEvaluator.Evaluate(ps.Msb, scope);
        var lsbInfo = HdlConstantEvaluator.Evaluate(ps.Lsb, scope);
        if (!msbInfo.IsKnown || !lsbInfo.IsKnown)
            return;

        // Each end is tested against the bounds on its own, so [3:0] and [0:3] on a [7:0] target
        // both pass.
        if (msbInfo.Value < bounds.Value.Low || msbInfo.Value > bounds.Value.High ||
            lsbInfo.Value < bounds.Value.Low || lsbInfo.Value > bounds.Value.High)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0010",
                SemanticSeverity.Warning,
                $"Part select [{msbInfo.Value}:{lsbInfo.Value}] is outside the valid range [{bounds.Value.Low}:{bounds.Value.High}].",
                moduleName,
                ps.Line,
                ps.Column));
        }
    }

    private static void CheckIndexedPartSelect(
        string moduleName,
        HdlScope scope,
        IndexedPartSelectExpressionSyntax ips,
        List<HdlSemanticDiagnostic> diags)
    {
        if (TargetsARealVariable(ips.Target, scope))
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0107",
                SemanticSeverity.Error,
                "A real variable cannot be referenced using indexed part-select syntax.",
                moduleName,
                ips.Line,
                ips.Column));
            return;
        }

        // The width is checked before the base, so a non-constant or non-positive width is
        // reported even when the base is a runtime value.
        var widthInfo = HdlConstantEvaluator.Evaluate(ips.Width, scope);
        if (!widthInfo.IsKnown)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0037",
                SemanticSeverity.Warning,
                "The width of an indexed part-select ('+:' or '-:') must be a compile-time constant.",
                moduleName,
                ips.Line,
                ips.Column));
            return;
        }

        // A zero width is reported as well, since an indexed select must cover at least one bit.
        if (widthInfo.Value <= 0)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0038",
                SemanticSeverity.Warning,
                $"An indexed part-select's width must be positive (found {widthInfo.Value}).",
                moduleName,
                ips.Line,
                ips.Column));
            return;
        }

        var baseInfo = HdlConstantEvaluator.Evaluate(ips.Base, scope);

        // A runtime (non-constant) base is allowed; only a CONSTANT base is bound-checked
        // below.
        if (!baseInfo.IsKnown)
            return;

        var targetInfo = HdlTypeResolver.ResolveExpressionType(ips.Target, scope);

        // Only the packed dimension's bounds are checked here.
        if (targetInfo.PackedDimensions.Count == 0)
            return;

        var bounds = targetInfo.PackedDimensions[0].IndexBounds;
        if (bounds == null)
            return;

        // The width is known to be positive here. `+:` counts up from the base and `-:` counts
        // down: base 4 `+:` 8 covers [4:11], and base 7 `-:` 4 covers [4:7].
        int width = (int)widthInfo.Value;
        long low, high;
        if (ips.IsPlus)
        {
            low = baseInfo.Value;
            high = baseInfo.Value + width - 1;
        }
        else
        {
            high = baseInfo.Value;
            low = baseInfo.Value - width + 1;
        }

        // Either end may fall outside the first packed dimension's bounds. For a [7:0] target,
        // base 6 `+:` 4 covers [6:9], so it is reported because high 9 > 7.
        if (low < bounds.Value.Low || high > bounds.Value.High)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0039",
                SemanticSeverity.Warning,
                $"Indexed part-select [{baseInfo.Value}{(ips.IsPlus ? "+:" : "-:")}{width}] selects bits " +
                $"[{low}:{high}], outside the valid range [{bounds.Value.Low}:{bounds.Value.High}].",
                moduleName,
                ips.Line,
                ips.Column));
        }
    }

    /// <summary>
    /// Warns when a signed and an unsigned operand are COMPARED against each other. The
    /// comparison is performed unsigned (IEEE-1364), so a signed negative operand that would
    /// normally sort below zero wraps around to a huge positive value -- a classic, hard-to-spot
    /// bug. Deliberately limited to comparison operators: mixing signs in ARITHMETIC
    /// (`sgn + unsgn`) is everywhere in real RTL and would be far too noisy to flag. Comparing
    /// against a constant zero is also spared -- every vector compared to `0` would otherwise
    /// draw a false warning.
    /// </summary>
    private static void CheckSignedUnsignedComparison(
        string moduleName,
        HdlScope scope,
        BinaryExpressionSyntax b,
        List<HdlSemanticDiagnostic> diags)
    {
        // Arithmetic and other operators are never checked here.
        if (!ComparisonOps.Contains(b.Op))
            return;

        var left = HdlTypeResolver.ResolveExpressionType(b.Left, scope);
        var right = HdlTypeResolver.ResolveExpressionType(b.Right, scope);
        // An operand whose signedness cannot be resolved gives no warning, rather than guessing.
        if (left.Signedness == HdlSignedness.Unknown || right.Signedness == HdlSignedness.Unknown)
            return;
        if (left.Signedness == right.Signedness)
            return;                 // both signed or both unsigned -- no conversion occurs

        // A zero on either side skips the warning. This covers both a literal 0 and a parameter
        // that evaluates to 0.
        if (IsConstantZero(b.Left, scope) || IsConstantZero(b.Right, scope))
            return;                 // comparison against 0 is universally safe

        diags.Add(new HdlSemanticDiagnostic(
            "HDLW0040",
            SemanticSeverity.Warning,
            "This comparison mixes a signed and an unsigned operand, " +
            "which can change the comparison's result.",
            moduleName,
            b.Line,
            b.Column));
    }

    /// <summary>
    /// True only when the value folds to a known constant equal to 0.
    /// </summary>
    private static bool IsConstantZero(ExpressionSyntax expr, HdlScope scope)
    {
        var info = HdlConstantEvaluator.Evaluate(expr, scope);
        return info.IsKnown && info.Value == 0;
    }
}
