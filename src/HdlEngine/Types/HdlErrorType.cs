using System.Runtime.CompilerServices;

namespace TalnoLor.HdlEngine.Types;

/// <summary>
/// Error-type / unresolved-type propagation.
///
/// <para>When a type reference cannot be canonicalized, semantic analysis uses an
/// error-typed <see cref="HdlCanonicalType"/> carrying a structured reason rather than
/// throwing. The error type:</para>
/// <list type="bullet">
///   <item>records the rule, internal id and source position of the failure,</item>
///   <item>lets downstream checks short-circuit (see <see cref="IsError"/>).</item>
/// </list>
/// </summary>
internal static class HdlErrorType
{
    /// <summary>The single shared unresolved type for a type reference that could not be
    /// typed at all. Reused (not re-created) so cascades short-circuit cheaply.</summary>
    public static readonly HdlCanonicalType Unresolved = new()
    {
        Category = HdlTypeCategory.Unresolved,
        Width = HdlTypeWidth.Unresolved,
        Notes = "unresolved type reference",
    };

    /// <summary>Builds an error type for <paramref name="ruleId"/> (e.g. <c>SV1800_0141</c>)
    /// with an internal id and optional detail.</summary>
    public static HdlCanonicalType From(string ruleId, string internalId, int line, int column,
                                        string? detail = null)
        => new()
        {
            Category = HdlTypeCategory.Error,
            Width = HdlTypeWidth.Invalid,
            Notes = $"err:{ruleId}/{internalId}@{line}:{column}" + (detail != null ? " " + detail : ""),
            SourceLine = line,
            SourceColumn = column,
        };

    /// <summary>True when the type is an error/unresolved sentinel that downstream
    /// checks must short-circuit on rather than report.</summary>
    public static bool IsError(HdlCanonicalType t)
        => t != null && (t.Category == HdlTypeCategory.Error || t.Category == HdlTypeCategory.Unresolved);
}
