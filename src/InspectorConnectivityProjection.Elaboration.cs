using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Inspector;

/// <summary>
/// Projects analysis-owned elaboration data into the Inspector's connectivity
/// table. This file must stay free of WPF and the syntax highlighter: the
/// Inspector is read-only and owns zero rendering work, so all resolution here
/// comes from Parser/Symbols data already built for the project.
/// </summary>
internal static partial class InspectorConnectivityProjection
{
    /// <summary>
    /// Ports beyond this count get no row at all, and no notice is added here when rows are
    /// dropped.
    /// </summary>
    internal const int MaxPortMappings = 500; // Bounded instance table.

    /// <summary>
    /// Builds one instance's connectivity page. Every verdict and its display
    /// sentence are resolved here.
    /// </summary>
    public static InspectorInstanceConnectivity FromInstance(RtlProjectElaboratedInstance elaborated, RtlProjectModuleIndex moduleIndex, IReadOnlyList<HdlSyntaxError> diagnostics)
    {
        var instance = elaborated.Instance;
        var definition = instance.ResolvedDefinition;
        // One HashSet per operation prevents the same error row from ever
        // appearing twice: a port's site falls back to the instance line when
        // its connection carries no position.
        var seenDiagnostics = new HashSet<string>(StringComparer.Ordinal);
        var design = InspectorProjectProjection.FromInstance(elaborated, moduleIndex);
        var connections = InspectorProjectProjection.ReadConnections(instance);
        var parentDefinition = moduleIndex.GetPrimaryDefinition(instance.ParentModuleName);
        // A missing parent definition gives an empty map, so no parameter value is known, rather
        // than every value reading as zero.
        var parentVariables = parentDefinition is not null ? SafeDefaults(parentDefinition, moduleIndex) : new Dictionary<string, long?>(StringComparer.Ordinal);
        // The instance-line diagnostics must be claimed before any port row. A port whose site
        // falls back to the instance line then finds them already in the shared set and does not
        // list them again.
        var instanceDiagnostics = DiagnosticsAt(diagnostics, instance.FilePath, instance.Line, seenDiagnostics);
        var rows = new List<InspectorPortMappingRow>();
        // The loop index doubles as the positional fallback that connections.For receives for this
        // port.
        for (var i = 0; i < design.Ports.Count && i < MaxPortMappings; i++)
        {
            var port = design.Ports[i];
            var connection = connections.For(port.Name, i);
            var declaration = definition?.Ports.FirstOrDefault(p => string.Equals(p.Name, port.Name, StringComparison.Ordinal));
            // A missing node or a start line of zero or less counts as "no position", so the row
            // links to the instance line instead.
            var siteLine = connection.Node?.Span.StartLine is > 0 and var startLine ? startLine : instance.Line;
            var (connectedWidth, connectedState, connectedBits) = ConnectedWidth(connection, parentDefinition, parentVariables);
            var row = new InspectorPortMappingRow
            {
                PortName = port.Name,
                Direction = port.Direction,
                DirectionState = port.DirectionState,
                DeclaredType = port.DeclaredType,
                ExpectedWidth = port.Width,
                ExpectedWidthState = port.WidthState,
                ConnectedExpression = connection.Expression,
                ConnectedWidth = connectedWidth,
                ConnectedWidthState = connectedState,
                Signedness = port.Signedness,
                SignednessState = port.SignednessState,
                ConnectionState = connection.State,
                ConnectionForm = connection.Form,
                PortDeclarationLink = declaration is not null && definition is not null ? Link(definition.FilePath, declaration.Line, declaration.Column) : null,
                ConnectionLink = Link(instance.FilePath, siteLine, 0),
                ConnectedSymbolName = ResolvableSymbolName(connection.Expression),
                ConnectedExpressionIsConstant = IsConstantExpressionNode(connection.Node?.Expression),
                Diagnostics = DiagnosticsAt(diagnostics, instance.FilePath, siteLine, seenDiagnostics),
            };
            // The verdict's bit counts come from the elaborated port, not from the design row's
            // display width.
            var resolvedPort = elaborated.Ports.FirstOrDefault(p => string.Equals(p.Name, port.Name, StringComparison.Ordinal));
            var (assessment, assessmentText) = Assess(row, resolvedPort?.Width, connectedBits);
            // The row is built first because Assess reads its states and strings. The verdict is
            // then attached to a copy made with "with".
            rows.Add(row with { Assessment = assessment, AssessmentText = assessmentText });
        }
        return new InspectorInstanceConnectivity
        {
            HierarchicalPath = elaborated.InstancePath,
            ModuleType = instance.InstanceType,
            InstanceName = instance.DisplayName,
            ParentModuleName = instance.ParentModuleName.Length > 0 ? instance.ParentModuleName : null,
            EnclosingIpComponent = InheritedIp(elaborated),
            DefinitionSite = design.DefinitionSite,
            InstanceSite = design.InstanceSite,
            Parameters = design.Parameters,
            PortMappings = rows,
            Diagnostics = instanceDiagnostics,
            ParametersNote = design.ParametersNote,
            PortsNote = design.PortsNote,
        };
    }

    /// <summary>
    /// The whole verdict language lives here. It is a pure function of column
    /// states and the two resolved widths; the table only receives finished
    /// <see cref="InspectorConnectionAssessment"/> values.
    /// </summary>
    private static (InspectorConnectionAssessment Assessment, string Text) Assess(InspectorPortMappingRow row, long? expectedBits, long? connectedBits)
    {
        switch (row.ConnectionState)
        {
            case InspectorConnectionState.Connected:
                // The constant check runs before the width check, so a constant actual with a
                // differing width is reported as tied, never as a width difference.
                if (IsConstantActual(row, out var constant))
                    return (InspectorConnectionAssessment.TiedToConstant, "Tied to the constant " + constant + ".");
                if (row.WidthComparison == InspectorWidthComparison.Differ)
                {
                    var text = $"The port is {row.ExpectedWidth}; the connected expression is {row.ConnectedWidth}.";
                    // The surplus sentence needs both bit counts resolved and the connection
                    // wider. For example, port 8 and connection 12 adds "The upper 4 bits are not
                    // carried." A narrower connection gets only the first sentence.
                    if (expectedBits is { } expected && connectedBits is { } actual && actual > expected)
                    {
                        var surplus = actual - expected;
                        // The singular wording is used when exactly one bit is dropped.
                        text += surplus == 1 ? " The upper 1 bit is not carried." : string.Create(CultureInfo.InvariantCulture, $" The upper {surplus} bits are not carried.");
                    }
                    return (InspectorConnectionAssessment.WidthDiffers, text);
                }
                return (InspectorConnectionAssessment.Connected, "");
            case InspectorConnectionState.Unconnected:
            case InspectorConnectionState.ExplicitlyUnconnected:
                // The direction word is used only when it is known and non-empty, giving "input
                // port". Otherwise the text says just "port".
                var direction = row.DirectionState == InspectorValueState.Known && row.Direction.Length > 0 ? row.Direction + " port" : "port";
                return (InspectorConnectionAssessment.NoConnectionWritten, "No connection is written for this " + direction + " at this instantiation.");
            default:
                // Unknown and unparsed connections make no assertion: the
                // column carries the reason, and no comparison is attempted.
                return (InspectorConnectionAssessment.NotAssessed, "");
        }
    }

    /// <summary>
    /// True exactly when the connected actual is a constant — decided by the
    /// structural expression tree, so a numeric literal like "8'hFF" is never
    /// mistaken for a symbol reference.
    /// </summary>
    private static bool IsConstantActual(InspectorPortMappingRow row, out string constant)
    {
        constant = row.ConnectedExpression ?? "";
        return constant.Length > 0 && row.ConnectedExpressionIsConstant;
    }

    private static bool IsConstantExpressionNode(HdlExpressionAstNode? expression)
    {
        // Parentheses are peeled first, so "(8'hFF)" is still recognised as a constant.
        while (expression is HdlParenthesizedExpressionNode parenthesized)
            expression = parenthesized.Inner;
        return expression is HdlLiteralExpressionNode || expression?.IsConstantExpression == true;
    }

    /// <summary>
    /// This matches one identifier with optional surrounding whitespace, and "$" is allowed after
    /// the first character. Bit-selects, dotted names and escaped identifiers do not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SingleIdentifier = new System.Text.RegularExpressions.Regex(@"^\s*([A-Za-z_][A-Za-z0-9_$]*)\s*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Failsafe reader for <c>GetOwnDefaults</c>, which walks unvalidated
    /// parser expression trees and may throw. On parser-shape failure defaults
    /// are UNKNOWN, never zero — a parameter's real default must never be
    /// fabricated.
    /// </summary>
    private static IReadOnlyDictionary<string, long?> SafeDefaults(RtlProjectModuleDefinition definition, RtlProjectModuleIndex moduleIndex)
    {
        // Only the three listed exception types are absorbed. Any other exception still propagates
        // to the caller.
        try
        {
            return RtlProjectElaborationService.GetOwnDefaults(definition, moduleIndex);
        }
        catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException or OverflowException)
        {
            return new Dictionary<string, long?>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Returns a connection's symbol identity only when its actual is exactly
    /// one identifier. Literals, buses, concatenations and arithmetic cannot
    /// be resolved to one declaration.
    /// </summary>
    internal static string? ResolvableSymbolName(string? actualText)
    {
        // Null and empty actuals have no symbol identity.
        if (actualText is not { Length: > 0 })
            return null;
        var match = SingleIdentifier.Match(actualText);
        return match.Success ? match.Groups[1].Value : null;
    }

}
