/*
 * Classifies each output port of a module as proven driven, proven undriven, or driven with
 * incomplete evidence, and builds the warning for an undriven one. FindOutputDriveFacts gathers
 * the base signal names written by continuous assignments, procedural assignments and
 * value-applying procedural continuous assignments. It also gathers actuals bound to instance
 * ports that the resolver says drive them, and keeps names with unknown binding evidence in a
 * separate set. An empty generate block, gate primitive drivers, or a wildcard connection on an
 * instance whose signature is missing or ambiguous marks every output Unknown instead.
 * BuildDiagnostic turns one fact into an HDLW0045 warning.
 */
using TalnoLor.HdlEngine.Ast;

namespace TalnoLor.HdlEngine.Analysis;

internal static class HdlOutputDriveAnalyzer
{
    internal static List<HdlOutputDriveFact> FindOutputDriveFacts(
        HdlModuleNode moduleNode,
        HdlModulePortIndex modulePorts)
    {
        // Only ports whose Direction equals "output" exactly are checked; the string comparison is
        // case-sensitive, and other directions are ignored.
        var outputPorts = moduleNode.Children
            .OfType<HdlPortNode>()
            .Where(p => p.Direction == "output")
            .ToList();
        if (outputPorts.Count == 0)
            return new List<HdlOutputDriveFact>();
        // These constructs hold drivers that the scans below do not follow, so every output gets
        // Unknown rather than a possibly false undriven verdict.
        if (moduleNode.Children.OfType<HdlGenerateBlockNode>().Any(g => g.Children.Count == 0)
            || moduleNode.HasGatePrimitiveDrivers)
            return UniformFacts(moduleNode, outputPorts, HdlOutputDriveEvidence.Unknown);

        // Names compare ordinally, so signals whose names differ only in letter case are distinct.
        var driven = new HashSet<string>(StringComparer.Ordinal);
        foreach (var assign in HdlAstQuery.Descendants(moduleNode).OfType<HdlContinuousAssignmentNode>())
            CollectBaseNames(assign.LeftExpression, driven);
        foreach (var proc in HdlAstQuery.Descendants(moduleNode).OfType<HdlProceduralAssignmentNode>())
            CollectBaseNames(proc.LeftExpression, driven);
        // A procedural continuous assignment counts as a driver only when AppliesValue is set.
        foreach (var pca in HdlAstQuery.Descendants(moduleNode).OfType<HdlProceduralContinuousAssignmentNode>().Where(n => n.AppliesValue))
            CollectBaseNames(pca.LeftExpression, driven);

        var unknownActuals = new HashSet<string>(StringComparer.Ordinal);
        foreach (var inst in HdlAstQuery.Descendants(moduleNode).OfType<HdlModuleInstantiationNode>())
        {
            var signature = modulePorts.Find(inst.ModuleType);
            var connections = HdlAstQuery.Descendants(inst).OfType<HdlPortConnectionNode>().ToList();
            // ClassifyList receives, for each connection, whether it is named; Resolve uses the
            // result to map a formal name or a position to a port.
            var listForm = HdlInstanceConnectionResolver.ClassifyList(connections.Select(c => c.FormalName != null));

            var boundFormals = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < connections.Count; i++)
            {
                var conn = connections[i];
                // i is the connection's position in the list, used when the binding is positional.
                var binding = HdlInstanceConnectionResolver.Resolve(signature, conn.FormalName, i, listForm);
                // Formals bound here are remembered so the wildcard pass below skips ports that
                // were already connected explicitly.
                if (binding.FormalName is { Length: > 0 } boundName)
                    boundFormals.Add(boundName);

                // Actuals with unknown evidence go to their own set, so an output reached only
                // through them is reported as incomplete rather than undriven.
                if (binding.DrivesActual)
                    CollectBaseNames(conn.Expression, driven);
                else if (binding.Evidence == HdlDriverEvidence.Unknown)
                    CollectBaseNames(conn.Expression, unknownActuals);
            }

            if (inst.HasWildcardConnection)
            {
                // A wildcard that cannot be resolved abandons the whole module: every output
                // becomes Unknown, discarding names already gathered.
                if (signature == null || signature.IsAmbiguous)
                    return UniformFacts(moduleNode, outputPorts, HdlOutputDriveEvidence.Unknown);
                // A wildcard connects each remaining port to the same-named signal, so the port
                // name itself is recorded.
                foreach (var port in signature.Ports)
                {
                    // Unnamed ports and ports bound explicitly above are skipped.
                    if (port.Name.Length == 0 || boundFormals.Contains(port.Name))
                        continue;
                    var wBinding = HdlInstanceConnectionResolver.ResolveWildcard(signature, port.Name);
                    if (wBinding.DrivesActual)
                        driven.Add(port.Name);
                    else if (wBinding.Evidence == HdlDriverEvidence.Unknown)
                        unknownActuals.Add(port.Name);
                }
            }
        }

        var facts = new List<HdlOutputDriveFact>();
        // Driven takes precedence. A port q found in both sets is ProvenDriven, q found only in
        // unknownActuals is DrivenEvidenceIncomplete, and q found in neither is ProvenUndriven.
        foreach (var port in outputPorts)
            facts.Add(new HdlOutputDriveFact(
                moduleNode.Name,
                port.Name,
                port.Span.StartLine,
                port.Span.StartColumn,
                driven.Contains(port.Name)
                    ? HdlOutputDriveEvidence.ProvenDriven
                    : unknownActuals.Contains(port.Name)
                        ? HdlOutputDriveEvidence.DrivenEvidenceIncomplete
                        : HdlOutputDriveEvidence.ProvenUndriven));

        return facts;
    }

    /// <summary>
    /// Gives every output port the same evidence, in port order.
    /// </summary>
    private static List<HdlOutputDriveFact> UniformFacts(
        HdlModuleNode moduleNode,
        List<HdlPortNode> outputPorts,
        HdlOutputDriveEvidence evidence)
    {
        var facts = new List<HdlOutputDriveFact>(outputPorts.Count);
        foreach (var port in outputPorts)
            facts.Add(new HdlOutputDriveFact(
                moduleNode.Name,
                port.Name,
                port.Span.StartLine,
                port.Span.StartColumn,
                evidence));
        return facts;
    }

    /// <summary>
    /// Reduces a written expression to the base names it assigns. Selects and parentheses recurse
    /// into their target, and concatenations recurse into each expression child. For example,
    /// {a[3], b[7:0]} yields a and b. Any other expression kind adds nothing.
    /// </summary>
    private static void CollectBaseNames(HdlExpressionAstNode? expr, HashSet<string> names)
    {
        switch (expr)
        {
            case null:
                return;
            case HdlIdentifierExpressionNode ident:
                names.Add(ident.Name);
                break;
            case HdlEscapedIdentifierExpressionNode escaped:
                names.Add(escaped.Name);
                break;
            case HdlBitSelectExpressionNode bitSel:
                CollectBaseNames(bitSel.Target, names);
                break;
            case HdlPartSelectExpressionNode partSel:
                CollectBaseNames(partSel.Target, names);
                break;
            case HdlIndexedPartSelectExpressionNode ipSel:
                CollectBaseNames(ipSel.Target, names);
                break;
            case HdlParenthesizedExpressionNode paren:
                CollectBaseNames(paren.Inner, names);
                break;
            case HdlConcatenationExpressionNode concat:
                foreach (var child in concat.Children.OfType<HdlExpressionAstNode>())
                    CollectBaseNames(child, names);
                break;
        }
    }

    /// <summary>
    /// fallbackLine replaces a fact line of zero or less, while the column is passed through
    /// unchanged. Details is set after Enrich, so it ends as the plain message regardless of what
    /// Enrich does.
    /// </summary>
    internal static HdlSyntaxError BuildDiagnostic(
        HdlOutputDriveFact fact,
        string filePath,
        RtlLanguage language,
        int fallbackLine,
        HdlDiagnosticSourceStage sourceStage)
    {
        var message = $"Output port '{fact.PortName}' in module '{fact.ModuleName}' is never driven.";
        var error = new HdlSyntaxError(
            filePath,
            language,
            fact.Line > 0 ? fact.Line : fallbackLine,
            fact.Column,
            "Semantic: [HDLW0045] " + message,
            HdlDiagnosticSeverity.Warning)
        {
            InternalId = "HDLW0045",
            SourceStage = sourceStage
        };
        RuleEngine.HdlDiagnosticRuleMapper.Enrich(error, "HDLW0045");
        error.Details = message;
        return error;
    }
}
