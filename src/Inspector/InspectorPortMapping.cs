/*
 * Holds one port's row in a port-connection display, as a record with init-only properties. Width,
 * direction and signedness values are each paired with a state, and the computed text properties
 * show a value only when its state is Known. WidthComparison feeds WidthText. WidthText feeds
 * DetailText and CopyText, and ConnectionFormLabel feeds ConnectionText, which CopyText and
 * AccessibleName both append. Three connection states (unconnected, explicitly unconnected and
 * wildcard implicit) suppress the connected-width part in both WidthText and AccessibleName.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalnoLor.Inspector;

/// <summary>
/// One port of a connection relationship. It is deliberately a neutral value: AST declarations,
/// instance connections, generated maps, and later tool records can all build rows for the same
/// display without exposing their extraction model to WPF.
/// </summary>
internal sealed record InspectorPortMappingRow
{
    public string PortName { get; init; } = "";
    public string Direction { get; init; } = "";
    /// <summary>
    /// AccessibleName prints Direction only when this is Known. DetailText and CopyText print any
    /// non-empty Direction whatever its state.
    /// </summary>
    public InspectorValueState DirectionState { get; init; } = InspectorValueState.Unavailable;

    /// <summary>The port's possibly parameterized declared type, for example <c>logic [WIDTH-1:0]</c>.</summary>
    public string DeclaredType { get; init; }

    /// <summary>The port's own resolved width; intentionally distinct from downstream usage widths.</summary>
    public string ExpectedWidth { get; init; } = "";
    /// <summary>
    /// When not Known, WidthText treats ExpectedWidth as a state word and lowercases it behind
    /// "port width". For example, "Unresolved" becomes "port width unresolved".
    /// </summary>
    public InspectorValueState ExpectedWidthState { get; init; } = InspectorValueState.Unavailable;

    /// <summary>Exact connected source; never parsed back from formatted width text.</summary>
    public string ConnectedExpression { get; init; }

    /// <summary>This expression's own resolved width; intentionally distinct from its referenced signal's width.</summary>
    public string ConnectedWidth { get; init; } = "";
    public InspectorValueState ConnectedWidthState { get; init; } = InspectorValueState.Unavailable;
    public string Signedness { get; init; } = "";
    public InspectorValueState SignednessState { get; init; } = InspectorValueState.Unavailable;
    public InspectorConnectionState ConnectionState { get; init; } = InspectorConnectionState.Unknown;
    public InspectorConnectionForm ConnectionForm { get; init; } = InspectorConnectionForm.Unknown;
    public InspectorSourceLink PortDeclarationLink { get; init; }
    public InspectorSourceLink ConnectionLink { get; init; }
    public string ConnectedSymbolName { get; init; }
    public IReadOnlyList<InspectorDiagnosticRow> Diagnostics { get; init; } = Array.Empty<InspectorDiagnosticRow>();
    public bool ConnectedExpressionIsConstant { get; init; }
    public InspectorConnectionAssessment Assessment { get; init; }
    public string AssessmentText { get; init; } = "";
    /// <summary>
    /// Depends only on AssessmentText, not on Assessment, so an assessment with empty text is never
    /// shown.
    /// </summary>
    public bool HasAssessment => AssessmentText.Length > 0;
    public bool CanInspectConnectedSymbol => !string.IsNullOrEmpty(ConnectedSymbolName);

    /// <summary>
    /// Any form not listed, including Unknown, falls through to "connection form unknown".
    /// </summary>
    public string ConnectionFormLabel => ConnectionForm switch
    {
        InspectorConnectionForm.NotApplicable => "not applicable at definition level",
        InspectorConnectionForm.Named => "named",
        InspectorConnectionForm.Ordered => "ordered",
        InspectorConnectionForm.ImplicitWildcard => "implicit (.*)",
        InspectorConnectionForm.ExplicitlyUnconnected => "explicitly unconnected",
        InspectorConnectionForm.Omitted => "not connected",
        _ => "connection form unknown",
    };

    /// <summary>
    /// Widths are compared as ordinal strings, so "8" and "8" match but "8" and "08" differ. If
    /// either state is not Known, the result is Unavailable.
    /// </summary>
    public InspectorWidthComparison WidthComparison =>
        ExpectedWidthState == InspectorValueState.Known && ConnectedWidthState == InspectorValueState.Known
            ? string.Equals(ExpectedWidth, ConnectedWidth, StringComparison.Ordinal)
                ? InspectorWidthComparison.Match : InspectorWidthComparison.Differ
            : InspectorWidthComparison.Unavailable;

    public string WidthText
    {
        get
        {
            var expected = ExpectedWidthState == InspectorValueState.Known ? ExpectedWidth : "port width " + ExpectedWidth.ToLowerInvariant();
            // These states have no connected expression width to report, so only the expected part
            // is returned.
            if (ConnectionState is InspectorConnectionState.Unconnected or InspectorConnectionState.ExplicitlyUnconnected or InspectorConnectionState.WildcardImplicit)
                return expected;
            var connected = ConnectedWidthState == InspectorValueState.Known ? ConnectedWidth : ConnectedWidth.ToLowerInvariant();
            // With expected "8" and connected "4" this yields "8 · connected 4 · widths differ".
            // With an unknown connected width it yields the "not comparable" suffix.
            return WidthComparison switch
            {
                InspectorWidthComparison.Match => expected + " · connected " + connected,
                InspectorWidthComparison.Differ => expected + " · connected " + connected + " · widths differ",
                _ => expected + " · connected " + connected + " · not comparable while a width is unknown",
            };
        }
    }

    public string DetailText
    {
        get
        {
            var parts = new List<string>(4);
            if (Direction.Length > 0) parts.Add(Direction);
            parts.Add(WidthText);
            // Signedness is shown only when it is both Known and non-empty.
            if (SignednessState == InspectorValueState.Known && Signedness.Length > 0) parts.Add(Signedness);
            return string.Join(" · ", parts);
        }
    }

    public string ConnectionText
    {
        get
        {
            var form = ConnectionFormLabel;
            // A null or empty expression leaves only the form label, with no arrow.
            return ConnectedExpression is { Length: > 0 } expression ? form + " → " + expression : form;
        }
    }

    public string CopyText
    {
        get
        {
            // Builds a single comma-separated line of port name, direction, width, signedness,
            // connection and any assessment. The 140 is only a capacity hint.
            var text = new System.Text.StringBuilder(140).Append(PortName);
            if (Direction.Length > 0) text.Append(' ').Append(Direction);
            text.Append(", ").Append(WidthText);
            if (SignednessState == InspectorValueState.Known && Signedness.Length > 0) text.Append(", ").Append(Signedness);
            text.Append(", ").Append(ConnectionText);
            if (HasAssessment) text.Append(", ").Append(AssessmentText);
            return text.ToString();
        }
    }

    public string AccessibleName
    {
        get
        {
            var text = new System.Text.StringBuilder(180).Append("Port ").Append(PortName);
            // Unlike DetailText, this substitutes explicit "unknown" wording so a screen reader
            // never hears an empty field.
            text.Append(", ").Append(DirectionState == InspectorValueState.Known && Direction.Length > 0 ? Direction : "direction unknown");
            text.Append(", ").Append(ExpectedWidthState == InspectorValueState.Known ? "expected width " + ExpectedWidth : "expected width unknown");
            // Uses the same three no-connection states as WidthText.
            if (ConnectionState is not (InspectorConnectionState.Unconnected or InspectorConnectionState.ExplicitlyUnconnected or InspectorConnectionState.WildcardImplicit))
                text.Append(", ").Append(ConnectedWidthState == InspectorValueState.Known ? "connected width " + ConnectedWidth : "connected width unknown");
            if (SignednessState == InspectorValueState.Known && Signedness.Length > 0) text.Append(", ").Append(Signedness);
            text.Append(", ").Append(ConnectionText);
            if (HasAssessment) text.Append(", ").Append(AssessmentText);
            // The count is formatted with the invariant culture and pluralized. For example, 1
            // gives ", 1 related diagnostic" and 3 gives ", 3 related diagnostics".
            if (Diagnostics.Count > 0) text.Append(string.Create(CultureInfo.InvariantCulture, $", {Diagnostics.Count} related diagnostic{(Diagnostics.Count == 1 ? "" : "s")}"));
            return text.ToString();
        }
    }
}
