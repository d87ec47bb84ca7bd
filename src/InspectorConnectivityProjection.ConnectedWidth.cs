using System;
using System.Collections.Generic;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Inspector;

internal static partial class InspectorConnectivityProjection
{
    /// <summary>
    /// The width of a port's connected actual, computed in the parent module with the parent's
    /// own parameter values: the display text, its state and the bit count when known.
    /// </summary>
    private static (string Width, InspectorValueState State, long? Bits) ConnectedWidth(
        InspectorProjectProjection.InstanceConnectionAnswer connection,
        RtlProjectModuleDefinition? parentDefinition,
        IReadOnlyDictionary<string, long?> parentVariables)
    {
        // Only a written actual has a width; no comparison is made for the other forms.
        if (connection.State != InspectorConnectionState.Connected || connection.Node?.Expression is null)
            return ("Unknown", InspectorValueState.Unknown, null);
        if (parentDefinition is null)
            return ("Unresolved", InspectorValueState.Unresolved, null);
        long? bits;
        try
        {
            bits = RtlProjectWidthCalculator.ComputeConnectedSignalWidth(connection.Node.Expression, parentDefinition, parentVariables);
        }
        catch (Exception exception) when (exception is InvalidOperationException or OverflowException or KeyNotFoundException)
        {
            bits = null;
        }
        return bits is { } known
            ? (InspectorSnapshotBuilder.FormatBits(known), InspectorValueState.Known, known)
            : ("Unresolved", InspectorValueState.Unresolved, null);
    }
}
