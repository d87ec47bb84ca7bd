using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor
{
    /// <summary>The port connections an instance effectively makes, with an implicit <c>.*</c> expanded to same-name connections.</summary>
    internal static class RtlProjectWildcardConnections
    {
        /// <summary>
        /// The instance's written connections, followed, when the instantiation uses <c>.*</c>, by one
        /// <c>.port(port)</c> for each target port not named explicitly whose name the instantiating
        /// scope resolves (every such port when the scope is unknown). A name exported by several
        /// wildcard-imported packages is left unconnected and reported as PROJ0065.
        /// </summary>
        public static List<HdlPortConnectionNode> Effective(
            HdlModuleInstantiationNode instantiation,
            HdlModuleInstanceNode instance,
            RtlProjectModuleDefinition target,
            HdlScope? enclosingScope,
            RtlProjectInstanceReference reference,
            List<HdlSyntaxError>? diagnostics)
        {
            var connections = instance.Children.OfType<HdlPortConnectionNode>().ToList();
            if (!instantiation.HasWildcardConnection)
                return connections;

            var named = new HashSet<string>(
                connections.Where(c => c.FormalName is not null).Select(c => c.FormalName!),
                StringComparer.Ordinal);
            foreach (var port in target.Ports)
            {
                if (string.IsNullOrEmpty(port.Name) || named.Contains(port.Name))
                    continue;
                if (enclosingScope is not null && enclosingScope.Resolve(port.Name) is null)
                {
                    var candidates = enclosingScope.FindWildcardCandidates(port.Name);
                    if (candidates is { Count: > 1 })
                    {
                        diagnostics?.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                            reference.FilePath, target.Language, reference.Line,
                            $"The implicit '.*' connection of port '{port.Name}' on instance '{reference.InstanceName}' (module '{target.Name}') is ambiguous: " +
                            $"'{port.Name}' is exported by {string.Join(", ", candidates.Select(c => "'" + c.Name + "'"))}. The port is left unconnected.",
                            "PROJ0065", "Ambiguous wildcard port connection", column: reference.Column));
                        continue;
                    }
                    if (candidates is null)
                        continue;
                }
                var implicitConnection = new HdlPortConnectionNode(port.Name, port.Name);
                implicitConnection.SetExpression(new HdlIdentifierExpressionNode(port.Name));
                connections.Add(implicitConnection);
            }
            return connections;
        }
    }
}
