using System;
using System.Collections.Generic;
using TalnoLor.Project;

namespace TalnoLor.Inspector;

/// <summary>Finds the project design unit (module or elaborated instance) behind an inspected symbol and projects its data.</summary>
internal static class InspectorSymbolDesignUnitResolver
{
    /// <summary>The design unit's data with its instance connectivity or module summary; <see cref="None"/> when the project has none.</summary>
    internal sealed record Result(
        InspectorDesignUnitData? Unit,
        InspectorInstanceConnectivity Connectivity,
        InspectorModuleSummary ModuleSummary)
    {
        public static readonly Result None =
            new(null, InspectorInstanceConnectivity.None, InspectorModuleSummary.None);
    }

    /// <summary>The elaborated instance <paramref name="instanceName"/> of <paramref name="moduleType"/> declared at the given file and line.</summary>
    public static Result ResolveInstance(string moduleType, string instanceName, string filePath, int line,
        ProjectHierarchySnapshot hierarchy, IReadOnlyList<HdlSyntaxError> diagnostics)
    {
        if (hierarchy.ModuleIndex is not { } index || hierarchy.Elaboration is not { } elaboration)
            return Result.None;

        RtlProjectElaboratedInstance? instance =
            FindElaboratedInstance(elaboration, moduleType, instanceName, filePath, line);
        if (instance is null)
            return Result.None;

        return new Result(
            InspectorProjectProjection.FromInstance(instance, index),
            InspectorConnectivityProjection.FromInstance(instance, index, diagnostics),
            InspectorModuleSummary.None);
    }

    /// <summary>The module or interface <paramref name="moduleName"/> as the project declares it.</summary>
    public static Result ResolveModule(string moduleName, ProjectHierarchySnapshot hierarchy,
        IReadOnlyList<HdlSyntaxError> diagnostics)
    {
        if (hierarchy.ModuleIndex is not { } index)
            return Result.None;

        RtlProjectModuleDefinition? definition = index.GetPrimaryDefinition(moduleName)
            ?? (index.InterfaceDefinitionsByName.TryGetValue(moduleName, out RtlProjectModuleDefinition? iface)
                ? iface : null);
        if (definition is null)
            return Result.None;

        return new Result(
            InspectorProjectProjection.FromDefinition(definition, index),
            InspectorInstanceConnectivity.None,
            InspectorConnectivityProjection.FromDefinition(definition, hierarchy, diagnostics));
    }

    /// <summary>The first elaborated instance of <paramref name="moduleName"/> named <paramref name="instanceName"/> instantiated at the given file and line.</summary>
    public static RtlProjectElaboratedInstance? FindElaboratedInstance(RtlProjectElaborationResult elaboration,
        string? moduleName, string? instanceName, string filePath, int line)
    {
        foreach (RtlProjectElaboratedInstance instance in elaboration.Instances)
        {
            RtlProjectInstanceReference reference = instance.Instance;
            if (reference.Line == line
                && string.Equals(reference.InstanceName, instanceName, StringComparison.Ordinal)
                && string.Equals(reference.InstanceType, moduleName, StringComparison.Ordinal)
                && RtlProjectFilePolicy.AreSameFile(reference.FilePath, filePath))
                return instance;
        }

        return null;
    }
}
