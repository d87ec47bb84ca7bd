using System;
using System.Collections.Generic;

namespace TalnoLor;

/// <summary>
/// Stable identifiers for project panel tree nodes.
///
/// Identifying a node by the file and the module it refers to merges distinct
/// occurrences: the same file listed twice, or the same module instantiated
/// from two parents, would share an identity and expansion state. This salts
/// repeated sibling keys so each occurrence keeps its own state while every
/// key stays stable across updates.
/// </summary>
internal static class ProjectTreeNodeKey
{
    /// <summary>The node's own key, before sibling disambiguation.</summary>
    public static string BaseKey(string parentKey, RtlProjectHierarchyNode node)
    {
        // The key is stable only while the instance name, module name and file path stay the same.
        return $"{parentKey}/{node.InstanceName}:{node.ModuleName}:{node.FilePath}";
    }

    /// <summary>
    /// Registers one occurrence under its parent. The first occurrence keeps
    /// the base key exactly; a repeat is salted with a deterministic
    /// 1-based occurrence index.
    /// </summary>
    public static string Next(Dictionary<string, int> siblingKeyCounts, string baseKey)
    {
        // A missing entry leaves previous at 0, marking the first occurrence.
        siblingKeyCounts.TryGetValue(baseKey, out int previous);
        siblingKeyCounts[baseKey] = previous + 1;

        // Example: three siblings with base "p/u:m:f" get "p/u:m:f", "p/u:m:f#1" and "p/u:m:f#2".
        // The salts depend on sibling order.
        return previous == 0 ? baseKey : $"{baseKey}#{previous}";
    }

    /// <summary>Fresh per-parent counter, case-sensitive like the key itself.</summary>
    public static Dictionary<string, int> NewCounts() =>
        new(StringComparer.Ordinal);

    /// <summary>
    /// Stable identity for a project-panel section. Each section is unique
    /// per project, so no parent is needed.
    /// </summary>
    public static string ForSection(ProjectPanelSection section) => $"section:{section}";
}
