/*
 * Builds the Inspector summary for one module definition from the project hierarchy snapshot.
 * Without a module index it returns only the name, port and parameter counts and definition site.
 * Otherwise it sorts the module's own source instantiations into IP-component, resolved and
 * unresolved child lists, counts every source instantiation of this module across all parents, and
 * lists the records of this module type in the active elaboration. Module-scoped diagnostics,
 * imported packages and a completeness verdict are then attached. Path, IP and link values come
 * from the partial class's shared helpers.
 */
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
    /// Projects a module definition into its inspector summary, mapping
    /// children against actual elaborated instances. Returns a no-project
    /// summary when the hierarchy is unavailable.
    /// </summary>
    public static InspectorModuleSummary FromDefinition(RtlProjectModuleDefinition definition, Project.ProjectHierarchySnapshot hierarchy, IReadOnlyList<HdlSyntaxError> diagnostics)
    {
        var moduleIndex = hierarchy.ModuleIndex;
        // With no module index, nothing about children, instances, packages or diagnostics is
        // read, and completeness is fixed at NoProjectAnalysis regardless of the hierarchy state.
        if (moduleIndex is null)
        {
            return new InspectorModuleSummary
            {
                ModuleName = definition.Name,
                Completeness = InspectorContextCompleteness.NoProjectAnalysis,
                PortCount = definition.Ports.Count,
                ParameterCount = definition.Parameters.Count,
                DefinitionSite = Link(definition.FilePath, definition.Line, definition.Column),
            };
        }
        var elaboration = hierarchy.Elaboration;
        var direct = new List<InspectorInstanceRow>();
        var unresolved = new List<InspectorInstanceRow>();
        var ipChildren = new List<InspectorInstanceRow>();
        var interfaceNames = new SortedSet<string>(StringComparer.Ordinal);
        // Children are keyed by this definition's name as parent; a module that instantiates
        // nothing leaves all three child lists empty.
        if (moduleIndex.InstancesByParentModule.TryGetValue(definition.Name, out var children))
        {
            foreach (var child in children)
            {
                var classification = moduleIndex.ClassifyModule(child.InstanceType);
                var row = new InspectorInstanceRow
                {
                    InstanceName = child.DisplayName,
                    ModuleType = child.InstanceType,
                    HierarchicalPath = PathOf(elaboration, child),
                    EnclosingIpComponent = ElaboratedOf(elaboration, child) is { } enclosing ? InheritedIp(enclosing) : null,
                    Site = Link(child.FilePath, child.Line, child.Column),
                    DefinitionSite = child.ResolvedDefinition is { } childDefinition ? Link(childDefinition.FilePath, childDefinition.Line, childDefinition.Column) : null,
                    IsResolved = child.IsResolved,
                    Classification = classification,
                };
                // Classification wins over resolution: an IP-component child goes to ipChildren
                // whether or not it resolved, and only non-IP children are split on IsResolved, so
                // each child lands in exactly one list.
                if (classification == RtlModuleClassification.IpComponent)
                    ipChildren.Add(row);
                else if (child.IsResolved)
                    direct.Add(row);
                else
                    unresolved.Add(row);
                // The interface check is independent of the list choice; the ordinal SortedSet
                // keeps names distinct and sorted, so two instances of the same interface type add
                // one name.
                if (moduleIndex.InterfaceDefinitionsByName.ContainsKey(child.InstanceType) || moduleIndex.InterfaceNames.Contains(child.InstanceType))
                    interfaceNames.Add(child.InstanceType);
            }
        }
        var known = new List<InspectorInstanceRow>();
        var sourceInstantiations = 0;
        // This counts source instantiations under every parent, elaborated or not, so it can
        // exceed the known elaborated count, for example 2 here with 0 known when the parent is
        // never elaborated.
        foreach (var (_, instances) in moduleIndex.InstancesByParentModule)
        {
            foreach (var instance in instances)
            {
                if (string.Equals(instance.InstanceType, definition.Name, StringComparison.Ordinal))
                    sourceInstantiations++;
            }
        }
        // Known instances come only from the active elaboration; a null elaboration leaves the
        // list empty.
        if (elaboration is not null)
        {
            foreach (var instance in elaboration.Instances)
            {
                if (!string.Equals(instance.Instance.InstanceType, definition.Name, StringComparison.Ordinal))
                    continue;
                // One row per elaborated record, always marked resolved; an empty instance path is
                // shown as null rather than as an empty string.
                known.Add(new InspectorInstanceRow
                {
                    InstanceName = instance.Instance.DisplayName,
                    ModuleType = instance.Instance.InstanceType,
                    HierarchicalPath = instance.InstancePath.Length > 0 ? instance.InstancePath : null,
                    Site = Link(instance.Instance.FilePath, instance.Instance.Line, instance.Instance.Column),
                    DefinitionSite = Link(definition.FilePath, definition.Line, definition.Column),
                    IsResolved = true,
                });
            }
        }
        // A fresh set per call, so duplicate diagnostics are suppressed only within this summary.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Diagnostics are matched by module name with ordinal comparison, not by file.
        var moduleDiagnostics = InspectorDiagnosticProjection.Project(diagnostics.Where(d => string.Equals(d.ModuleName, definition.Name, StringComparison.Ordinal)), definition.FilePath, seen);
        // Every projected row that is not an error is counted as a warning.
        var errors = moduleDiagnostics.Count(d => d.IsError);
        return new InspectorModuleSummary
        {
            ModuleName = definition.Name,
            Completeness = DescribeCompleteness(hierarchy, known.Count),
            KnownElaboratedInstanceCount = known.Count,
            SourceInstantiationCount = sourceInstantiations,
            PortCount = definition.Ports.Count,
            ParameterCount = definition.Parameters.Count,
            DirectChildren = direct,
            UnresolvedChildren = unresolved,
            IpComponentChildren = ipChildren,
            KnownInstances = known,
            ReferencedPackages = ReferencedPackages(definition, moduleIndex),
            ReferencedInterfaces = interfaceNames.ToList(),
            ErrorCount = errors,
            WarningCount = moduleDiagnostics.Count - errors,
            Diagnostics = moduleDiagnostics,
            DefinitionSite = Link(definition.FilePath, definition.Line, definition.Column),
        };
    }

    /// <summary>
    /// Distinct, sorted package names this module's source imports. Read from
    /// the already-attached source AST (no re-parse).
    /// </summary>
    private static IReadOnlyList<string> ReferencedPackages(RtlProjectModuleDefinition definition, RtlProjectModuleIndex moduleIndex)
    {
        var names = new SortedSet<string>(StringComparer.Ordinal);
        IEnumerable<HdlImportDeclarationNode> imports = Array.Empty<HdlImportDeclarationNode>();
        // The module AST is tried first, then the interface AST; a definition found in neither
        // yields an empty package list.
        if (moduleIndex.AstByDefinition.TryGetValue(definition, out var module))
            imports = module.Children.OfType<HdlImportDeclarationNode>();
        else if (moduleIndex.AstByInterfaceDefinition.TryGetValue(definition, out var interfaceNode))
            imports = interfaceNode.Children.OfType<HdlImportDeclarationNode>();
        foreach (var import in imports)
        {
            foreach (var (packageName, _) in import.Imports)
            {
                // Import entries with an empty package name are skipped, and the sorted set
                // removes repeats across import declarations.
                if (packageName.Length > 0)
                    names.Add(packageName);
            }
        }
        return names.ToList();
    }

    private static InspectorContextCompleteness DescribeCompleteness(Project.ProjectHierarchySnapshot hierarchy, int knownInstances)
    {
        // The guarded Elaborated arm must precede the plain one. Elaborated with 3 known instances
        // gives Elaborated, with 0 gives NotInActiveElaboration; the fallback and in-progress
        // states give StructuralOnly; any other state gives NoProjectAnalysis.
        return hierarchy.State switch
        {
            Project.ProjectHierarchyState.Elaborated when knownInstances > 0 => InspectorContextCompleteness.Elaborated,
            Project.ProjectHierarchyState.Elaborated => InspectorContextCompleteness.NotInActiveElaboration,
            Project.ProjectHierarchyState.StructuralFallback or Project.ProjectHierarchyState.Elaborating or Project.ProjectHierarchyState.ElaborationFailedWithFallback => InspectorContextCompleteness.StructuralOnly,
            _ => InspectorContextCompleteness.NoProjectAnalysis,
        };
    }
}
