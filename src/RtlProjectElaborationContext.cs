using System.Text;

namespace TalnoLor;

/// <summary>
/// The scope one module is elaborated in: its hierarchical path, its definition, the parameter and
/// type-parameter values it was bound with, the defparams still travelling down, its depth and its IP.
/// </summary>
internal sealed record RtlProjectElaborationContext(
    string InstancePath,
    RtlProjectModuleDefinition Definition,
    Dictionary<string, long?> Values,
    Dictionary<string, string> TypeValues,
    IReadOnlyList<RtlProjectPendingDefparam>? PendingDefparams,
    int Depth,
    string? EnclosingIpComponent)
{
    /// <summary>The defparams still travelling down; none at a root.</summary>
    public IReadOnlyList<RtlProjectPendingDefparam> PendingDefparams { get; } = PendingDefparams ?? [];

    /// <summary>
    /// The definition and its bound values as one key: two contexts with the same signature elaborate
    /// to the same port shape, so the shape is computed once.
    /// </summary>
    public string Signature { get; } = BuildSignature(Definition, Values, TypeValues);

    private static string BuildSignature(RtlProjectModuleDefinition definition, Dictionary<string, long?> values, Dictionary<string, string> typeValues)
    {
        var text = new StringBuilder();
        // Including the file and line keeps same-named definitions in different places apart.
        // Path, depth, pending defparams and IP are not part of the key.
        text.Append(definition.Name).Append('@').Append(definition.FilePath).Append(':').Append(definition.Line);
        foreach (var (name, value) in values.OrderBy(v => v.Key, StringComparer.Ordinal))
            text.Append('|').Append(name).Append('=').Append(value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?");
        foreach (var (name, type) in typeValues.OrderBy(v => v.Key, StringComparer.Ordinal))
            text.Append("|type ").Append(name).Append('=').Append(type);
        return text.ToString();
    }
}
