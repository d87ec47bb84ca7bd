using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Inspector;

internal static partial class InspectorConnectivityProjection
{
    /// <summary>
    /// A child's path in the active elaboration, or null when it is not
    /// represented there.
    /// </summary>
    private static string? PathOf(RtlProjectElaborationResult? elaboration, RtlProjectInstanceReference child)
    {
        var instance = ElaboratedOf(elaboration, child);
        // An empty path is treated the same as no elaborated instance.
        return instance is { InstancePath.Length: > 0 } ? instance.InstancePath : null;
    }

    /// <summary>
    /// The enclosing IP component name carried by this instance's elaboration
    /// record. Returns null when no name is stored or when it names this
    /// instance's own module type rather than an enclosing boundary.
    /// </summary>
    private static string? InheritedIp(RtlProjectElaboratedInstance elaborated)
    {
        var ip = elaborated.EnclosingIpComponent;
        // A name equal to the instance's own type means the instance is the IP itself, not inside
        // one.
        return ip is not null && !string.Equals(ip, elaborated.Instance.InstanceType, StringComparison.Ordinal) ? ip : null;
    }

    private static RtlProjectElaboratedInstance? ElaboratedOf(RtlProjectElaborationResult? elaboration, RtlProjectInstanceReference child)
    {
        if (elaboration is null)
            return null;
        foreach (var instance in elaboration.Instances)
        {
            var reference = instance.Instance;
            // The match key is line, instance name and same file. Column is ignored and the first
            // match wins.
            if (reference.Line == child.Line && string.Equals(reference.InstanceName, child.InstanceName, StringComparison.Ordinal) && RtlProjectFilePolicy.AreSameFile(reference.FilePath, child.FilePath))
                return instance;
        }
        return null;
    }

    /// <summary>
    /// Every project diagnostic located on the given line of the given file.
    /// </summary>
    private static List<InspectorDiagnosticRow> DiagnosticsAt(IReadOnlyList<HdlSyntaxError> diagnostics, string filePath, int line, HashSet<string> seen)
    {
        // No file or a non-positive line yields an empty list without touching the shared seen
        // set.
        if (filePath.Length == 0 || line <= 0)
            return new List<InspectorDiagnosticRow>();
        return InspectorDiagnosticProjection.Project(diagnostics.Where(d => d.Line == line && d.FilePath is { Length: > 0 } diagnosticFile && RtlProjectFilePolicy.AreSameFile(diagnosticFile, filePath)), filePath, seen);
    }

    private static InspectorSourceLink? Link(string filePath, int line, int column)
    {
        // There is no link without a file and a positive line. Column is passed through unchecked,
        // and connection links use 0.
        return filePath is { Length: > 0 } && line > 0 ? new InspectorSourceLink(filePath, line, column, true) : null;
    }
}
